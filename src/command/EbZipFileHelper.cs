/*
 * Checks a "/"-joined list of file paths, then either packs the files into an in-memory zip
 * archive or sums their raw sizes. Packing clears the stored results and checks the list in a
 * fixed order: empty list, forbidden characters, duplicate short names, missing extension. It then
 * reads each file and asks a callback for the entry name and bytes before handing them to the
 * Zipper. Failures are raised as EbZipFileHelperException with one of the numeric cause constants,
 * which callers turn into their own codes. The class is also its own default callback, and results
 * are read through the getters after Packing returns.
 */
using jp.or.telredor.ebidfw.common.utility;
using jp.or.telredor.ebidfw.relay.exception;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace jp.or.telredor.ebidfw.relay.command
{
    /// <summary>
    /// EbZip系ファイル操作ヘルパークラス、ヘルパークラスはProcessBaseの派生には含めていない
    /// </summary>
    public class EbZipFileHelper : EbZipFileHelperCallBack
    {
        ///ロガー宣言
        private readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// FileNamesに指定がない時
        /// </summary>
        public const int ErrorFileListIsZero = 1;
        /// <summary>
        /// 指定ファイルに重複がある時
        /// </summary>
        public const int ErrorFileAlreadyExit = 2;
        /// <summary>
        /// 指定ファイルのサイズが0の時
        /// </summary>
        public const int ErrorFileSizeIsZero = 3;
        /// <summary>
        /// 圧縮時にバイト配列がnullの時
        /// </summary>
        public const int ErrorPackingBytesSizeIsNull = 4;

        /// <summary>
        /// 拡張子なしは添付NG
        /// </summary>
        public const int ErrorFileWithoutExtension = 5;

        /// <summary>
        /// 想定外の文字列が入っている。
        /// </summary>
        public const int ErrorFileCharacterWrong = 6;

        /// <summary>
        /// 圧縮後のバイト配列
        /// </summary>
        private byte[] zipBytes;
        /// <summary>
        /// 圧縮元の全てのファイルのサイズ;
        /// </summary>
        private long allSize;
        /// <summary>
        /// 圧縮対象のファイルのサイズ;
        /// </summary>
        private long zipSize;
        /// <summary>
        /// コールバックインタフェース
        /// </summary>
        private EbZipFileHelperCallBack zipHelperCallback;


        /// <summary>
        /// 画面から呼び出されるような流し込んだ添付ファイルをzip、コールバック型番とファイルパス・ファイル群の直列名に対応
        /// </summary>
        /// <param name="argCallBackId"></param>
        /// <param name="argFileNames"></param>
        public void Packing(EbZipFileHelperCallBack argCallBack,
                            String argCallBackId,
                            String argFileNames,
                            Object argObject)
        {
            // Both string overloads only split the list. This one always treats an empty list as
            // an error.
            Packing(argCallBack, argCallBackId, GetFileNames(argFileNames), true, argObject);
        }

        /// <summary>
        /// 画面から呼び出されるような流し込んだ添付ファイルをzip、
        /// コールバック型番ファイルパス・ファイル群の直列名、リストが空でも問題ないか
        /// に対応
        /// </summary>
        /// <param name="argCallBackId"></param>
        /// <param name="argFileNames"></param>
        public void Packing(EbZipFileHelperCallBack argCallBack,
                            String argCallBackId,
                            String argFileNames,
                            bool argListSizeCheck,
                            Object argObject)
        {
            Packing(argCallBack, argCallBackId, GetFileNames(argFileNames), argListSizeCheck, argObject);
        }


        /// <summary>
        /// 指定したファイルをzip
        /// </summary>
        /// <param name="argCallBackId"></param>
        /// <param name="argFileNames"></param>
        /// <param name="argListSizeCheck"></param>
        public void Packing(EbZipFileHelperCallBack argCallBack,
                            String argCallBackId,
                            List<String> argFileNames,
                            bool argListSizeCheck,
                            Object argObject)
        {
            //コールバック実態
            if (argCallBack == null)
            {
                // Without a caller-supplied callback a plain helper is used, so entries keep their
                // short file names and original bytes.
                this.zipHelperCallback = new EbZipFileHelper();
            }
            else
            {
                this.zipHelperCallback = argCallBack;
            }

            //ヘルパークラス
            jp.or.telredor.ebidfw.common.utility.Zipper zipper = null;

            // Results from any earlier call are cleared first. After a failure or an allowed empty
            // list the getters return null and 0 rather than stale values.
            this.zipBytes = null;
            this.allSize = 0;
            this.zipSize = 0;

            //圧縮結果の出力先
            MemoryStream outputStream = new MemoryStream();

            try
            {
                // With argListSizeCheck false an empty list returns before any zipper exists,
                // which leaves zipBytes null and both sizes at 0.
                if (argFileNames.Count == 0)
                {
                    if(argListSizeCheck == false)
                    {
                        return;
                    }
                    //呼び出し元でハンドリングしたいのでエラー
                    throw new EbZipFileHelperException("file list is zero", ErrorFileListIsZero, null, argObject);
                }

                //使用禁止文字チェック
                if (CheckCharacter(argFileNames) == false)
                {
                    // The checks stop at the first failure, so the cause number reflects the first
                    // rule broken in this order, not every rule.
                    throw new EbZipFileHelperException("file name wrong", ErrorFileCharacterWrong, null, argObject);
                }
                //重複ファイル
                if (CheckSameFileName(argFileNames) == false)
                {
                    throw new EbZipFileHelperException("same file", ErrorFileAlreadyExit, null, argObject);
                }

                //拡張子チェック
                if (CheckExtension(argFileNames) == false)
                {
                    throw new EbZipFileHelperException("can't attach file without extension", ErrorFileWithoutExtension, null, argObject);
                }



                // The zipper writes into outputStream, and the archive bytes are taken only after
                // OutputFinish, so a failure partway through leaves zipBytes null.
                zipper = new Zipper(outputStream);
                foreach (String fileName in argFileNames)
                {
                    // GetFile returns null only for an empty file. A missing or unreadable file
                    // raises an IO exception here, and it passes straight out to the caller.
                    byte[] packingOriginalBytes = GetFile(fileName);

                    //ゼロ添付だとはじく
                    if (packingOriginalBytes == null)
                    {
                        // The path travels with the exception so that callers can name the file in
                        // their message.
                        throw new EbZipFileHelperException("file size is zero",
                                                           ErrorFileSizeIsZero,
                                                           fileName,
                                                           argObject);
                    }

                    //圧縮後のファイル名を取得
                    String packingFileName = this.zipHelperCallback.GetPackingFileName(argCallBackId, fileName, argObject);
                    //圧縮するバイト配列を取得
                    byte[] packingBytes = this.zipHelperCallback.GetPackingBytes(argCallBackId, packingOriginalBytes, packingFileName, argObject);
                    //nullならエラー
                    if (packingBytes == null)
                    {
                        // A null from the callback's GetPackingBytes stops the whole archive with
                        // cause 4.
                        throw new EbZipFileHelperException("packingBytes size is null",
                                                           ErrorPackingBytesSizeIsNull,
                                                           fileName,
                                                           argObject);
                    }
                    // zipSize is overwritten for each entry while allSize adds it up. For example,
                    // entries returning 100, 200 and 50 leave zipSize at 50 and allSize at 350.
                    this.zipSize = zipper.Packing(packingFileName, packingBytes);
                    this.allSize += zipSize;
                }
                zipper.OutputFinish();

                //圧縮結果を保持しておく
                this.zipBytes = outputStream.ToArray();
            }
            finally
            {
                //クローズ時の例外に備えてTRYしておく
                try
                {
                    // The zipper is closed whatever happened above. An IOException from Close is
                    // dropped, so it cannot replace the exception that ended the try.
                    if (zipper != null)
                    {
                        zipper.Close();
                    }
                }
                catch (IOException)
                {
                    //クローズ失敗は無視する
                }
            }

        }


        /// <summary>
        /// シンプルなファイルサイズを返却
        /// </summary>
        /// <param name="argFileNames"></param>
        /// <param name="argListSizeCheck"></param>
        public long GetOriginalSize(String argFileNames, bool argListSizeCheck)
        {
            long result = 0;
            // The same split and the same checks run in the same order as in Packing, so both
            // methods report the same cause for the same list; here no callback object goes into
            // the exceptions.
            List<String> fileList = GetFileNames(argFileNames);

            if (fileList.Count == 0)
            {
                if (argListSizeCheck == false)
                {
                    return result;
                }
                //呼び出し元でハンドリングしたいのでエラー
                throw new EbZipFileHelperException("file list is zero", ErrorFileListIsZero, null, null);
            }

            //使用禁止文字チェック
            if (CheckCharacter(fileList) == false)
            {
                throw new EbZipFileHelperException("file name wrong", ErrorFileCharacterWrong, null, null);
            }
            //重複ファイル
            if (CheckSameFileName(fileList) == false)
            {
                throw new EbZipFileHelperException("same file", ErrorFileAlreadyExit, null, null);
            }
            //拡張子チェック
            if (CheckExtension(fileList) == false)
            {
                throw new EbZipFileHelperException("can't attach file without extension", ErrorFileWithoutExtension, null, null);
            }

            foreach (String fileName in fileList)
            {
                // Each file is opened only to read its length. A missing file raises
                // FileNotFoundException from the FileStream constructor, and it is not caught
                // here.
                using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    //ゼロ添付だとはじく
                    if (fileStream.Length == 0)
                    {
                        throw new EbZipFileHelperException("file size is zero",
                                                           ErrorFileSizeIsZero,
                                                           fileName,
                                                           null);
                    }
                    // The total is the plain sum of byte lengths, e.g. 1024 and 2048 give 3072,
                    // with no compression involved.
                    result = result + fileStream.Length;
                
                }
            }
            return result;
        }


        /// <summary>
        /// 直接Zipの塊を返すよ。
        /// </summary>
        /// <returns></returns>
        public byte[] GetZipBytes()
        {
            // Null until a Packing call has finished with at least one file.
            return this.zipBytes;
        }

        /// <summary>
        /// 圧縮対象のファイルをトータルのサイズを返すよ。
        /// </summary>
        /// <returns></returns>
        public long GetZipAllSize()
        {
            // Sum of the per-entry values from the last Packing call; 0 when nothing was packed.
            return this.allSize;
        }

        /// <summary>
        /// 圧縮対象のファイルのサイズを返すよ。
        /// </summary>
        /// <returns></returns>
        public long GetZipSize()
        {
            // Value for the last packed entry only, not a total.
            return this.zipSize;
        }

        /// <summary>
        /// 圧縮ファイル名決定メソッド
        /// </summary>
        /// <param name="argCallBackId"></param>
        /// <param name="argFileName"></param>
        /// <param name="argObject"></param>
        /// <returns></returns>
        public String GetPackingFileName(String argCallBackId,
                                         String argFileName,
                                         Object argObject)
        {
            //ファイル名のみ返却
            return Path.GetFileName(argFileName);
        }

        /// <summary>
        /// 圧縮バイト配列決定メソッド
        /// </summary>
        /// <param name="argCallBackId"></param>
        /// <param name="argPackingBytes"></param>
        /// <param name="argPackingFileName"></param>
        /// <param name="argObject"></param>
        /// <returns></returns>
        public byte[] GetPackingBytes(String argCallBackId,
                                      byte[] argPackingBytes,
                                      String argPackingFileName,
                                      Object argObject)
        {
            //オリジナル返却
            return argPackingBytes;
        }


        /// <summary>
        /// byte配列でファイルを返却
        /// </summary>
        /// <param name="argFileName">読み込むファイルの名前</param>
        /// <returns>ファイルの中身、サイズが0の場合はnull</returns>
        internal byte[] GetFile(String argFileName)
        {
            //読み取り専用で開く
            using (FileStream fileStream = new FileStream(argFileName, FileMode.Open, FileAccess.Read))
            {
                //ファイルのサイズ分だけ読み込む
                byte[] fileBytes = new byte[fileStream.Length];
                // Read may return fewer bytes than asked for, so it is called until the array is full.
                int readSize = 0;
                // If the stream ends early, the loop stops and the unread tail of the array stays
                // zero-filled.
                while (readSize < fileBytes.Length)
                {
                    int count = fileStream.Read(fileBytes, readSize, fileBytes.Length - readSize);
                    if (count == 0)
                    {
                        break;
                    }
                    readSize += count;
                }
                //ゼロ添付だとはじく
                if (fileBytes != null && fileBytes.Length == 0)
                {
                    // An empty file gives null instead of an empty array, and Packing turns that
                    // into cause 3.
                    return null;
                }

                //スルーで返却
                return fileBytes;
            }
        }


        /// <summary>
        /// "/"で結合されたファイル名をリストで返却
        /// </summary>
        /// <param name="argSerialFileName">"/"で結合されたファイル名</param>
        /// <returns>ファイル名のリスト</returns>
        internal List<String> GetFileNames(String argSerialFileName)
        {
            List<String> fileList = new List<String>();
            //テキストボックスが空またはnullだったら空のListを返す
            if (argSerialFileName == null || argSerialFileName.Trim().Length == 0)
            {
                // Null, empty or whitespace-only input gives an empty list. Otherwise the split
                // keeps empty segments and surrounding spaces, so "a.txt//b.txt" yields an empty
                // middle entry that later fails the extension check.
                return fileList;
            }

            //区切り文字で分割する
            fileList = argSerialFileName.Split('/').ToList();

            //スルーで返却
            return fileList;
        }

        /// <summary>
        /// ファイル名が重複していない事をチェック
        /// </summary>
        /// <param name="argFileList">ファイル名のリスト</param>
        /// <returns>重複がなければtrue</returns>
        internal bool CheckSameFileName(List<String> argFileList)
        {
            //ファイルが１個以下の時は重複は無い
            if (argFileList.Count <= 1)
            {
                return true;
            }

            List<String> searchFileList = new List<String>();
            foreach (String fileName in argFileList)
            {
                // Only the part after the last backslash is compared, in upper case, so
                // C:\a\Report.PDF and D:\b\report.pdf count as the same name. A name with no
                // backslash is compared whole, because LastIndexOf returns -1.
                int point = fileName.LastIndexOf('\\');
                string shortFileName = fileName.Substring(point + 1);

                //ファイル名同士の重複チェック
                if (searchFileList.Contains(shortFileName.ToUpper()))
                {
                    return false;
                }
                //名前の登録
                searchFileList.Add(shortFileName.ToUpper());
            }
            //エラーがなかった場合
            return true;
        }


        /// <summary>
        /// ファイルに拡張子があることをチェック
        /// </summary>
        /// <param name="argFileList">ファイル名のリスト</param>
        /// <returns>全てに拡張子があればtrue</returns>
        internal bool CheckExtension(List<String> argFileList)
        {
            foreach (String fileName in argFileList)
            {
                // For example, report.pdf passes, while README (no dot, -1), .profile (dot at 0)
                // and draft. (trailing dot) all fail.
                int point = fileName.LastIndexOf('\\');
                string shortFileName = fileName.Substring(point + 1);

                //拡張子がない場合はfalse返却
                if (shortFileName.LastIndexOf(".") <= 0 || shortFileName.EndsWith("."))
                {
                    return false;
                }
            }
            //エラーがなかった場合
            return true;
        }

        /// <summary>
        /// ファイル名に使用できない文字が無いことのチェック
        /// </summary>
        /// <param name="argFileList">ファイル名のリスト</param>
        /// <returns>使用できない文字が無ければtrue</returns>
        internal bool CheckCharacter(List<String> argFileList)
        {
            foreach (String fileName in argFileList)
            {
                try
                {
                    // Only the short name after the last backslash is scanned, so these characters
                    // are allowed in the directory part.
                    int point = fileName.LastIndexOf('\\');
                    string shortFileName = fileName.Substring(point + 1);

                    char[] cArray = shortFileName.ToCharArray();

                    for (int i = 0; i < cArray.Length; i++)
                    {
                        char character = cArray[i];
                        switch (character)
                        {
                            case '&':
                            case '<':
                            case '>':
                            case '"':
                            case '\'':
                            case ';':
                                // A single one of these six characters in any short name fails the
                                // whole list.
                                return false;
                            default:
                                break;
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // An ArgumentException raised while examining a name counts as a failed check
                    // and is not passed on.
                    return false;
                }
            }

            //エラーがなかった場合
            return true;
        }


    }
}

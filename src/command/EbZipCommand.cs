/*
 * Measures a "/"-joined list of attachment files for the screen, either after packing them into a
 * zip archive or as raw byte totals, and reports progress on a console panel. CheckSize opens the
 * console and hands args[0] to Zip. Zip drives an EbZipFileHelper with this object as its
 * callback, so GetPackingFileName and GetPackingBytes decide each entry's name and bytes; the
 * callback id "Attach" routes bytes through Sign. CheckOriginalSize and its two public wrappers
 * skip packing and only sum file lengths. Helper and IO failures become application error codes
 * built from class, method, point and cause codes, and are either recorded on the ShareData with
 * the result left at RetErr or thrown. OpenConsole resets the shared stepCount, and each step-mode
 * PrintConsole call advances it.
 */
using log4net;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.relay.util;
using jp.co.caltetix.ome.component.utility;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace jp.or.telredor.ebidfw.relay.command
{
    /// <summary>
    /// EbZip系共通プロセスフレームワーククラス
    /// </summary>
    public class EbZipCommand : EbDefaultCommand, EbZipFileHelperCallBack
    {
        /// <summary>
        /// MethodCodeファクトリ
        /// </summary>
        MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(EbZipCommand));
        /// <summary>
        /// エラー時のふるまい　呼び出し元に戻す
        /// </summary>
        internal static int ErrorTypeCallBack = 0;
        /// <summary>
        /// エラー時のふるまい　実行中断
        /// </summary>
        internal static int ErrorTypeStop = 1;
        /// <summary>
        /// クラス名
        /// </summary>
        private static readonly string ClassName = "EbZipCommand";
        /// <summary>
        /// バージョン
        /// </summary>
        private static readonly string Version = "1.10";
        /// <summary>
        /// クラスコード
        /// </summary>
        private static readonly string ClassCode = "011";
        /// <summary>
        /// ステップ番号
        /// </summary>
        internal int stepCount;

        /// <summary>
        /// 共有データを初期化して
        /// デバック用コンソールにクラス名とバージョンを表示する．
        /// </summary>
        /// <param name="argShareData">共有データ</param>
        public override void Init(ShareData argShareData)
        {
            base.Init(argShareData);
            // Runs after base.Init, so the inherited debug output has its shared data before the
            // class name and Version constant are printed.
            DebugPrintln(ClassName + " Ver " + Version);
        }


        /// <summary>
        /// 署名（添付用）を取得
        ///  data 署名対象の添付ファイル
        /// 戻り値  データパケットの署名値
        /// 処理
        /// </summary>
        /// <param hide="true">argData 署名対象データ</param>
        /// <param hide="true">argShareData 共有データ</param>
        /// <param hide="true">argSignType 署名種別</param>
        /// <param hide="true">argId データID</param>
        /// <returns bytes="true">署名値</returns>
        internal override byte[] Sign(byte[] argData, ShareData argShareData, int argSignType, String argId) {
            //いつものようにメソッドシグネチャーを取得
            Type[] typeArray = { typeof(byte[]),
                                 typeof(ShareData),
                                 typeof(int),
                                 typeof(string)
                               };
            // The name and the parameter types are used only when an error is built, to get the
            // method code from the factory, so they have to follow this signature if it changes.
            string method = "Sign";

            //電子署名の付与
            byte[] result = base.Sign(argData, argShareData, argSignType, argId);

            //電子署名の付与に失敗した場合はアプリケーション例外を生成して返却
            if (result == null) {
                //エラー発生の場合，アプリケーション例外ファクトリーを取得
               AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);

                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));

                //ポイントコードを01で固定
                factory.SetPointCode("01");

                //PINダイアログのキャンセルか，署名値がnullかでエラー原因コードを設定
                if(GetStatus() == StatusPinDialogCancel)
                {
                    // A null signature counts as a PIN dialog cancel only when the inherited
                    // status equals StatusPinDialogCancel at this moment; any other null result
                    // gets the null-signature cause below.
                    factory.SetCauseCode(AppsExceptionFactory.ErrorCodeCancelPinDialog);
                }
                else
                {
                    factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSignedbytesIsNull);
                }

                //アプリケーション例外を生成して返却
                throw factory.CreateAppsRuntimeException();
            }

            // A non-null signature is returned unchanged. A failed signature never comes back as
            // null from this override; it always surfaces as an application runtime exception.
            return result;
        }


        /// <summary>
        /// 画面にロギング用のテキストエリアを表示して，処理開始の実施時間を記載する。
        /// </summary>
        /// <param hide="true">argTitle 処理名</param>
        internal override void OpenConsole(string argTitle)
        {
            base.OpenConsole(argTitle);
            // Resetting to 1 makes the first step label of every console session read ステップ1,
            // whatever earlier sessions printed.
            stepCount = 1;
        }

        /// <summary>
        /// ログにメッセージを表示する．
        /// </summary>
        /// <param hide="true">argMessage 表示するメッセージ</param>
        internal override void PrintConsole(string argMessage)
        {
            // The debug line uses the runtime class name, so a subclass is named correctly, and
            // shows the step number before the panel call below advances it.
            if (debugFlag == true)
            {
                // A failure while writing debug output is swallowed, so it cannot stop the panel
                // output that follows.
                try
                {
                    string className = GetType().Name;
                    DebugPrintln(className + " " + argMessage + "(step:" + stepCount + ")");
                }
                catch (Exception)
                {
                    //メッセージ出力失敗は無視する．
                }
            }
            // Passing false means the panel shows only the next step label, never argMessage
            // itself; the text appears only in the debug output above.
            PrintConsole(argMessage, false);
        }

        /// <summary>
        /// メッセージパネルに文字を表示する
        /// </summary>
        /// <param hide="true">argMessage メッセージ</param>
        /// <param hide="true">argMessageMode ステップ数を表示するならfalse、メッセージを表示するならTrue</param>
        internal void PrintConsole(string argMessage, bool argMessageMode)
        {
            string outputMsg = argMessage;

            // Example: right after OpenConsole the label reads ステップ1 and stepCount becomes 2. The
            // post-increment shows the number from before the increment, and true skips both the
            // label and the increment.
            if (argMessageMode == false)
            {
                //ステップ数を表示するならメッセージを作成
                outputMsg = "ステップ" + stepCount++;
            }

            base.PrintConsole(outputMsg);
        }


        /// <summary>
        /// 圧縮ファイル名決定メソッド
        /// </summary>
        /// <param name="argCallBackId"></param>
        /// <param name="argFileName"></param>
        /// <param name="argObject"></param>
        /// <returns></returns>
        public virtual String GetPackingFileName(String argCallBackId,
                                                 String argFileName,
                                                 Object argObject)
        {
            // The default drops the directory, e.g. C:\work\plan.pdf becomes plan.pdf. The method
            // is virtual, so a subclass can choose other entry names, and the chosen name is then
            // passed on to GetPackingBytes.
            return Path.GetFileName(argFileName);
        }


        /// <summary>
        /// 圧縮ファイルバイト配列決定メソッド
        /// </summary>
        /// <param name="argCallBackId">コールバックID</param>
        /// <param name="argPackingBytes">圧縮対象のファイルバイト配列</param>
        /// <param name="argPackingFileName">圧縮後のファイル名</param>
        /// <param name="argObject">AP共通データ</param>
        /// <returns></returns>
        public virtual byte[] GetPackingBytes(String argCallBackId,
                                              byte[] argPackingBytes,
                                              String argPackingFileName,
                                              Object argObject)
        {

            Type[] typeArray = { typeof(string),
                                 typeof(byte[]),
                                 typeof(string),
                                 typeof(Object)
                               };
            // The callback id decides what goes into the archive. "CheckSize" keeps the bytes.
            // "Attach" signs them, uses the entry name as the data ID and casts argObject to
            // ShareData, which Zip supplies as the callback object.
            string method = "GetPackingBytes";

            //サイズチェックの場合はそのまま返却
            if (argCallBackId.Equals("CheckSize"))
            {
                // Size checks only measure, so their entries go in unsigned. argCallBackId must
                // not be null, because Equals is called on it.
                return argPackingBytes;
            }
            //添付の場合は署名する
            else if (argCallBackId.Equals("Attach"))
            {
                //署名してそれを返却
                return Sign(argPackingBytes, (ShareData) argObject, SignTypeXmlOriginal, argPackingFileName);
            }
            else
            {
                //想定外のコールバックIDはエラー
                AppsExceptionFactory factory = new AppsExceptionFactory();

                // Any other id ends packing with an application exception. Zip catches only helper
                // and IO exceptions, so this one passes through Zip to its caller.
                factory.SetClassCode(EbZipCommand.ClassCode);

                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));

                //ポイントコードを01で固定
                factory.SetPointCode("01");

                //エラー原因コードをコールバックID不明で固定
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeCallbackIdNotFound);

                //アプリケーション例外を生成して返却
                throw factory.CreateAppsRuntimeException();
            }

        }


        /// <summary>
        /// 添付文書をzip化する
        /// </summary>
        /// <param argHide="true">argMethod メソッド</param>
        /// <param argHide="true">argShareData shareDataクラスのThisインスタンス</param>
        /// <param argHide="true">argFileNames 添付ファイル，パスと"/"で結合</param>
        /// <param argHide="true">argErrormode エラーが起きた時のフラグ</param>
        /// <returns>成功：EbZipFileHelperクラス、失敗：null</returns>
        internal virtual EbZipFileHelper Zip(string argMethod, string argFileNames, StringValue argResult, ShareData argShareData)
        {
            //実際処理はzipをオーバーロードしている。
            return Zip(argMethod, argFileNames, true, argResult, argShareData, ErrorTypeCallBack);
        }



        /// <summary>
        /// 添付文書をzip化する
        /// </summary>
        /// <param argHide="true">argMethod メソッド</param>
        /// <param argHide="true">argShareData shareDataクラスのThisインスタンス</param>
        /// <param argHide="true">argFileNames 添付ファイル，パスと"/"で結合</param>
        /// <param argHide="true">argErrorType エラーが起きた時のフラグ</param>
        /// <returns>成功：EbZipFileHelperクラス、失敗：null</returns>
        internal EbZipFileHelper Zip(string argMethod, string argFileNames, StringValue argResult, ShareData argShareData, int argErrorType)
        {
            //実際処理はzipをオーバーロードしている。
            return Zip(argMethod, argFileNames, true, argResult, argShareData, argErrorType);
        }


        /// <summary>
        /// 添付文書をzip化する
        /// </summary>
        /// <param argHide="true">argMethod メソッド</param>
        /// <param argHide="true">argShareData shareDataクラスのThisインスタンス</param>
        /// <param argHide="true">argFileNames 添付ファイル，パスと"/"で結合</param>
        /// <param argHide="true">argListSizeCheck リストの空問題</param>
        /// <returns>成功：EbZipFileHelperクラス、失敗：null</returns>
        internal EbZipFileHelper Zip(string argMethod, string argFileNames, bool argListSizeCheck, StringValue argResult, ShareData argShareData)
        {
            //実際処理はzipをオーバーロードしている。
            return Zip(argMethod, argFileNames, argListSizeCheck, argResult, argShareData, ErrorTypeCallBack);
        }


        /// <summary>
        /// 添付文書をzip化する
        /// </summary>
        /// <param argHide="true">argMethod メソッド</param>
        /// <param argHide="true">argShareData shareDataクラスのThisインスタンス</param>
        /// <param argHide="true">argFileNames 添付ファイル，パスと"/"で結合</param>
        /// <param argHide="true">argListSizeCheck リストの空問題</param>
        /// <param argHide="true">argErrorType エラーが起きた時のフラグ</param>
        /// <returns>成功：EbZipFileHelperクラス、失敗：null</returns>
        internal EbZipFileHelper Zip(string argMethod, string argFileNames, bool argListSizeCheck, StringValue argResult, ShareData argShareData, int argErrorType)
        {
            //メソッドシグネチャー
            Type[] typeArray = { typeof(string),
                                 typeof(string),
                                 typeof(bool),
                                 typeof(StringValue),
                                 typeof(ShareData),
                                 typeof(int)
                               };
            // Every Zip overload ends here. The shortest one passes argListSizeCheck true and
            // ErrorTypeCallBack, so an empty list is an error and failures are recorded rather
            // than thrown.
            string method = "Zip";


            try
            {
                //圧縮対象のファイルがあるなら表示
                if (argFileNames != null && argFileNames.Length > 0)
                {
                    // The progress line goes out only when some text was passed. Because the
                    // single-argument PrintConsole is used, the panel shows a step label such as
                    // ステップ1 and not this message.
                    PrintConsole("添付資料を圧縮しています。");
                }

                // Each call uses a fresh helper to hold this call's archive and sizes. Passing
                // this makes the helper call back into GetPackingFileName and GetPackingBytes with
                // argMethod as the callback id, and argShareData travels along as the callback
                // object.
                EbZipFileHelper helper = new EbZipFileHelper();
                helper.Packing(this, argMethod, argFileNames, argListSizeCheck, argShareData);

                //圧縮したファイルがあるなら表示
                if (helper.GetZipSize() > 0)
                {
                    // GetZipSize holds the value for the last packed entry only, so this tests
                    // that entry. The value stays 0 when an empty list was allowed through with
                    // argListSizeCheck false.
                    PrintConsole("添付資料を圧縮しました。");
                }
                // The helper is returned even when nothing was packed; in that case GetZipBytes
                // gives null and both size getters give 0.
                return helper;

            }
            //例外版その１　zipHelperからの
            catch (EbZipFileHelperException exception)
            {
                //呼び出し元のキャンセル
                if (argErrorType == ErrorTypeCallBack)
                {
                    // With ErrorTypeCallBack the caller's result is marked as failed first. With
                    // ErrorTypeStop it is left alone, because a thrown exception takes its place.
                    argResult.SetRet(RetErr);
                }

                //エラー発生の場合，アプリケーション例外ファクトリーを取得
                AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);

                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));

                //ポイントコードを01で固定、zip側で判定してる問題
                factory.SetPointCode("01");

                //原因例外の登録
                factory.SetCause(exception);

                string errorMessage = null;
                //原因メッセージ
                int causeNumber = exception.GetCauseNumber();
                // Each helper cause number maps to one cause code. The helper runs its checks in a
                // fixed order, so a name that has a forbidden character and also lacks an
                // extension reports only the character error.
                switch (causeNumber)
                {
                    //1はファイル指定なし
                    case EbZipFileHelper.ErrorFileListIsZero:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeNotSpecifyAttachFile);
                        break;
                    //2は同じファイルチェック
                    case EbZipFileHelper.ErrorFileAlreadyExit:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedSameAttachFiles);
                        break;
                    //5は拡張子なし
                    case EbZipFileHelper.ErrorFileWithoutExtension:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileWithoutExtention);
                        break;
                    //6は文字チェック
                    case EbZipFileHelper.ErrorFileCharacterWrong:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongFileNameCharacter);
                        break;
                    //3はややこしいのでファイル名も表示する
                    case EbZipFileHelper.ErrorFileSizeIsZero:
                        //エラーメッセージを入れ替える
                        StringBuilder sb = new StringBuilder();
                        // For an empty file the generic text is replaced with one that names the
                        // path, e.g. 指定ファイルのサイズが0です。[C:\a\b.txt].
                        sb.Append("指定ファイルのサイズが0です。");
                        sb.Append("[");
                        sb.Append(exception.GetFileName());
                        sb.Append("]");
                        factory.SetErrorMessage(sb.ToString());
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileSizeIs0);
                        break;
                    //4はnullなので抑制
                    case EbZipFileHelper.ErrorPackingBytesSizeIsNull:
                        // A null from GetPackingBytes returns null without recording a message or
                        // throwing, even under ErrorTypeStop. Under ErrorTypeCallBack the result
                        // already holds RetErr from above.
                        return null;
                    default:
                        // Any cause number not listed above gets the unknown cause code.
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                        break;
                }

                //実行中断の場合は例外を投げる
                if (argErrorType == ErrorTypeStop)
                {
                    // Under ErrorTypeStop nothing is written to the ShareData; the thrown
                    // application exception is the only report.
                    throw factory.CreateAppsRuntimeException();
                }
                else
                {
                    // Otherwise the composed message is stored on the shared data for the screen
                    // and logged together with the original exception, and control falls to the
                    // final return null. An argErrorType other than the two known values also
                    // lands here, without RetErr being set.
                    errorMessage = factory.GetExceptionMessage();
                    argShareData.ErrorMessage(errorMessage);
                    PrintMessage(errorMessage, exception);
                }
            }
            //例外版その２　ファイルが見つからない
            catch (FileNotFoundException exception)
            {
                //呼び出し元のキャンセル
                if (argErrorType == ErrorTypeCallBack)
                {
                    // This clause has to stay ahead of the IOException clause below.
                    // FileNotFoundException derives from IOException and would otherwise be
                    // reported as a read failure with point code 03.
                    argResult.SetRet(RetErr);
                }

                //エラー発生の場合，アプリケーション例外ファクトリーを取得
                AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);

                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));

                //ポイントコードを02で固定
                factory.SetPointCode("02");

                // Point code 02 separates a missing file from helper errors (01) and read failures
                // (03) within this method.
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileNotFound);

                //原因例外の登録
                factory.SetCause(exception);
                //実行中断の場合は例外を投げる
                if (argErrorType == ErrorTypeStop)
                {
                    throw factory.CreateAppsRuntimeException();
                }
                else
                {
                    string errorMessage = factory.GetExceptionMessage();
                    argShareData.ErrorMessage(errorMessage);
                    PrintMessage(errorMessage, exception);
                }


            }
            //例外版その３　ファイルが読めない
            catch (IOException exception)
            {
                //呼び出し元のキャンセル
                if (argErrorType == ErrorTypeCallBack)
                {
                    // This clause covers every other IOException raised while reading or packing,
                    // for example a file held open by another process.
                    argResult.SetRet(RetErr);
                }

                //エラー発生の場合，アプリケーション例外ファクトリーを取得
                AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);

                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));

                //ポイントコードを03で固定
                factory.SetPointCode("03");

                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToReadSpecifiedFile);

                //原因例外の登録
                factory.SetCause(exception);
                //実行中断の場合は例外を投げる
                if (argErrorType == ErrorTypeStop)
                {
                    throw factory.CreateAppsRuntimeException();
                }
                else
                {
                    string errorMessage = factory.GetExceptionMessage();
                    argShareData.ErrorMessage(errorMessage);
                    PrintMessage(errorMessage, exception);
                }

            }
            // Reached only after an error was recorded rather than thrown, so a null return always
            // means failure here.
            return null;

        }


        /// <summary>
        /// 添付資料の圧縮後サイズを算出する
        /// </summary>
        /// <param name="argShareData">各種データ</param>
        public StringValue CheckSize(ShareData argShareData)
        {
            //メソッドシグネチャー
            Type[] typeArray = { typeof(ShareData)
                               };
            string method = "CheckSize";

            //画面に返却する結果
            StringValue result = new StringValue();
            //エラー発生の場合に備えてエラー値を入れておく
            result.SetRet(RetErr);
            //引数とコールバックは画面側へそのまま返す
            result.SetArgs(argShareData.Req.args);
            // The result starts as RetErr and echoes the request's args and callback, so every
            // early return below already carries a failure value that the screen can route.
            result.SetCallback(argShareData.Req.callback);


            //パラメーター数のチェック
            if (argShareData.Req.args == null || argShareData.Req.args.Length != 2)
            {
                // Exactly two arguments are required, although only args[0], the "/"-joined file
                // list, is read. This check sits outside the try, so no console is opened and
                // CloseConsole is not called for it.
                AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);

                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));

                //ポイントコードを01で固定 引数の数が足りない時
                factory.SetPointCode("01");

                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);

                throw factory.CreateAppsRuntimeException();
            }



            try
            {
                //ファイルを圧縮してサイズを確認する
                OpenConsole("添付資料の圧縮後サイズを算出します。");
                // true shows this text itself and leaves stepCount unchanged.
                PrintConsole("添付資料サイズチェック開始", true);

                //ファイルの圧縮準備
                string attachfileNames = argShareData.Req.args[0];

                //zipしてみる，args[0]はファイル名
                EbZipFileHelper helper = Zip("CheckSize", attachfileNames, result, argShareData);
                //nullの場合はそのまま返却
                if (helper == null)
                {
                    // A null helper means Zip already recorded its error and, through
                    // ErrorTypeCallBack, set RetErr on this result.
                    return result;
                }

                // The figure is the helper's running total of the values the zipper returned per
                // entry, e.g. 120 and 80 give 200. It is returned as the string "200".
                long data = helper.GetZipAllSize();

                //算出結果を表示
                PrintConsole("添付資料サイズ算出結果＝[" + data.ToString() + "]");

                //圧縮後のファイルサイズを返却
                result.SetRet(data.ToString());
                PrintConsole("添付資料サイズチェック完了", true);
                //正常終了
                return result;

            }
            //想定内の例外はそのまま表示
            catch (AppsRuntimeException)
            {
                // Application exceptions already carry their own codes, so they pass through
                // unchanged instead of being rewrapped with the unknown cause below.
                throw;
            }
            //予期せぬエラー対応
            catch (Exception ex)
            {
                //エラー発生の場合，アプリケーション例外ファクトリーを取得
                AppsExceptionFactory factory = new AppsExceptionFactory();
                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);

                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));
                //ポイントコードを02で固定 想定外のエラー
                factory.SetPointCode("02");

                // Any other exception is wrapped with point code 02 and the unknown cause, and the
                // original is kept as its cause.
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);

                factory.SetCause(ex);

                throw factory.CreateAppsRuntimeException();

            }
            finally
            {
                // CloseConsole runs on every exit from the try, including the early return and
                // both throw paths.
                CloseConsole();
            }

        }

        /// <summary>
        /// 添付資料の圧縮前サイズを算出する
        /// </summary>
        /// <param name="argShareData">各種データ</param>
        public StringValue CheckOriginalSize(ShareData argShareData)
        {
            // Both public wrappers share one implementation and differ only in the console title;
            // neither of them packs or signs anything.
            return this.CheckOriginalSize(argShareData, "添付資料の圧縮前サイズを算出します。");
        }

        /// <summary>
        /// 非暗号化添付資料のサイズを算出する
        /// </summary>
        /// <param name="argShareData">各種データ</param>
        public StringValue CheckLargeSize(ShareData argShareData)
        {
            return this.CheckOriginalSize(argShareData, "非暗号化添付資料のサイズを算出します。");
        }

        /// <summary>
        /// 添付資料の圧縮前サイズを算出する
        /// </summary>
        /// <param name="argShareData">各種データ</param>
        /// <param name="argMessage">コンソールの表題</param>
        internal StringValue CheckOriginalSize(ShareData argShareData, String argMessage)
        {

            //メソッドシグネチャー
            Type[] typeArray = { typeof(ShareData),
                                 typeof(String)
                               };
            string method = "CheckOriginalSize";

            //画面に返却する結果
            StringValue result = new StringValue();
            //エラー発生の場合に備えてエラー値を入れておく
            result.SetRet(RetErr);
            //引数とコールバックは画面側へそのまま返す
            result.SetArgs(argShareData.Req.args);
            // As in CheckSize, the result starts at RetErr, so any caught failure falls through to
            // the final return with that value.
            result.SetCallback(argShareData.Req.callback);

            //パラメーター数のチェック
            if (argShareData.Req.args == null || argShareData.Req.args.Length != 2)
            {
                //エラー発生の場合，アプリケーション例外ファクトリーを取得
                AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);
                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));
                //ポイントコードを01で固定 引数の数が足りない時
                factory.SetPointCode("01");

                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);

                // Argument-count errors are thrown outside the try, so they skip both the console
                // and the catch blocks below.
                throw factory.CreateAppsRuntimeException();
            }

            string attachfileNames = null;
            try
            {
                //ファイルのサイズを確認する
                this.OpenConsole(argMessage);
                PrintConsole("添付資料サイズチェック開始", true);

                //ファイル名の取得
                attachfileNames = argShareData.Req.args[0];

                // A bare helper is enough here. GetOriginalSize is called with argListSizeCheck
                // true, so an empty list is an error; it runs the same name checks as packing but
                // only sums the file lengths.
                EbZipFileHelper helper = new EbZipFileHelper();
                //args[0]はファイル名
                long data = helper.GetOriginalSize(attachfileNames, true);

                //算出結果を表示
                PrintConsole("添付資料サイズ算出結果＝[" + data.ToString() + "]");

                //圧縮前のファイルサイズを返却
                result.SetRet(data.ToString());

                PrintConsole("添付資料サイズチェック完了", true);

            }
            //例外版その１　zipHelperからの
            catch (EbZipFileHelperException exception)
            {
                //呼び出し元にエラーを返す
                result.SetRet(RetErr);

                //エラー発生の場合，アプリケーション例外ファクトリーを取得
                AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);
                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));
                //ポイントコードを02で固定 ziphelperから
                factory.SetPointCode("02");
                //原因例外の登録
                factory.SetCause(exception);

                string errorMessage = null;
                int causeNumber = exception.GetCauseNumber();
                // GetOriginalSize raises only cause numbers 1, 2, 3, 5 and 6, so no case is needed
                // for 4; any other number would get the unknown cause.
                switch (causeNumber)
                {
                    case EbZipFileHelper.ErrorFileListIsZero:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeNotSpecifyAttachFile);
                        break;
                    case EbZipFileHelper.ErrorFileAlreadyExit:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedSameAttachFiles);
                        break;
                    case EbZipFileHelper.ErrorFileWithoutExtension:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileWithoutExtention);
                        break;
                    case EbZipFileHelper.ErrorFileCharacterWrong:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongFileNameCharacter);
                        break;
                    //3はややこしいのでファイル名も表示する
                    case EbZipFileHelper.ErrorFileSizeIsZero:
                        //エラーメッセージを入れ替える
                        StringBuilder sb = new StringBuilder();
                        sb.Append("指定ファイルのサイズが0です。");
                        sb.Append("[");
                        sb.Append(exception.GetFileName());
                        sb.Append("]");
                        factory.SetErrorMessage(sb.ToString());
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileSizeIs0);
                        break;
                    default:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                        break;
                }
                // Helper errors are never thrown from this method. They are recorded on the shared
                // data and logged, and the method then returns the RetErr result.
                errorMessage = factory.GetExceptionMessage();
                argShareData.ErrorMessage(errorMessage);
                PrintMessage(errorMessage, exception);
            }
            //例外版その２　ファイルが見つからない
            catch (FileNotFoundException exception)
            {
                //呼び出し元にエラーを返す
                result.SetRet(RetErr);

                //エラー発生の場合，アプリケーション例外ファクトリーを取得
                AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);
                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));
                //ポイントコードを03で固定 想定外のファイル
                factory.SetPointCode("03");
               
                // The point codes here run from 01 to 05 and are not the same as Zip's, so one
                // kind of failure gets a different point code depending on which method met it.
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileNotFound);
                //原因例外の登録
                factory.SetCause(exception);

                string errorMessage = factory.GetExceptionMessage();
                argShareData.ErrorMessage(errorMessage);
                PrintMessage(errorMessage, exception);
            }
            //例外版その３　ファイルが読めない
            catch (IOException exception)
            {
                //呼び出し元にエラーを返す
                result.SetRet(RetErr);

                //エラー発生の場合，アプリケーション例外ファクトリーを取得
                AppsExceptionFactory factory = new AppsExceptionFactory();

                //クラスコードをセット
                factory.SetClassCode(EbZipCommand.ClassCode);
                //いつものメソッドコード作成
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));
                //ポイントコードを04で固定 読めないファイル
                factory.SetPointCode("04");
                //エラー原因コードを固定
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToReadSpecifiedFile);
                //原因例外の登録
                factory.SetCause(exception);

                string errorMessage = factory.GetExceptionMessage();
                argShareData.ErrorMessage(errorMessage);
                PrintMessage(errorMessage, exception);
            }
            //想定外のエラーは例外で返す
            catch (Exception ex)
            {
                // There is no pass-through clause for AppsRuntimeException here, so any
                // application exception raised inside the try is also rewrapped with point code 05
                // and the unknown cause.
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(EbZipCommand.ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, typeArray));
                factory.SetPointCode("05");
                //エラー原因コードを不明で固定
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                //原因例外の登録
                factory.SetCause(ex);

                throw factory.CreateAppsRuntimeException();
            }
            finally
            {
                // The console is closed whether the size was computed, an error was recorded or an
                // exception is leaving the method.
                CloseConsole();
            }

            // Reached after success, with the decimal total as the value, or after a recorded
            // error, with RetErr.
            return result;
        }
    }
}

/*
 * Builds a bid or quote submission document from command arguments, and also answers the smaller
 * price, quantity and attachment-size checks. The public Attach variants check the argument count
 * and read the trailing small-goods flag. They then spread the arguments into a fixed eleven-slot
 * layout with GetParameter, load the rejection message and hand off to AttachAll. AttachAll
 * re-runs the price and quantity checks and zips the files, then builds Part B from the utiwake
 * archive and Part A from the price frame through CreatePartB and CreatePartA. CreateNyusatsusyo
 * joins the parts into one eBidDocuments text. The instance fields isSmallGoods, syntax,
 * illegalDocumentMessage and nyusatsusyoDigestValue carry state between these steps, so the steps
 * must run in this order on one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using log4net;

using jp.@or.telredor.ebidfw.common.exception;
using jp.@or.telredor.ebidfw.common.utility;
using jp.@or.telredor.ebidfw.common.utility.crypto;
using jp.@or.telredor.ebidfw.common.utility.xml;
using jp.@or.telredor.ebidfw.relay.command.model;
using jp.@or.telredor.ebidfw.relay.exception;
using jp.@or.telredor.ebidfw.relay.util;

using jp.co.caltetix.ome.component.utility;

using Encoder = jp.@or.telredor.ebidfw.common.utility.Encoder;

namespace jp.@or.telredor.ebidfw.relay.command {

    /// <summary>
    /// Inherits the Zip helpers and the console and log output from EbZipCommand, and overrides the
    /// four-argument Sign so that the small-goods path builds its own wrapper document. Every
    /// failure goes through AppsExceptionFactory with ClassCode, a method code computed from the
    /// method name and its parameter types, and a point code. The point code differs for each throw
    /// site within one method, so an error can be traced to its exact branch.
    /// </summary>
    public class EbNyusatsusyoCommand : EbZipCommand {
        /// <summary>
        /// Resolves the method codes put on errors. Each method builds a Type array matching its
        /// own parameter list for this lookup, so that array has to follow the signature if the
        /// signature changes.
        /// </summary>
        private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(EbNyusatsusyoCommand));

        /// <summary>
        /// Prefix for log lines and for the three environment keys below; changing it renames those
        /// configuration keys.
        /// </summary>
        private static readonly string ClassName = "EbNyusatsusyoCommand";
        /// <summary>
        /// Logged by Init together with ClassName.
        /// </summary>
        private static readonly string Version = "2.00";
        /// <summary>
        /// Class code attached to every exception this type raises.
        /// </summary>
        private static readonly string ClassCode = "005";

        /// <summary>
        /// Environment key naming the allowed digit count for the bid price, handed to
        /// IsCorrectDigitNumber; with the current ClassName it reads
        /// EbNyusatsusyoCommand.PRICE_DIGIT_NUMBER.
        /// </summary>
        private static readonly string EnvKeyPriceDigitNumber = ClassName + ".PRICE_DIGIT_NUMBER";
        /// <summary>
        /// Same as the price key but used by the quantity check, so price and quantity can have
        /// different digit limits.
        /// </summary>
        private static readonly string EnvKeyQuantityDigitNumber = ClassName + ".QUANTITY_DIGIT_NUMBER";
        /// <summary>
        /// Key for the rejection text put on the exception when AttachAll's price or quantity check
        /// fails.
        /// </summary>
        private static readonly string EnvKeyIllegalDocumentMessage = ClassName + ".ILLEGAL_DOCUMENT_MESSAGE";
        /// <summary>
        /// Fallback rejection text used by LoadIllegalDocumentMessage; its newline escapes make it
        /// show as three lines.
        /// </summary>
        private static readonly string DefaultIllegalDocumentMessage = "入札書が正常に提出できませんでした。\n「戻る」ボタンを押下し、入札書作成の画面に戻り、\n全ての項目について再入力のうえ提出をやり直してください。";

        /// <summary>
        /// Base64 form of the Part A digest, set only by CreatePartA on the non-small-goods path
        /// and appended by GetReturnArgs as an extra returned argument. It keeps its last value on
        /// this instance.
        /// </summary>
        private string nyusatsusyoDigestValue;
        /// <summary>
        /// Encryption context fetched from encryption in AttachAll on the non-small-goods path;
        /// CreatePartA, CreatePartB and CreateSymmKey all work on this one object.
        /// </summary>
        private EbCryptoMessageSyntax syntax;

        /// <summary>
        /// Set by LoadIllegalDocumentMessage, which every public Attach method calls just before
        /// AttachAll, so it is filled whenever AttachAll throws its rejection error.
        /// </summary>
        private string illegalDocumentMessage;

        /// <summary>
        /// Selects the unencrypted path in Sign, CreatePartA, CreatePartB, CreateNyusatsusyo and
        /// AttachAll. SetSmallGoods only ever sets it to true, so once raised it stays true for
        /// later calls on the same instance.
        /// </summary>
        private bool isSmallGoods = false;

        /**
	    * 初期化処理を行う。<br>
	    */
        public override void Init(ShareData argShareData) {
            // The version line logged below reads, for example, "EbNyusatsusyoCommand Ver 2.00".
            base.Init(argShareData);

            // クラス初期化ログを出力する。
            DebugPrintln(ClassName + " Ver " + Version);
        }

        /**
        * <p>署名、署名を実行するメソッド。</p>
        *
        * @param argData 送信データ。
        * @param argShareData 共通情報格納領域クラス。
        * @param argSignType 署名タイプ。
        * @param argId 添付ファイルId。
        * @return 署名結果。
        */
        internal override byte[] Sign(byte[] argData, ShareData argShareData, int argSignType, string argId) {
            // The type list is only used to compute the method code for errors. When isSmallGoods
            // is false the base Sign does all the work; otherwise this method builds a
            // SignedDocument wrapper here and does not call the base.
            Type[] types = new Type[] { typeof(byte[]), typeof(ShareData), typeof(int), typeof(string) };
            string method = "Sign";

            byte[] signData = null;

            if (isSmallGoods) {
                try {
                    // 署名用XML文書生成の時は、XML宣言を除いた形になる。
                    string objectData = null;
                    // SignTypeXml input is a full XML document; its declaration is removed so it
                    // can sit inside the Object element without a second declaration.
                    if (argSignType == SignTypeXml) {
                        objectData = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(XmlUtils.StripXmlHeader(argData));

                    } else if (argSignType == SignTypeXmlOriginal) {
                        StringBuilder attachXMLSb = new StringBuilder();
                        attachXMLSb.Append("<Attach-file encoding=\"BASE64\" name=\"" + argId + "\">");
                        attachXMLSb.Append(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(Encoder.Base64Encode(argData)));
                        attachXMLSb.Append("</Attach-file>");
                        objectData = attachXMLSb.ToString();

                    } else {
                        // Any other sign type is rejected at point 01. Because this is an
                        // AppsRuntimeException, the first catch below rethrows it unchanged
                        // instead of wrapping it as unknown.
                        AppsExceptionFactory factory = new AppsExceptionFactory();
                        factory.SetClassCode(ClassCode);
                        factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                        factory.SetPointCode("01");
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedSpecifySignType);
                        throw factory.CreateAppsRuntimeException();
                    }

                    // The result is the DefaultEnc XML declaration followed by SignedDocument and
                    // Object around the payload. CreatePartA, CreatePartB and CreateSymmKey strip
                    // that declaration with TrimXmlHeader before nesting the result.
                    StringBuilder signWall = new StringBuilder();
                    signWall.Append("<?xml version=\"1.0\" encoding=\"" + EbDefaultCommand.DefaultEnc + "\" ?>");
                    signWall.Append("<SignedDocument>");
                    signWall.Append("<Object>");
                    signWall.Append(objectData);
                    signWall.Append("</Object>");
                    signWall.Append("</SignedDocument>");
                    // Encoded with the same DefaultEnc named in the declaration, so the bytes
                    // match what the header claims.
                    signData = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes(signWall.ToString());

                } catch (AppsRuntimeException) {
                    // 自分でthrowするAppsRuntimeExceptionはそのままスローする。
                    throw;

                } catch (Exception ce) {
                    // Any other failure, for example Encoding.GetEncoding rejecting the configured
                    // encoding name, becomes an unknown-cause error at point 02 with the original
                    // exception kept as its cause.
                    AppsExceptionFactory factory = new AppsExceptionFactory();
                    factory.SetClassCode(ClassCode);
                    factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                    factory.SetPointCode("02");
                    factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                    factory.SetCause(ce);
                    throw factory.CreateAppsRuntimeException();
                }
            } else {
                signData = base.Sign(argData, argShareData, argSignType, argId);
            }

            return signData;
        }

        /**
        * <p>エラーメッセージを設定する処理。</p>
        */
        internal void LoadIllegalDocumentMessage(string argKey, ShareData argShareData) {
            // Always leaves illegalDocumentMessage non-empty. A configured non-empty value is
            // used; a null or empty value selects the default. A NullReferenceException during the
            // lookup, such as a null environment accessor, also selects the default.
            try {
                // 環境情報取得体の取得
                string message = argShareData.GetEnvironmentDataAccess().GetEnvironment(argKey);
                if (message != null && message.Length > 0) {
                    this.illegalDocumentMessage = message;
                } else {
                    DebugPrintln("環境設定ファイルに " + argKey + " が設定されていないので既定値（" + DefaultIllegalDocumentMessage + "）を採用");
                    this.illegalDocumentMessage = DefaultIllegalDocumentMessage;
                }
            } catch (NullReferenceException) {
                DebugPrintln("環境情報の取得に失敗しましたので既定値（" + DefaultIllegalDocumentMessage + "）を採用");
                this.illegalDocumentMessage = DefaultIllegalDocumentMessage;
            }
        }

        /**
        * <p>入札金額チェック処理実行メソッド。</p>
        *
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札金額チェック結果。
        */
        public StringValue CheckNyusatsuKingaku(ShareData argShareData) {
            // The public form checks the request's own arguments, so the request itself must carry
            // exactly two entries.
            return CheckNyusatsuKingaku(argShareData.Req.GetArgs(), argShareData);
        }

        /**
        * <p>入札金額チェック処理実行メソッド。</p>
        *
        * @param args 送信データ配列。
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札金額チェック結果。
        */
        internal StringValue CheckNyusatsuKingaku(string[] args, ShareData argShareData) {
            // The array must hold exactly two entries. Only args[0], the price, is examined;
            // args[1] is only echoed back through SetArgs, and AttachAll passes { price, "result"
            // }.
            Type[] types = new Type[] { typeof(string[]), typeof(ShareData) };
            string method = "CheckNyusatsuKingaku";

            // 第一、第二引数の存在を確認する。
            // この共通処理では、アプリケーションの引数存在ではなく、argsの存在を確認するようにする。
            if (args == null || args.Length != 2) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw factory.CreateAppsRuntimeException();
            }

            // RetErr is only the starting value. On normal completion it is replaced by "0" when
            // both checks pass or "-1" otherwise.
            StringValue result = new StringValue();
            result.SetRet(EbDefaultCommand.RetErr);

            // The console opened inside this try is closed in finally on every exit, including the
            // rethrown and wrapped errors.
            try {
                // コンソールダイアログを表示する。
                OpenConsole("入札金額チェック処理を行います。");

                // コンソールにログを出力する。
                PrintConsole("入札金額チェック処理開始", true);

                string price = args[0];
                DebugPrintln(ClassName + " 入札金額[" + "******" + "]");  // セキュリティ上代入の値の出力を無くす

                // ret stays -1 when price is null, when IsNumeric rejects it, or when
                // IsCorrectDigitNumber rejects it against the PRICE_DIGIT_NUMBER setting. The null
                // test comes first, so IsNumeric never sees null.
                int ret = -1;

                // 数値チェックを行う。
                if (price != null && IsNumeric(price)) {
                    DebugPrintln(ClassName + " 数値チェックOK");

                    // 桁数チェックを行う。
                    if (IsCorrectDigitNumber(price, EbNyusatsusyoCommand.EnvKeyPriceDigitNumber, argShareData)) {
                        DebugPrintln(ClassName + " 桁数チェックOK");
                        ret = 0;
                    }
                }

                // A failed check is reported by value, not by an exception, so callers such as
                // AttachAll must read IsRet() and compare it with "-1".
                result.SetRet(ret.ToString());
                result.SetArgs(args);
                result.SetCallback(argShareData.Req.GetCallback());

                // コンソールにログを出力する。
                PrintConsole("入札金額チェック処理完了", true);
                return result;

            } catch (AppsRuntimeException) {
                // 自分でthrowするAppsRuntimeExceptionはそのままスローする。
                throw;

            } catch (Exception ce) {
                // Unexpected errors become an unknown-cause error at point 02. The wrong-count
                // error above is thrown before this try, so it never passes through these
                // handlers.
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("02");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ce);
                throw factory.CreateAppsRuntimeException();

            } finally {
                // コンソールダイアログを閉じる。
                CloseConsole();
            }
        }

        /**
        * <p>入札数量チェック処理実行メソッド。</p>
        *
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札数量チェック結果。
        */
        public StringValue CheckNyusatsuSuryo(ShareData argShareData) {
            // Same entry pattern as CheckNyusatsuKingaku, reading the arguments from the request.
            return CheckNyusatsuSuryo(argShareData.Req.GetArgs(), argShareData);
        }

        /**
        * <p>入札数量チェック処理実行メソッド。</p>
        *
        * @param args 送信データ配列。
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札数量チェック結果。
        */
        internal StringValue CheckNyusatsuSuryo(string[] args,ShareData argShareData) {
            // Same flow as the price check, but the digit rule comes from the
            // QUANTITY_DIGIT_NUMBER key. AttachAll calls it with its two-element array after
            // putting the quantity in slot 0.
            Type[] types = new Type[] { typeof(string[]), typeof(ShareData) };
            string method = "CheckNyusatsuSuryo";

            // 第一、第二引数の存在を確認する。
            // この共通処理では、アプリケーションの引数存在ではなく、argsの存在を確認するようにする。
            if (args == null || args.Length != 2) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw factory.CreateAppsRuntimeException();
            }

            StringValue result = new StringValue();
            result.SetRet(EbDefaultCommand.RetErr);

            try {
                // コンソールダイアログを表示する。
                OpenConsole("入札数量チェック処理を行います。");

                // コンソールにログを出力する。
                PrintConsole("入札数量チェック処理開始", true);

                string quantity = args[0];
                DebugPrintln(ClassName + " 入札数量[" + "******" + "]");  // セキュリティ上代入の値の出力を無くす

                // As in the price check, ret becomes 0 only when the quantity is non-null, numeric
                // and within the configured digit count.
                int ret = -1;

                // 数値チェックを行う。
                if (quantity != null && IsNumeric(quantity)) {
                    DebugPrintln(ClassName + " 数値チェックOK");

                    // 桁数チェックを行う。
                    if (IsCorrectDigitNumber(quantity, EbNyusatsusyoCommand.EnvKeyQuantityDigitNumber, argShareData)) {
                        DebugPrintln(ClassName + " 桁数チェックOK");
                        ret = 0;
                    }
                }

                result.SetRet(ret.ToString());
                result.SetArgs(args);
                result.SetCallback(argShareData.Req.GetCallback());

                // コンソールにログを出力する。
                PrintConsole("入札数量チェック処理完了", true);
                return result;

            } catch (AppsRuntimeException) {
                // 自分でthrowするAppsRuntimeExceptionはそのままスローする。
                throw;

            } catch (Exception ce) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("02");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ce);
                throw factory.CreateAppsRuntimeException();

            } finally {
                // コンソールダイアログを閉じる。
                CloseConsole();
            }
        }

        /**
        * <p>添付資料の圧縮後サイズ算出処理実行メソッド。</p>
        *
        * @param argShareData 共通情報格納領域クラス。
        * @return 添付資料の圧縮後サイズ結果。
        */
        public StringValue CheckSize2(ShareData argShareData) {
            // Requires exactly three request arguments. The first two are file names; the third is
            // not read here and only comes back through SetArgs.
            Type[] types = new Type[] { typeof(ShareData) };
            string method = "CheckSize2";

            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 3) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw factory.CreateAppsRuntimeException();
            }

            // Args and callback are set before any work, so the early return after a failed Zip
            // still carries them along with RetErr, unless Zip itself changed the result.
            StringValue result = new StringValue();
            result.SetRet(EbDefaultCommand.RetErr);
            result.SetArgs(argShareData.Req.GetArgs());
            result.SetCallback(argShareData.Req.GetCallback());

            try {
                // コンソールダイアログを表示する。
                OpenConsole("添付資料の圧縮後サイズを算出します。");

                // コンソールにログを出力する。
                PrintConsole("添付資料サイズチェック開始", true);

                string filenameStr = "";
                string fileName1 = argShareData.Req.GetArgs()[0];
                string fileName2 = argShareData.Req.GetArgs()[1];

                // A null or empty second name gives the first name alone, a null or empty first
                // name gives the second, otherwise both are joined with a slash. For example
                // ("a.txt", "") gives "a.txt" and ("a.txt", "b.pdf") gives "a.txt/b.pdf".
                if (fileName2 == null || fileName2.Equals("")) {
                    filenameStr = fileName1;
                } else if (fileName1 == null || fileName1.Equals("")) {
                    filenameStr = fileName2;
                } else {
                    filenameStr = fileName1 + "/" + fileName2;
                }
                // zip圧縮する。
                EbZipFileHelper fh = Zip("CheckSize", filenameStr, result, argShareData);
                // A null helper means Zip produced no archive; result is returned as Zip left it.
                if (fh == null) {
                    return result;
                }

                // The ret value becomes GetZipAllSize as a decimal string, for example "20480",
                // replacing RetErr.
                long zipSize = fh.GetZipAllSize();
                PrintConsole("添付資料サイズ算出結果＝[" + zipSize.ToString() + "]");

                result.SetRet(zipSize.ToString());

                // コンソールにログを出力する。
                PrintConsole("添付資料サイズチェック完了", true);
                return result;

            } catch (AppsRuntimeException) {
                // 自分でthrowするAppsRuntimeExceptionはそのままスローする。
                throw;

            } catch (Exception ce) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("02");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ce);
                throw factory.CreateAppsRuntimeException();

            } finally {
                // コンソールダイアログを閉じる。
                CloseConsole();
            }
        }

        /**
        * <p>添付資料の圧縮前サイズ算出処理実行メソッド。</p>
        *
        * @param argShareData 共通情報格納領域クラス。
        * @return 添付資料の圧縮前サイズ結果。
        */
        public StringValue CheckOriginalSize2(ShareData argShareData) {
            // Measures the files through GetOriginalSize without zipping. Unlike CheckSize2, it
            // reports file-helper, missing-file and IO errors through argShareData.ErrorMessage
            // and returns RetErr instead of throwing them.
            Type[] types = new Type[] { typeof(ShareData) };
            string method = "CheckOriginalSize2";

            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 3) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw factory.CreateAppsRuntimeException();
            }

            string fileName = null;

            StringValue result = new StringValue();
            result.SetRet(EbDefaultCommand.RetErr);
            result.SetArgs(argShareData.Req.GetArgs());
            result.SetCallback(argShareData.Req.GetCallback());

            try {
                // コンソールダイアログを表示する。
                OpenConsole("添付資料の圧縮前サイズを算出します。");

                // コンソールにログを出力する。
                PrintConsole("添付資料サイズチェック開始", true);

                fileName = "";
                string fileName1 = argShareData.Req.GetArgs()[0];
                string fileName2 = argShareData.Req.GetArgs()[1];

                // Same name joining as CheckSize2: null or empty entries are skipped, and two
                // present names become "first/second".
                if (fileName2 == null || fileName2.Equals("")) {
                    fileName = fileName1;
                } else if (fileName1 == null || fileName1.Equals("")) {
                    fileName = fileName2;
                } else {
                    fileName = fileName1 + "/" + fileName2;
                }
                // サイズを取得する。
                EbZipFileHelper zfHelper = new EbZipFileHelper();
                long size = zfHelper.GetOriginalSize(fileName, true);
                PrintConsole("添付資料サイズ算出結果＝[" + size.ToString() + "]");

                result.SetRet(size.ToString());

                // コンソールにログを出力する。
                PrintConsole("添付資料サイズチェック完了", true);
                return result;

            } catch (EbZipFileHelperException ze) {
                // Each EbZipFileHelper cause number maps to its own cause code. Only the zero-size
                // case adds a message, which names the offending file in brackets; unlisted
                // numbers fall to ErrorCodeUnknown.
                result.SetRet(EbDefaultCommand.RetErr);

                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("02");
                factory.SetCause(ze);

                string aMessage = null;
                int causeNumber = ze.GetCauseNumber();
                switch (causeNumber) {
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
                    case EbZipFileHelper.ErrorFileSizeIsZero:
                        StringBuilder msg = new StringBuilder();
                        msg.Append("指定ファイルのサイズが0です。");
                        msg.Append("[");
                        msg.Append(ze.GetFileName());
                        msg.Append("]");

                        factory.SetErrorMessage(msg.ToString());
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileSizeIs0);
                        break;
                    default:
                        factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                        break;
                }

                // The exception is built but not thrown. Its message goes to ErrorMessage and
                // PrintMessage, and execution continues to the final return with RetErr.
                aMessage = factory.GetExceptionMessage();
                argShareData.ErrorMessage(aMessage);
                PrintMessage(aMessage, ze);

            } catch (FileNotFoundException fe) {
                // FileNotFoundException derives from IOException, so its handler has to come
                // before the IOException one; reversing them would make this handler unreachable.
                result.SetRet(EbDefaultCommand.RetErr);

                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("03");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileNotFound);
                factory.SetCause(fe);

                string message = factory.GetExceptionMessage();
                argShareData.ErrorMessage(message);
                PrintMessage(message, fe);

            } catch (IOException ie) {
                // Other IO failures while reading the files are reported the same way, with point
                // 04 and the read-failure cause code.
                result.SetRet(EbDefaultCommand.RetErr);

                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("04");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToReadSpecifiedFile);
                factory.SetCause(ie);

                string message = factory.GetExceptionMessage();
                argShareData.ErrorMessage(message);
                PrintMessage(message, ie);

            } catch (Exception ce) {
                // Anything not matched above is wrapped as unknown at point 05 and thrown, unlike
                // the reporting handlers before it.
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("05");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ce);
                throw factory.CreateAppsRuntimeException();

            } finally {
                // コンソールダイアログを閉じる。
                CloseConsole();
            }
            // Reached only after one of the reporting catch blocks; the successful path returns
            // inside the try.
            return result;
        }

        /**
        * <p>入札書／見積書作成処理実行メソッド。</p>
        *
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札書／見積書作成結果。
        */
        public StringValue Attach(ShareData argShareData) {
            // Variant with neither a proposal-value file nor a large file. It takes 8 arguments,
            // or 9 when a quantity is included, and the last argument is always the small-goods
            // flag.
            Type[] types = new Type[] { typeof(ShareData) };
            string method = "Attach";
            if (argShareData.Req.GetArgs() == null) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw factory.CreateAppsRuntimeException();
            }

            // パラメータチェック
            // パラメータ数が8以上ある場合はnullにならないので呼出数のみ考慮すれば良い。
            bool teiFileFlag = false;
            bool largeFileFlag = false;
            bool bidAmountFlag = false;
            // The count picks the layout. With 8 arguments the flag is args[7]; with 9,
            // bidAmountFlag is set and the flag is args[8]. Any other count is rejected at point
            // 02.
            switch (argShareData.Req.GetArgs().Length) {
                case 8:
                    // 提案値ファイル＝NULL、一括暗号化対象ファイル＝NULL、許可値＝NULL
                    SetSmallGoods(argShareData.Req.GetArgs()[7]);
                    break;
                case 9: // 許可値を追加
                    // 提案値ファイル＝NULL、一括暗号化対象ファイル＝NULL、許可値あり
                    bidAmountFlag = true;
                    SetSmallGoods(argShareData.Req.GetArgs()[8]);
                    break;
                default: // 以下、想定外のパラメータ数
                    AppsExceptionFactory factory = new AppsExceptionFactory();
                    factory.SetClassCode(ClassCode);
                    factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                    factory.SetPointCode("02");
                    factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                    throw factory.CreateAppsRuntimeException();
            }
            // With 8 arguments and all flags false, args[0] fills slot 0, args[1] to args[5] fill
            // slots 3 to 7, and args[6] and args[7] fill slots 9 and 10, leaving slots 1, 2 and 8
            // null.
            string[] args = GetParameter(argShareData.Req.GetArgs(), teiFileFlag, largeFileFlag, bidAmountFlag);

            // Must run before AttachAll, which puts illegalDocumentMessage on its rejection
            // errors.
            LoadIllegalDocumentMessage(EnvKeyIllegalDocumentMessage, argShareData);

            StringValue result = AttachAll(args, argShareData);
            // The returned arguments are the request's arguments plus one trailing entry holding
            // the Part A digest or an empty string.
            result.SetArgs(GetReturnArgs(argShareData.Req.GetArgs()));
            result.SetCallback(argShareData.Req.GetCallback());

            return result;
        }

        /**
        * <p>入札書／見積書作成処理実行メソッド。</p>
        *
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札書／見積書作成結果。
        */
        public StringValue Attach2(ShareData argShareData) {
            // Same as Attach but with a proposal-value file, so the counts move up by one: 9, or
            // 10 with a quantity, and slot 1 of the layout is filled.
            Type[] types = new Type[] { typeof(ShareData) };
            string method = "Attach2";
            if (argShareData.Req.GetArgs() == null) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw factory.CreateAppsRuntimeException();
            }

            // パラメータチェック
            // パラメータ数が8以上ある場合はnullにならないので呼出数のみ考慮すれば良い。
            bool teiFileFlag = true;
            bool largeFileFlag = false;
            bool bidAmountFlag = false;
            switch (argShareData.Req.GetArgs().Length) {
                case 9:
                    SetSmallGoods(argShareData.Req.GetArgs()[8]);
                    break;
                case 10: // 許可値を追加
                    bidAmountFlag = true;
                    SetSmallGoods(argShareData.Req.GetArgs()[9]);
                    break;
                default: // 以下、想定外のパラメータ数
                    AppsExceptionFactory factory = new AppsExceptionFactory();
                    factory.SetClassCode(ClassCode);
                    factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                    factory.SetPointCode("02");
                    factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                    throw factory.CreateAppsRuntimeException();
            }
            // With 10 arguments every slot except 2 is filled: args[0] and args[1] go to slots 0
            // and 1, and args[2] to args[9] go to slots 3 to 10.
            string[] args = GetParameter(argShareData.Req.GetArgs(), teiFileFlag, largeFileFlag, bidAmountFlag);

            LoadIllegalDocumentMessage(EnvKeyIllegalDocumentMessage, argShareData);

            StringValue result = AttachAll(args, argShareData);
            result.SetArgs(GetReturnArgs(argShareData.Req.GetArgs()));
            result.SetCallback(argShareData.Req.GetCallback());

            return result;
        }

        /**
        * <p>入札書／見積書作成処理実行メソッド。</p>
        *
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札書／見積書作成結果。
        */
        public StringValue AttachLarge(ShareData argShareData) {
            // Large-file variant with 9 arguments, or 10 with a quantity. Slot 2 carries the file
            // whose hash AttachAll passes to CreatePartB as the unencrypted fingerprint.
            Type[] types = new Type[] { typeof(ShareData) };
            string method = "AttachLarge";
            if (argShareData.Req.GetArgs() == null) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw factory.CreateAppsRuntimeException();
            }

            // パラメータチェック
            // パラメータ数が9以上ある場合はnullにならないので呼出数のみ考慮すれば良い。
            bool teiFileFlag = false;
            bool largeFileFlag = true;
            bool bidAmountFlag = false;
            // As in the other variants, the flag position moves with the count: args[8] for 9
            // arguments and args[9] for 10.
            switch (argShareData.Req.GetArgs().Length) {
                case 9:
                    SetSmallGoods(argShareData.Req.GetArgs()[8]);
                    break;
                case 10:
                    bidAmountFlag = true;
                    SetSmallGoods(argShareData.Req.GetArgs()[9]);
                    break;
                default: // 以下、想定外のパラメータ数
                    AppsExceptionFactory factory = new AppsExceptionFactory();
                    factory.SetClassCode(ClassCode);
                    factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                    factory.SetPointCode("02");
                    factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                    throw factory.CreateAppsRuntimeException();
            }
            string[] args = GetParameter(argShareData.Req.GetArgs(), teiFileFlag, largeFileFlag, bidAmountFlag);

            LoadIllegalDocumentMessage(EnvKeyIllegalDocumentMessage, argShareData);

            StringValue result = AttachAll(args, argShareData);
            result.SetArgs(GetReturnArgs(argShareData.Req.GetArgs()));
            result.SetCallback(argShareData.Req.GetCallback());

            return result;
        }

        /**
        * <p>入札書／見積書作成処理実行メソッド。</p>
        *
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札書／見積書作成結果。
        */
        public StringValue AttachLarge2(ShareData argShareData) {
            // Variant with both optional files. Ten arguments fill slots 0 to 7 and 9 to 10 in
            // order, and eleven fill all slots one to one.
            Type[] types = new Type[] { typeof(ShareData) };
            string method = "AttachLarge2";
            if (argShareData.Req.GetArgs() == null) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw factory.CreateAppsRuntimeException();
            }

            // パラメータチェック
            // パラメータ数が9以上ある場合はnullにならないので呼出数のみ考慮すれば良い。
            bool teiFileFlag = true;
            bool largeFileFlag = true;
            bool bidAmountFlag = false;
            // Any count other than 10 or 11 is rejected at point 02 before GetParameter indexes
            // the array.
            switch (argShareData.Req.GetArgs().Length) {
                case 10:
                    SetSmallGoods(argShareData.Req.GetArgs()[9]);
                    break;
                case 11: // 許可値を追加
                    bidAmountFlag = true;
                    SetSmallGoods(argShareData.Req.GetArgs()[10]);
                    break;
                default: // 以下、想定外のパラメータ数
                    AppsExceptionFactory factory = new AppsExceptionFactory();
                    factory.SetClassCode(ClassCode);
                    factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                    factory.SetPointCode("02");
                    factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                    throw factory.CreateAppsRuntimeException();
            }
            string[] args = GetParameter(argShareData.Req.GetArgs(), teiFileFlag, largeFileFlag, bidAmountFlag);

            LoadIllegalDocumentMessage(EnvKeyIllegalDocumentMessage, argShareData);

            StringValue result = AttachAll(args, argShareData);
            result.SetArgs(GetReturnArgs(argShareData.Req.GetArgs()));
            result.SetCallback(argShareData.Req.GetCallback());

            return result;
        }

        /**
        * <p>入札書／見積書作成処理実行メソッド（プレーン値ファイル、提案値ファイル指定可）。</p>
        *
        * @param args 送信データ配列。
        * @param argShareData 共通情報格納領域クラス。
        * @return 入札書／見積書作成結果。
        */
        internal StringValue AttachAll(string[] args, ShareData argShareData) {

            // Expects the eleven-slot array from GetParameter. Only slots 0 to 8 are read here,
            // and slots 1, 2 and 8 may be null.
            Type[] types = new Type[] { typeof(string[]), typeof(ShareData) };
            string method = "AttachAll";

            // The encryption provider is taken from shared data on every call, before any hashing
            // or encryption uses it.
            encryption = argShareData.GetUsefulEncryption();

            // 変数初期化。
            string utiwakeFile = null;
            string teiFile = null;
            string xmlFile = null;
            string xmlNyusatsusyoClientWaku = null;
            string xmlNyusatsusyoText = null;
            string bytePublicKeyNyusatsusyo = null;
            string bytePublicKeyUtiwake = null;
            string bidPrice = null;
            string bidAmount = null;

            // 返却値データを初期化する。
            StringValue result = new StringValue();
            // データをメンバ変数へ格納する。
            utiwakeFile = args[0];
            if (args[1] != null) {
                teiFile = args[1];
            }
            if (args[2] != null) {
                xmlFile = args[2];
            }
            xmlNyusatsusyoClientWaku = args[3];
            xmlNyusatsusyoText = args[4];
            bytePublicKeyNyusatsusyo = args[5];
            bytePublicKeyUtiwake = args[6];
            bidPrice = args[7];
            if (args[8] != null) {
                bidAmount = args[8];
            }

            // 許可値チェック 入札
            string[] argsForChkNyusatsuKingaku = null;
            string checkResult = null;
            // The price check runs before the console opens and before any file is read. A
            // rejection is thrown at point 01 with illegalDocumentMessage, so nothing is zipped or
            // encrypted for a rejected price.
            argsForChkNyusatsuKingaku = new string[2];
            argsForChkNyusatsuKingaku[0] = args[7];
            argsForChkNyusatsuKingaku[1] = "result";

            checkResult = this.CheckNyusatsuKingaku(argsForChkNyusatsuKingaku, argShareData).IsRet();
            // A null ret is treated the same as "-1".
            if (checkResult == null || checkResult.Equals("-1")) { // 許可値チェックNG
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetErrorMessage(this.illegalDocumentMessage);
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedNyusatsusyoTeisyutsu);
                throw factory.CreateAppsRuntimeException();
            }
            DebugPrintln(ClassName + " 入札金額チェック OK");

            // 許可値チェック 見積
            if (bidAmount != null) {
                // The same array is reused with the quantity in slot 0, and a rejection is thrown
                // at point 02. When bidAmount is null this check is skipped entirely.
                argsForChkNyusatsuKingaku[0] = args[8];
                checkResult = CheckNyusatsuSuryo(argsForChkNyusatsuKingaku, argShareData).IsRet();
                if (checkResult == null || checkResult.Equals("-1")) { // 許可値チェックNG
                    AppsExceptionFactory factory = new AppsExceptionFactory();
                    factory.SetErrorMessage(this.illegalDocumentMessage);
                    factory.SetClassCode(ClassCode);
                    factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                    factory.SetPointCode("02");
                    factory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedNyusatsusyoTeisyutsu);
                    throw factory.CreateAppsRuntimeException();
                }
                DebugPrintln(ClassName + " 入札数量チェック OK");
            }
            // From here on, finally closes the console on every exit, including the early returns
            // when a helper gives null.
            try {
                // コンソールダイアログを表示する。
                OpenConsole("入札書／見積書作成を行います。");

                // コンソールにログを出力する。
                PrintConsole("入札書／見積書作成開始", true);

                // nullは空文字に置き換え。
                if (bidPrice == null) {
                    bidPrice = "";
                }
                // 引数情報ログ出力
                DebugPrintln(ClassName + " 内訳書ファイル名[" + utiwakeFile + "]");
                if (teiFile != null) {
                    DebugPrintln(ClassName + " 提案値ファイル名[" + teiFile + "]");
                }
                if (xmlFile != null) {
                    DebugPrintln(ClassName + " 非暗号化添付ファイル名[" + xmlFile + "]");
                }
                DebugPrintln(ClassName + " 入札書枠[" + xmlNyusatsusyoClientWaku + "]");
                DebugPrintln(ClassName + " 入札書平文[" + xmlNyusatsusyoText + "]");
                DebugPrintln(ClassName + " 入札書の公開鍵[" + bytePublicKeyNyusatsusyo + "]");
                DebugPrintln(ClassName + " 内訳書の公開鍵[" + bytePublicKeyUtiwake + "]");
                DebugPrintln(ClassName + " 入札金額[" + "******" + "]");  // セキュリティ上代入の値の出力を無くす
                if (bidAmount != null) {
                    DebugPrintln(ClassName + " 入札数量[" + "******" + "]");  // セキュリティ上代入の値の出力を無くす
                }

                // Both public keys arrive Base64 encoded. Slot 5 is used for Part A and slot 6 for
                // Part B.
                byte[] bytePublicBidPrice = Encoder.Base64Decode(bytePublicKeyNyusatsusyo);
                byte[] bytePublicDetail = Encoder.Base64Decode(bytePublicKeyUtiwake);

                // syntax is fetched only on the encrypted path. CreatePartB and CreateSymmKey use
                // it only when isSmallGoods is false.
                if (this.isSmallGoods == false) {
                    syntax = encryption.GetCryptoMessageSyntax();
                }


                // 圧縮後ファイル情報を取得する。
                EbZipFileHelper utiwakeZip = Zip("Attach", utiwakeFile, false, result, argShareData);
                // A null helper from Zip ends the command early with result as Zip left it.
                if (utiwakeZip == null) {
                    return result;
                }

                // B部用のXMLを作成する
                List<byte[]> partB = null;
                EbMessageDigest teiHash = null;
                // The large file is hashed only when its slot is non-blank after trimming; the
                // hash reaches the output only through Part B.
                if (xmlFile != null && xmlFile.Trim().Length != 0) {
                    teiHash = GetFileHash(xmlFile, this.isSmallGoods, argShareData);
                }

                // Part B is built only when the breakdown archive is non-empty. Otherwise partB
                // stays null and CreateNyusatsusyo writes Part A alone. Part B is built before
                // Part A, so both parts use syntax one after the other.
                if (utiwakeZip.GetZipSize() > 0) {
                    partB = CreatePartB(utiwakeZip.GetZipBytes(), bytePublicDetail, teiHash, xmlNyusatsusyoText, argShareData);

                    if (partB == null) {
                        return result;
                    }
                }

                // 提案値ファイルのZipファイル化
                EbZipFileHelper teiZip = Zip("Attach", teiFile, false, result, argShareData);
                // Zip is called even when teiFile is null. CreatePartA encrypts the proposal
                // archive only when GetZipBytes returns a non-null array.
                if (teiZip == null) {
                    return result;
                }

                // A null return means one of Part A's signing steps produced nothing; result is
                // then returned without a document.
                List<byte[]> partA = CreatePartA(teiZip.GetZipBytes(), bidPrice, bidAmount, xmlNyusatsusyoClientWaku, bytePublicBidPrice, xmlNyusatsusyoText, argShareData);

                if (partA == null) {
                    return result;
                }
                // CreateNyusatsusyo stores the encoded document as result's ret value.
                CreateNyusatsusyo(partA, partB, result, argShareData);

                // コンソールにログを出力する。
                PrintConsole("入札書／見積書作成完了", true);
                return result;
            } catch (AppsRuntimeException) {
                // 自分でthrowするAppsRuntimeExceptionはそのままスローする。
                throw;
            } catch (ComponentException fe) {
                // 電子署名に失敗した場合
                AppsExceptionFactory factory = new AppsExceptionFactory();
                // A ComponentException is reported as a signing failure: it is tagged with
                // TypeSign at point 03 instead of a cause code.
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("03");
                factory.SetCause(fe);
                factory.SetMethodType(AppsExceptionFactory.TypeSign);
                throw factory.CreateAppsRuntimeException();

            } catch (Exception ce) {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("04");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ce);
                throw factory.CreateAppsRuntimeException();
            } finally {
                // コンソールダイアログを閉じる。
                CloseConsole();
            }
        }

        /**
        *<p>入札書&提案値付箋文書の作成処理を行うメソッド。</p>
        *
        * @param argNyusatsu 入札書＆提案値付箋文書の配列
        * @param argNyusatsuDetail 入札書内訳書暗号化部の文書情報
        * @param argResult 返却値保持オブジェクト
        * @return 入札書文書の内容が格納された返却値保持オブジェクト
        */
        internal StringValue CreateNyusatsusyo(List<byte[]> argNyusatsu, List<byte[]> argNyusatsuDetail, StringValue argResult, ShareData argShareData) {
            // Inside eBidDocuments the order is Part A document, Part B document, Part A key, Part
            // B key. Key entries are left out on the small-goods path, and Part B entries when
            // argNyusatsuDetail is null. The indexes rely on each part list holding its document
            // at 0 and its key at 1.
            PrintConsole("入札書XML文書と内訳書XML文書を結合しています。");

            MemoryStream shukei = new MemoryStream();

            try {
                // まずeBidPartを結合。
                shukei.Write(argNyusatsu[0], 0, argNyusatsu[0].Length);  // 入札書
                if (argNyusatsuDetail != null) {
                    shukei.Write(argNyusatsuDetail[0], 0, argNyusatsuDetail[0].Length);  // 入札書内訳書
                }

                if (this.isSmallGoods == false) {
                    // eBidSymmKeyを結合。
                    shukei.Write(argNyusatsu[1], 0, argNyusatsu[1].Length);  // 入札書の共通鍵
                    if (argNyusatsuDetail != null) {
                        shukei.Write(argNyusatsuDetail[1], 0, argNyusatsuDetail[1].Length);  // 入札書内訳書の共通鍵
                    }
                }
                // After wrapping, the XML declaration is added back in front, and the bytes go
                // through Encode before becoming the ret value.
                byte[] buf = CombineXML("eBidDocuments", shukei.ToArray());

                // 先頭に<?xml version="1.0" encoding="UTF-8"?>付加。
                buf = AppendXmlHeader(buf);

                argResult.SetRet(Encode(buf));

                return argResult;

            } finally {
                // Closing is attempted even on failure, and any error from Close is swallowed so
                // it cannot replace the original exception.
                try {
                    shukei.Close();
                } catch (Exception) {
                }
            }
        }

        /**
        * <p>Part A XML文書を作成するメソッド。</p>
        *
        * @param argZipBytes Zip化された提案値付箋文書
        * @param argBiddingPrice 入札金額
        * @param argBidAmount 入札数量
        * @param argXmlNyusatsusyo 入札書の枠
        * @param argBytePublicKey 入札書公開鍵
        * @param argXmlPlainNyusatsusyo 入札書の平文
        * @param argShareData 共通情報格納領域
        * @return Part Aの配列
        */
        internal List<byte[]> CreatePartA(byte[] argZipBytes, string argBiddingPrice, string argBidAmount, string argXmlNyusatsusyo, byte[] argBytePublicKey, string argXmlPlainNyusatsusyo, ShareData argShareData) {
            // Returns a list with the signed eBidDocumentPart at index 0 and, off the small-goods
            // path, the signed key part at index 1. Steps: optionally encrypt the proposal archive
            // and hash it, fill BIDPRICE and BIDAMOUNT into the frame, sign, encrypt or wrap,
            // hash, combine with the plain document, sign again and wrap.
            PrintConsole("入札書XML文書を作成しています。");

            List<byte[]> partA = new List<byte[]>();

            // first is true only for the first InitEncrypt of this part. The price encryption gets
            // true when there is no proposal archive and false after one was encrypted.
            bool first = true;
            byte[] encTeiData = null;//提案値ファイル暗号化した結果保存変数
            EbMessageDigest teiHashPart = null;//要素の付与するハッシュ値格納変数

            //提案値付箋文書の作成
            if (argZipBytes != null) {
                this.PrintConsole("提案値ファイルを暗号化しています。");
                this.syntax.InitEncrypt(argZipBytes, argBytePublicKey, first);
                first = false;

                encTeiData = this.syntax.GetEncryptedData();

                DebugPrintln(ClassName + " 圧縮された提案値ファイルの暗号化文字列=[" + Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(encTeiData) + "]");
                DebugPrintln(ClassName + " 圧縮された提案値ファイルの暗号化文字列のみ=[" +
                    XmlUtils.SearchVal(XmlUtils.CreateDocument(encTeiData), "CipherValue") + "]");
                // The proposal fingerprint covers the Base64-decoded CipherValue bytes found in
                // the encrypted XML, not the whole XML text.
                byte[] cipherValue = Encoder.Base64Decode(XmlUtils.SearchVal(XmlUtils.CreateDocument(encTeiData), "CipherValue"));
                teiHashPart = this.encryption.GetDigest2(cipherValue);
            }

            //入札金額の式を作る
            byte[] xmlToEncrypt = InsertData(argBiddingPrice, "BIDPRICE", Decode(argXmlNyusatsusyo), argShareData);
            if (argBidAmount != null) {
                xmlToEncrypt = InsertData(argBidAmount, "BIDAMOUNT", xmlToEncrypt, argShareData);
            }

            this.PrintConsole("入札金額XML文書に署名しています。");
            // The price document is signed before encryption, so the encrypted payload holds the
            // signed document.
            byte[] signedBytes = Sign(xmlToEncrypt, argShareData, SignTypeXml);
            if (signedBytes == null) {
                return null;
            }

            // 署名後の文書を暗号化します。Sign()で、XMLヘッダーは先頭に付加しているので、
            // ここでは除去する必要はない
            this.PrintConsole("署名した入札金額XML文書を暗号化しています。");
            byte[] enc = null;
            if (this.isSmallGoods == false) {
                this.syntax.InitEncrypt(signedBytes, argBytePublicKey, first);
                enc = this.syntax.GetEncryptedData();
            } else {
                // On the small-goods path nothing is encrypted: the signed bytes are Base64
                // encoded and wrapped in an EncryptedData element.
                enc = Encoder.Base64Encode(signedBytes);
                string encData = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(XmlUtils.StripXmlHeader(enc));
                StringBuilder encSb = new StringBuilder();
                encSb.Append("<EncryptedData>");
                encSb.Append(encData);
                encSb.Append("</EncryptedData>");
                enc = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes(encSb.ToString());
            }

            EbMessageDigest hash = null;
            // Small goods get an empty digest. Otherwise the digest covers the decoded
            // CipherValue, and its Base64 form is kept in nyusatsusyoDigestValue for
            // GetReturnArgs.
            if (this.isSmallGoods) {
                hash = new EbMessageDigest();
                hash.SetDigest(new byte[0]);
            } else {
                byte[] cipherValue = Encoder.Base64Decode(XmlUtils.SearchVal(XmlUtils.CreateDocument(enc), "CipherValue"));
                hash = encryption.GetDigest2(cipherValue);

                this.nyusatsusyoDigestValue = Encoder.Base64EncodeAsString(hash.GetDigest());
            }

            byte[] plainDoc = null;
            // The proposal fingerprint and the encrypted proposal are added only when an archive
            // was given.
            if (argZipBytes != null) {
                plainDoc = CombineCommonXML("eBidDocument", argXmlPlainNyusatsusyo, hash, enc, null, teiHashPart, encTeiData);
            } else {
                plainDoc = CombineCommonXML("eBidDocument", argXmlPlainNyusatsusyo, hash, enc, null);
            }

            this.PrintConsole("入札書XML文書に署名しています。");
            // The second signature covers the whole combined document, including the encrypted
            // price and its fingerprint.
            byte[] signedDoc = Sign(plainDoc, argShareData, SignTypeXml);
            if (signedDoc == null) {
                return null;
            }

            // 署名後の文書に<?xml version="1.0" encoding="UTF-8"?>付加を除去。
            signedDoc = TrimXmlHeader(signedDoc);

            // The declaration added by signing is removed first, so the signed document nests
            // under eBidDocumentPart.
            byte[] partAXml = CombineXML("eBidDocumentPart", signedDoc);
            partA.Add(partAXml);

            // The key part is read from syntax right after this part's encryption, before the
            // caller moves on to other work.
            if (this.isSmallGoods == false) {
                this.PrintConsole("入札書共通鍵XML文書を作成しています。");
                byte[] partAKeyXml = CreateSymmKey("eBidSymmKeyPart", "eBidSymmKey", argShareData);
                if (partAKeyXml == null) {
                    return null;
                }
                partA.Add(partAKeyXml);
            }

            return partA;
        }

        /**
        * <p>Part B XML文書を作成するメソッド。</p>
        *
        * @param argZipBytes Zip化された内訳書
        * @param argDetailPublicKey 内訳書公開鍵
        * @param argLargeFileHash 一括暗号化対象ファイルの送信者識別情報(ハッシュ値)
        * @param argXmlPlainNyusatsusyo 入札書の平文
        * @return Part Bの配列
        */
        internal List<byte[]> CreatePartB(byte[] argZipBytes, byte[] argDetailPublicKey, EbMessageDigest argLargeFileHash, string argXmlPlainNyusatsusyo, ShareData argShareData) {
            // Mirrors CreatePartA for the breakdown archive, with no data insertion and a single
            // signature, but it may add the large-file fingerprint. It returns [document] for
            // small goods, [document, key] otherwise, or null when signing gives null.
            PrintConsole("内訳書XML文書を作成しています。");

            List<byte[]> partB = new List<byte[]>();

            PrintConsole("内訳書XML文書を暗号化しています。");

            byte[] enc = null;
            if (this.isSmallGoods) {
                enc = Encoder.Base64Encode(argZipBytes);
                string encData = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(XmlUtils.StripXmlHeader(enc));
                StringBuilder encSb = new StringBuilder();
                encSb.Append("<EncryptedData>");
                encSb.Append(encData);
                encSb.Append("</EncryptedData>");
                enc = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes(encSb.ToString());

            } else {
                // Called without the first flag, and it runs before CreatePartA within AttachAll.
                this.syntax.InitEncrypt(argZipBytes, argDetailPublicKey);
                enc = this.syntax.GetEncryptedData();

                DebugPrintln(ClassName + " 圧縮された内訳書の暗号化文字列=[" + Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(enc) + "]");
                DebugPrintln(ClassName + " 圧縮された内訳書の暗号化文字列のみ=[" +
                    XmlUtils.SearchVal(XmlUtils.CreateDocument(enc), "CipherValue") + "]");
            }

            EbMessageDigest hash = null;
            if (this.isSmallGoods) {
                hash = new EbMessageDigest();
                hash.SetDigest(new byte[0]);
            } else {
                // The digest covers the decoded CipherValue as in Part A, but unlike Part A it is
                // not stored for the returned arguments.
                byte[] cipherValue = Encoder.Base64Decode(XmlUtils.SearchVal(XmlUtils.CreateDocument(enc), "CipherValue"));
                hash = encryption.GetDigest2(cipherValue);
            }

            byte[] plainDoc = CombineCommonXML("eBidDetailDocument", argXmlPlainNyusatsusyo, hash, enc, argLargeFileHash);

            this.PrintConsole("内訳書XML文書に署名しています。");
            byte[] signedDoc = Sign(plainDoc, argShareData, SignTypeXml);
            if (signedDoc == null) {
                return null;
            }

            // 署名後の文書に<?xml version="1.0" encoding="UTF-8"?>付加を除去。
            signedDoc = TrimXmlHeader(signedDoc);

            byte[] partBXml = CombineXML("eBidDetailPart", signedDoc);
            partB.Add(partBXml);

            if (this.isSmallGoods == false) {
                this.PrintConsole("内訳書共通鍵XML文書を作成しています。");
                // Built from the syntax state this part's InitEncrypt just left, as in Part A.
                byte[] partBKeyXml = CreateSymmKey("eBidDetailSymmKeyPart", "eBidDetailSymmKey", argShareData);
                if (partBKeyXml == null) {
                    return null;
                }
                partB.Add(partBKeyXml);
            }

            return partB;

        }

        /**
        * <p>共通鍵XML文書生成処理＆署名処理を行うメソッド</p>
        *
        * @param argTagName 生成対象共通鍵の囲み文書用のタグネーム
        * @param argSubTagName 生成対象共通鍵のタグネーム
        * @param argShareData 共有情報格納クラスのインスタンス
        * @return 署名済みの共通鍵XML文書、署名できなかった場合はnull
        */
        internal byte[] CreateSymmKey(string argTagName, string argSubTagName, ShareData argShareData) {
            // Reads the encrypted key info from the current syntax state, so it has to follow the
            // InitEncrypt calls of the part it belongs to. The key XML is wrapped in
            // argSubTagName, signed, stripped of its declaration and wrapped in argTagName; Part
            // A, for example, uses eBidSymmKey inside eBidSymmKeyPart.
            this.PrintConsole("共通鍵を暗号化しています。");

            // 共通鍵のXML文書を生成し、バイト配列形式で取得
            byte[] encKey = this.syntax.GetEncryptedKeyInfo();
            encKey = CombineXML(argSubTagName, encKey);

            // 共通鍵に署名
            this.PrintConsole("共通鍵XML文書に署名しています。");
            encKey = Sign(encKey, argShareData, SignTypeXml);
            if (encKey == null) {
                return null;
            }

            // 署名後の文書に<?xml version="1.0" encoding="UTF-8"?>付加を除去。
            encKey = TrimXmlHeader(encKey);

            byte[] partKeyXml = CombineXML(argTagName, encKey);

            return partKeyXml;
        }

        /**
        * <p>入札書XML文書（A部,B部）の各要素をまとめた文書を生成する。</p>
        *
        * @param argTagName Ａ部の場合eBidDocument、Ｂ部の場合eBidDetailDocument。
        * @param argArgData base64エンコードされた入札書の平文。
        * @param argHashData 入札書の場合は暗号化する前の値のハッシュ値、入札書内訳書の場合はスペースの値のハッシュ値。
        * @param argEncryptedData 否認防止情報が暗号化されたもの。
        * @param argLargeFileHash 一括暗号化対象ファイルの送信者識別情報(ハッシュ値)。
        * @return 結合された入札書XML文書(byte[])。
        */
        internal byte[] CombineCommonXML(string argTagName, string argArgData, EbMessageDigest argHashData, byte[] argEncryptedData, EbMessageDigest argLargeFileHash) {
            // Five-argument form with no proposal fingerprint and no encrypted proposal.
            return CombineCommonXML(argTagName, argArgData, argHashData, argEncryptedData, argLargeFileHash, null, null);
        }

        /**
        * <p>入札書XML文書（A部,B部）の各要素をまとめた文書を生成する。</p>
        * <p>提案値ファイル利用の場合は暗号化文書を２つに持つ。</p>
        *
        * @param argTagName Ａ部の場合eBidDocument、Ｂ部の場合eBidDetailDocument
        * @param argArgData base64エンコードされた入札書の平文
        * @param argHashData 入札書の場合は暗号化する前の値のハッシュ値、入札書内訳書の場合はスペースの値のハッシュ値
        * @param argEncryptedData 否認防止情報が暗号化されたもの
        * @param argLargeFileHash 一括暗号化対象ファイルの送信者識別情報(ハッシュ値)
        * @param argTeiHashData 提案値ファイルの場合は暗号化する前の値のハッシュ値、なし場合はnull
        * @param argTeiEncryptedData 否認防止情報が暗号化されたもの、なし場合はnull
        * @return 結合された入札書XML文書(byte[])
        */
        internal byte[] CombineCommonXML(string argTagName, string argArgData, EbMessageDigest argHashData, byte[] argEncryptedData, EbMessageDigest argLargeFileHash,
            EbMessageDigest argTeiHashData, byte[] argTeiEncryptedData) {

            MemoryStream buff = null;

            try {
                // Output order: opening tag, eBidPlainDocument, eBidFingerPrint, optional
                // eBidUnencryptedFingerPrint, eBidEncryptedDocument, optional
                // eBidAssesmentFingerPrint, optional eBidAssesmentEncryptedDocument, closing tag.
                // The fragments are DefaultEnc byte arrays joined as they are, so argEncryptedData
                // must already be in that encoding.
                buff = new MemoryStream();

                List<byte[]> bytes = new List<byte[]>();

                // 暗号化タグ
                bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("<" + argTagName + ">"));
                // 入札書平文書
                XmlDocument document = XmlUtils.CreateDocument(Decode(argArgData));
                // The plain document is decoded, parsed and reserialized without its declaration
                // so it nests inside eBidPlainDocument; argArgData must therefore decode to
                // well-formed XML.
                bytes.Add(CombineXML("eBidPlainDocument", TrimXmlHeader(XmlUtils.SerializeXml(document, EbDefaultCommand.DefaultEnc, false))));
                // ハッシュ値
                if (argHashData.GetAlgorithmDefine() == null) {
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("<eBidFingerPrint>"));
                } else {
                    string algorithm = argHashData.GetAlgorithmDefine().GetXmlString();
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("<eBidFingerPrint Algorithm=\"" + algorithm + "\">"));
                }
                bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes(Encoder.HexEncode(argHashData.GetDigest())));
                bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("</eBidFingerPrint>"));
                //　一括暗号化対象ファイルの送信者識別情報(ハッシュ値)署名
                if (argLargeFileHash != null && argLargeFileHash.GetAlgorithmDefine() != null){
                    string largeFileHashAlgorithm = argLargeFileHash.GetAlgorithmDefine().GetXmlString();
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("<eBidUnencryptedFingerPrint Algorithm=\"" + largeFileHashAlgorithm + "\">"));
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes(Encoder.HexEncode(argLargeFileHash.GetDigest())));
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("</eBidUnencryptedFingerPrint>"));
                }
                // 暗号化された否認防止情報
                bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("<eBidEncryptedDocument>"));
                bytes.Add(argEncryptedData);
                bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("</eBidEncryptedDocument>"));
                // 提案値ハッシュ値
                if (argTeiHashData != null) {
                    string algorithm = argTeiHashData.GetAlgorithmDefine().GetXmlString();
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("<eBidAssesmentFingerPrint Algorithm=\"" + algorithm + "\">"));
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes(Encoder.HexEncode(argTeiHashData.GetDigest())));
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("</eBidAssesmentFingerPrint>"));
                }
                // 提案値暗号化された否認防止情報
                if (argTeiEncryptedData != null) {
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("<eBidAssesmentEncryptedDocument>"));
                    bytes.Add(argTeiEncryptedData);
                    bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("</eBidAssesmentEncryptedDocument>"));
                }
                // 閉じタグ
                bytes.Add(Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes("</" + argTagName + ">"));

                // 結合
                for (int i = 0; i < bytes.Count; i++) {
                    buff.Write(bytes[i], 0, bytes[i].Length);
                }

                return buff.ToArray();

            } finally {
                // Close errors are ignored so that they cannot hide the result or an earlier
                // exception.
                try {
                    if (buff != null) {
                        buff.Close();
                    }
                } catch (IOException) {
                }
            }
        }

        /**
        * <p>入札金額を入れる。</p>
        */
        internal byte[] InsertBidPrice(string argBidPrice, byte[] argXmlDoc, ShareData argShareData) {
            // Performs the same steps as InsertData with the tag fixed to BIDPRICE. It throws at
            // point 01 when the tag is missing, creates DATA when absent and replaces only the
            // text children of DATA.
            Type[] types = new Type[] { typeof(string), typeof(byte[]), typeof(ShareData) };
            string method = "InsertBidPrice";

            PrintConsole("入札書に入札金額を挿入しています。");
            DebugPrintln(ClassName + " 入札金額挿入前:\n" + Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(argXmlDoc));

            XmlDocument doc = XmlUtils.CreateDocument(argXmlDoc);

            XmlNode bidPrice = doc.CreateTextNode(argBidPrice);

            XmlElement allPrice = XmlUtils.SeekElementByTagName(doc, "BIDPRICE");
            if (allPrice == null) {
                StringBuilder msg = new StringBuilder();
                msg.Append("BIDPRICE");
                msg.Append("タグが存在しません。");

                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetErrorMessage(msg.ToString());
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedTagNotFound);
                throw factory.CreateAppsRuntimeException();
            }

            XmlElement data = XmlUtils.SeekElementByTagName(allPrice, "DATA");
            if (data == null) {
                data = doc.CreateElement("DATA");
                allPrice.AppendChild(data);
            } else {
                // DATAタグのNodeType.Textで決めつけて判定しているので
                // もし子要素が存在したら、全部削除するようにした。
                // XML的に問題があるのなら、その前に対応してほしい。
                XmlNodeList ndl = data.ChildNodes;
                // The text nodes are copied out first because ChildNodes is a live list that
                // changes as nodes are removed.
                List<XmlNode> dataChilds = new List<XmlNode>();
                foreach (XmlNode n in ndl) {
                    if (n.NodeType == XmlNodeType.Text) {
                        dataChilds.Add(n);
                    }
                }
                foreach (XmlNode n in dataChilds) {
                    data.RemoveChild(n);
                }
            }
            // For example, with "1000", <BIDPRICE><DATA>old</DATA></BIDPRICE> becomes
            // <BIDPRICE><DATA>1000</DATA></BIDPRICE>.
            data.AppendChild(bidPrice);

            byte[] modDoc = XmlUtils.SerializeXml(doc, EbDefaultCommand.DefaultEnc, false);

            DebugPrintln(ClassName + " 入札金額挿入後:\n" + "******");

            return modDoc;
        }

        /**
        * <p>入札金額、入札数量を入れる。</p>
        */
        internal byte[] InsertData(string argData, string argNodeName, byte[] argXmlDoc, ShareData argShareData) {
            // Sets argData as the text of the DATA element under argNodeName. The document is
            // parsed and serialized on each call, so CreatePartA's BIDPRICE and BIDAMOUNT calls
            // chain through the returned bytes.
            Type[] types = new Type[] { typeof(string), typeof(string), typeof(byte[]), typeof(ShareData) };
            string method = "InsertData";

            PrintConsole("入札書にデータを挿入しています。");

            // The document may already hold the bid price inserted by the previous call, so it is masked too.
            DebugPrintln(ClassName + " " + argNodeName + " 挿入前:\n" + "******");

            XmlDocument doc = XmlUtils.CreateDocument(argXmlDoc);

            XmlNode data = doc.CreateTextNode(argData);

            // The tag must exist; a missing tag throws at point 01 with the tag name in the
            // message.
            XmlElement newPrice = XmlUtils.SeekElementByTagName(doc, argNodeName);
            if (newPrice == null) {
                StringBuilder msg = new StringBuilder();
                msg.Append(argNodeName);
                msg.Append("タグが存在しません。");

                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetErrorMessage(msg.ToString());
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(method, types));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedTagNotFound);
                throw factory.CreateAppsRuntimeException();
            }

            // DATA is created under the tag when absent. Only Text children are removed, so
            // elements or CDATA inside DATA stay beside the new text.
            XmlElement newData = XmlUtils.SeekElementByTagName(newPrice, "DATA");
            if (newData == null) {
                newData = doc.CreateElement("DATA");
                newPrice.AppendChild(newData);
            } else {
                // DATAタグのNodeType.Textで決めつけて判定しているので
                // もし子要素が存在したら、全部削除するようにした。
                // XML的に問題があるのなら、その前に対応してほしい。
                XmlNodeList ndl = newData.ChildNodes;
                // Collected first because removing from the live ChildNodes list while looping
                // over it would change the list being walked.
                List<XmlNode> dataChilds = new List<XmlNode>();
                foreach (XmlNode n in ndl) {
                    if (n.NodeType == XmlNodeType.Text) {
                        dataChilds.Add(n);
                    }
                }
                foreach (XmlNode n in dataChilds) {
                    newData.RemoveChild(n);
                }
            }
            newData.AppendChild(data);

            byte[] modDoc = XmlUtils.SerializeXml(doc, EbDefaultCommand.DefaultEnc, false);

            DebugPrintln(ClassName + " ****** 挿入後:\n" + "******");

            return modDoc;
        }

        /**
        * <p>許可値検査メソッドで使うパラメータの配列を作る</p>
        *
        * @param argParameter コマンド引数由来のパラメータの配列
        * @return 新しい配列
        */
        internal string[] GetParameter(string[] argParameter, bool argTeiFileFlag, bool argLargeFileFlag, bool argBidAmountFlag) {
            // Spreads the request arguments into the fixed eleven-slot layout that AttachAll
            // reads. Slots 1, 2 and 8 stay null when their flag is false, and every other slot
            // takes the next unused argument in order. Fewer arguments than filled slots throws
            // IndexOutOfRangeException, and extra ones are dropped.
            string[] newArgs = new string[11];
            int j = 0;
            for (int i = 0; i < newArgs.Length; i++) {
                // For example, Attach2 with 9 arguments sets only the slot 1 flag: slots 0 and 1
                // take args[0] and args[1], slots 3 to 7 take args[2] to args[6], and slots 9 and
                // 10 take args[7] and args[8].
                if ((i == 1 && !argTeiFileFlag) || (i == 2 && !argLargeFileFlag) || (i == 8 && !argBidAmountFlag)) {
                    newArgs[i] = null;
                } else {
                    newArgs[i] = argParameter[j];
                    j++;
                }
            }

            return newArgs;
        }

        /**
        * <p>Statusクラスに設定する配列を作る</p>
        *
        * @param argParameter reqから返ってきた配列
        * @return Statusクラスに返す配列
        */
        internal string[] GetReturnArgs(string[] argParameter) {
            // Copies the request arguments and adds one trailing entry: the Base64 Part A digest,
            // or an empty string when none has been recorded. For example, 8 arguments give a
            // 9-element array.
            string[] newArgs = new string[argParameter.Length + 1];
            argParameter.CopyTo(newArgs, 0);
            if (this.nyusatsusyoDigestValue != null) {
                newArgs[newArgs.Length - 1] = this.nyusatsusyoDigestValue;
            } else {
                newArgs[newArgs.Length - 1] = "";
            }

            return newArgs;
        }

        internal void SetSmallGoods(string isSmallGoods) {
            // The check ignores case, so "true", "TRUE" or "True" raise the flag, while null or
            // any other text leaves the flag unchanged rather than clearing it.
            if (isSmallGoods == null) {
                return;
            }
            if ("true".Equals(isSmallGoods.ToLower())) {
                this.isSmallGoods = true;
            }
        }
    }
}

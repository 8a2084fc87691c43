/*
 * Builds application error codes and user-facing messages from a set of code parts and an optional
 * cause, and returns them either as an AppsRuntimeException or as a "[code]\nmessage" string.
 * Callers fill the parts through the setters and then call CreateAppsRuntimeException or
 * GetExceptionMessage. Both rebuild the code as "APP-level-classmethodpoint-cause" and resolve the
 * message. A ComponentException cause supplies the cause code, and through GetEncryptionMessage a
 * message whose wording depends on the method type; otherwise the static messageMap maps the cause
 * code to fixed text. When no level is set before the cause code arrives, SetCauseCode picks ERROR
 * for a listed set of certificate, file and input codes and CRITICAL for everything else.
 */
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.crypto;
using jp.or.telredor.ebidfw.relay.exception;
using System;
using System.Collections.Generic;
using System.Text;

namespace jp.or.telredor.ebidfw.relay.util
{
    public class AppsExceptionFactory
    {
        /// <summary>
        /// Level values; CreateErrorCode places the chosen one between "APP-" and the location
        /// codes.
        /// </summary>
        public static readonly string ErrorLevelCritical = "CRITICAL";
        public static readonly string ErrorLevelError = "ERROR";
        public static readonly string ErrorLevelWarning = "WARNING";
        public static readonly string ErrorLevelNormal = "NORMAL";
        /// <summary>
        /// Five-digit cause codes. They serve as messageMap keys and are compared as strings with
        /// causeCode; numeric codes match them because SetCauseCode(int) pads to five digits.
        /// </summary>
        public static readonly string ErrorCodeFailedCreateApplet = "10001";
        public static readonly string ErrorCodeFailedGetEncryption = "10002";
        public static readonly string ErrorCodeMethodNotFound = "10003";
        public static readonly string ErrorCodeParameterIsNull = "10004";
        public static readonly string ErrorCodeWrongParameterNumber = "10005";
        public static readonly string ErrorCodeFailedGetParameter = "10006";
        public static readonly string ErrorCodeSignedbytesIsNull = "10007";
        public static readonly string ErrorCodeXmlHeaderNotFound = "10008";
        public static readonly string ErrorCodeMaxDigitNumberNotChange = "10009";
        public static readonly string ErrorCodeCallbackIdNotFound = "10010";
        public static readonly string ErrorCodeNamespaceIdNotFound = "10011";
        public static readonly string ErrorCodeCommandClassIsNotSetUp = "10012";
        public static readonly string ErrorCodeFailedToEncodeDataForTransmitScript = "10013";
        public static readonly string ErrorCodeCanNotBeSetObjectToScriptProperties = "10014";
        public static readonly string ErrorCodeFailedNyusatsusyoTeisyutsu = "10015";
        public static readonly string ErrorCodeNotSpecifyAttachFile = "10016";
        public static readonly string ErrorCodeSpecifiedSameAttachFiles = "10017";
        public static readonly string ErrorCodeSpecifiedFileSizeIs0 = "10018";
        public static readonly string ErrorCodeSpecifiedFileWithoutExtention = "10019";
        public static readonly string ErrorCodeSpecifiedFileNotFound = "10020";
        public static readonly string ErrorCodeFailedToReadSpecifiedFile = "10021";
        public static readonly string ErrorCodeFileNameIsEmpty = "10022";
        public static readonly string ErrorCodeFailedToGetAttachFileOmitFlag = "10023";
        public static readonly string ErrorCodeTargetdataIsNotExist = "10024";
        public static readonly string ErrorCodePinIsNotInput = "10025";
        public static readonly string ErrorCodeFailedVerifyForLocal = "10026";
        public static readonly string ErrorCodeLocalFileNotFound = "10027";
        public static readonly string ErrorCodeFailedToGetLocalFile = "10028";
        public static readonly string ErrorCodeFailedToGetXmlDocument = "10029";
        public static readonly string ErrorCodeFailedToGetCertlist = "10030";
        public static readonly string ErrorCodeFailedVerifyForGetHtml = "10031";
        public static readonly string ErrorCodeLocalFileNotFoundForGetHtml = "10032";
        public static readonly string ErrorCodeFailedToGetLocalFileForGetHtml = "10033";
        public static readonly string ErrorCodeFailedToGetXmlDocumentForGetHtml = "10034";
        public static readonly string ErrorCodeFailedToGetHtml = "10035";
        public static readonly string ErrorCodeFailedToSetVerifyOption = "10036";
        public static readonly string ErrorCodeFailedToDivideKeyOrValue = "10037";
        public static readonly string ErrorCodeWrongCountOfKeyOrValue = "10038";
        public static readonly string ErrorCodeNotFoundSignTypeXmlOriginal = "10039";
        public static readonly string ErrorCodeFailedSpecifySignType = "10040";
        public static readonly string ErrorCodeFailedEncode = "10041";
        public static readonly string ErrorCodeFailedDecode = "10042";
        public static readonly string ErrorCodeWrongCompRandom = "10043";
        public static readonly string ErrorCodeFailedVerify = "10044";
        public static readonly string ErrorCodeSpecifiedTagNotFound = "10045";
        public static readonly string ErrorCodeFailedToSetServerTime = "10046";
        public static readonly string ErrorCodeCertIsNull = "10047";
        public static readonly string ErrorCodeFailedToGetJsobject = "10048";
        public static readonly string ErrorCodeWrongFileNameCharacter = "10049";
        public static readonly string ErrorCodeCancelPinDialog = "10050";
        public static readonly string ErrorCodeNotAvailableModule = "10051";
        public static readonly string ErrorCodeUnknown = "19999";

        /// <summary>
        /// Method types steer GetEncryptionMessage toward signing/encryption or
        /// verification/decryption wording; TypeOthers uses the component's own message for the
        /// code.
        /// </summary>
        public static readonly int TypeSign = 1;
        public static readonly int TypeVerify = 2;
        public static readonly int TypeOthers = 0;
        /// <summary>
        /// Filled once by the static constructor and shared by every instance; after that it is
        /// only read.
        /// </summary>
        protected static Dictionary<string, string> messageMap;
        /// <summary>
        /// Passed unchanged to AppsRuntimeException; it is true unless SetShowFlag changes it.
        /// </summary>
        protected bool showFlag = true;
        /// <summary>
        /// When this is a ComponentException, it decides the message in CreateExceptionMessage
        /// ahead of messageMap.
        /// </summary>
        protected Exception cause;
        /// <summary>
        /// Only consulted for ComponentException causes; the default TypeOthers keeps the
        /// component's own wording.
        /// </summary>
        protected int methodType = TypeOthers;
        /// <summary>
        /// Null or empty means no level has been chosen yet; SetCauseCode fills it only in that
        /// state.
        /// </summary>
        protected string errorLevel;
        protected string classCode;
        protected string methodCode;
        protected string pointCode;
        protected string causeCode;
        /// <summary>
        /// Rebuilt from the current parts each time CreateErrorCode runs, so setter calls made
        /// between two builds show up in the next code.
        /// </summary>
        protected string errorCode;
        /// <summary>
        /// Once non-empty, CreateExceptionMessage keeps it, so a message set by SetErrorMessage or
        /// resolved by an earlier build wins over later lookups.
        /// </summary>
        protected string errorMessage;

        /// <summary>
        /// The static readonly code fields are initialized before this body runs, so they are valid
        /// keys here; Dictionary.Add throws on a repeated key, so each code can be added only once.
        /// </summary>
        static AppsExceptionFactory()
        {
            messageMap = new Dictionary<string, string>();
            messageMap.Add(ErrorCodeFailedCreateApplet, "常駐アプレットが生成されていません。");
            messageMap.Add(ErrorCodeFailedGetEncryption, "暗号部品インスタンスの取得に失敗しました。");
            messageMap.Add(ErrorCodeMethodNotFound, "メソッドは存在しません。");
            messageMap.Add(ErrorCodeParameterIsNull, "パラメータがnullです。");
            messageMap.Add(ErrorCodeWrongParameterNumber, "パラメータの数が不正です。");
            messageMap.Add(ErrorCodeFailedGetParameter, "パラメータの取得に失敗しました。");
            messageMap.Add(ErrorCodeSignedbytesIsNull, "署名値がnullです。");
            messageMap.Add(ErrorCodeXmlHeaderNotFound, "XMLヘッダが見つかりません。");
            messageMap.Add(ErrorCodeMaxDigitNumberNotChange, "環境情報の最大桁数を数字に変換できません。");
            messageMap.Add(ErrorCodeCallbackIdNotFound, "コールバック識別子が見つかりません。");
            messageMap.Add(ErrorCodeNamespaceIdNotFound, "指定のNamespaceは指定されていません。");
            messageMap.Add(ErrorCodeCommandClassIsNotSetUp, "コマンドクラスは設定されていません。");
            messageMap.Add(ErrorCodeFailedToEncodeDataForTransmitScript, "プロトコルエラー：スクリプトに送信するデータの変換に失敗しました。");
            messageMap.Add(ErrorCodeCanNotBeSetObjectToScriptProperties, "Scriptプロパティに対してオブジェクトは設定できません。");
            messageMap.Add(ErrorCodeFailedNyusatsusyoTeisyutsu, "入札書が提出できませんでした。");
            messageMap.Add(ErrorCodeNotSpecifyAttachFile, "ファイルが指定されていません。");
            messageMap.Add(ErrorCodeSpecifiedSameAttachFiles, "一覧中に重複するファイル名があります。");
            messageMap.Add(ErrorCodeSpecifiedFileSizeIs0, "指定ファイルのサイズが０です。");
            messageMap.Add(ErrorCodeSpecifiedFileWithoutExtention, "拡張子の無いファイルは添付できません。");
            messageMap.Add(ErrorCodeSpecifiedFileNotFound, "指定された添付資料が見つかりません。");
            messageMap.Add(ErrorCodeFailedToReadSpecifiedFile, "指定された添付資料の読込に失敗しました。");
            messageMap.Add(ErrorCodeFileNameIsEmpty, "ファイルが指定されていません。");
            messageMap.Add(ErrorCodeFailedToGetAttachFileOmitFlag, "環境情報から添付ファイル省略フラグの取得に失敗しました。");
            messageMap.Add(ErrorCodeTargetdataIsNotExist, "入札結果登録データが存在しません。");
            messageMap.Add(ErrorCodePinIsNotInput, "PINが未入力です。");
            messageMap.Add(ErrorCodeFailedVerifyForLocal, "署名検証に失敗しました。");
            messageMap.Add(ErrorCodeLocalFileNotFound, "指定された保存データファイルが見つかりません。");
            messageMap.Add(ErrorCodeFailedToGetLocalFile, "保存データの取得に失敗しました。");
            messageMap.Add(ErrorCodeFailedToGetXmlDocument, "XML署名付き文書の取得に失敗しました。");
            messageMap.Add(ErrorCodeFailedToGetCertlist, "EE証明書取得で実行エラーが発生しました。");
            messageMap.Add(ErrorCodeFailedVerifyForGetHtml, "署名検証に失敗しました。");
            messageMap.Add(ErrorCodeLocalFileNotFoundForGetHtml, "指定された保存データファイルが見つかりません。");
            messageMap.Add(ErrorCodeFailedToGetLocalFileForGetHtml, "保存データの取得に失敗しました。");
            messageMap.Add(ErrorCodeFailedToGetXmlDocumentForGetHtml, "XML署名付き文書の取得に失敗しました。");
            messageMap.Add(ErrorCodeFailedToGetHtml, "HTMLの生成に失敗しました。");
            messageMap.Add(ErrorCodeFailedToSetVerifyOption, "署名検証オプションに0,1,2以外の値が設定されています。");
            messageMap.Add(ErrorCodeFailedToDivideKeyOrValue, "キーまたは値の分割に失敗しました。");
            messageMap.Add(ErrorCodeWrongCountOfKeyOrValue, "キーと値の数が不正です。");
            messageMap.Add(ErrorCodeNotFoundSignTypeXmlOriginal, "XML独自署名での識別子がありません。");
            messageMap.Add(ErrorCodeFailedSpecifySignType, "署名方式の指定に誤りがあります！");
            messageMap.Add(ErrorCodeFailedEncode, "エンコードに失敗しました。");
            messageMap.Add(ErrorCodeFailedDecode, "デコードに失敗しました。");
            messageMap.Add(ErrorCodeWrongCompRandom, "乱数値が不正です。");
            messageMap.Add(ErrorCodeFailedVerify, "署名検証に失敗しました。");
            messageMap.Add(ErrorCodeSpecifiedTagNotFound, "タグが存在しません。");
            messageMap.Add(ErrorCodeFailedToSetServerTime, "サーバ時間の設定に失敗しました。");
            messageMap.Add(ErrorCodeCertIsNull, "証明書が null です。");
            messageMap.Add(ErrorCodeFailedToGetJsobject, "画面操作時にエラーが発生しました。\r\n 再度同じ操作をしてください。");
            messageMap.Add(ErrorCodeWrongFileNameCharacter, "ファイル名に & < > \" ' ; は使用できません。");
            messageMap.Add(ErrorCodeCancelPinDialog, "PIN入力をキャンセルしました。");
            messageMap.Add(ErrorCodeNotAvailableModule, "このモジュールは使用できません。");
            messageMap.Add(ErrorCodeUnknown, "実行エラーが発生しました。");
        }

        public AppsExceptionFactory()
        {
        }

        /// <summary>
        /// For example, level "ERROR", class "01", method "02", point "03" and cause "10016" give
        /// "[APP-ERROR-010203-10016]", then a newline, then the text stored for 10016.
        /// </summary>
        public string GetExceptionMessage()
        {
            CreateErrorCode();
            CreateExceptionMessage();

            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            sb.Append(errorCode);
            sb.Append("]");
            sb.Append("\n");
            sb.Append(errorMessage);

            return sb.ToString();
        }

        /// <summary>
        /// Runs the same code and message steps as GetExceptionMessage, then carries the show flag
        /// and the original cause into the exception.
        /// </summary>
        public AppsRuntimeException CreateAppsRuntimeException()
        {
            CreateErrorCode();
            CreateExceptionMessage();

            return new AppsRuntimeException(errorCode, showFlag, errorMessage, cause);
        }

        /// <summary>
        /// Stores the cause. A ComponentException also sets the cause code from its numeric error
        /// code, padded to five digits, and that can pick the error level as a side effect.
        /// </summary>
        public void SetCause(Exception argCause)
        {
            cause = argCause;

            if (argCause is ComponentException) {
                SetCauseCode(string.Format("{0:D5}", ((ComponentException)argCause).GetErrorCode()));
            }
        }

        public void SetShowFlag(bool argShowFlag)
        {
            showFlag = argShowFlag;
        }

        public void SetErrorLevel(string argErrorLevel)
        {
            errorLevel = argErrorLevel;
        }

        public void SetClassCode(string argClassCode)
        {
            classCode = argClassCode;
        }

        public void SetMethodCode(string argMethodCode)
        {
            methodCode = argMethodCode;
        }

        public void SetPointCode(string argPointCode)
        {
            pointCode = argPointCode;
        }

        /// <summary>
        /// Pads with zeros to five digits, so 42 becomes "00042" and 10016 stays "10016", which
        /// keeps numeric codes comparable with the string constants.
        /// </summary>
        public void SetCauseCode(int argCauseCode)
        {
            SetCauseCode(string.Format("{0:D5}", argCauseCode));
        }

        /// <summary>
        /// A level that is already set is kept; an unset or empty level is chosen here from the
        /// cause code, so SetErrorLevel must be called first to override that choice.
        /// </summary>
        public void SetCauseCode(string argCauseCode)
        {
            causeCode = argCauseCode;

            // The crypto component's certificate-expired, not-yet-valid and revoked codes,
            // formatted the same way as the cause code so they compare as strings.
            string certificateExpired = string.Format("{0:D5}", EbEncryptionMessage.ErrorCertificateExpired);
            string certificateNotYetValid = string.Format("{0:D5}", EbEncryptionMessage.ErrorCertificateNotYetValid);
            string certificateInCrl = string.Format("{0:D5}", EbEncryptionMessage.ErrorCertificateInCrl);
            if (errorLevel == null || errorLevel.Equals("")) {
                // Every listed code marks the error as ERROR; any other code, including one absent
                // from messageMap, becomes CRITICAL. For example, "10025" gives ERROR and "10044"
                // gives CRITICAL.
                if (causeCode.Equals(certificateExpired) || causeCode.Equals(certificateNotYetValid) || causeCode.Equals(certificateInCrl) || causeCode.Equals(AppsExceptionFactory.ErrorCodeNotSpecifyAttachFile) || causeCode.Equals(AppsExceptionFactory.ErrorCodeSpecifiedSameAttachFiles) || causeCode.Equals(AppsExceptionFactory.ErrorCodeSpecifiedFileSizeIs0) || causeCode.Equals(AppsExceptionFactory.ErrorCodeSpecifiedFileWithoutExtention) || causeCode.Equals(AppsExceptionFactory.ErrorCodeSpecifiedFileNotFound) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFailedToReadSpecifiedFile) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFileNameIsEmpty) || causeCode.Equals(AppsExceptionFactory.ErrorCodePinIsNotInput) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFailedVerifyForLocal) || causeCode.Equals(AppsExceptionFactory.ErrorCodeLocalFileNotFound) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFailedToGetLocalFile) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFailedToGetXmlDocument) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFailedToGetCertlist) || causeCode.Equals(AppsExceptionFactory.ErrorCodeLocalFileNotFoundForGetHtml) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFailedToGetLocalFileForGetHtml) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFailedToGetXmlDocumentForGetHtml) || causeCode.Equals(AppsExceptionFactory.ErrorCodeFailedToGetJsobject) || causeCode.Equals(AppsExceptionFactory.ErrorCodeWrongFileNameCharacter)) {
                    errorLevel = AppsExceptionFactory.ErrorLevelError;
                }
                else {
                    errorLevel = AppsExceptionFactory.ErrorLevelCritical;
                }
            }
        }

        /// <summary>
        /// A non-empty message set here is used as it is and skips both the component lookup and
        /// the messageMap lookup.
        /// </summary>
        public void SetErrorMessage(string argErrorMessage)
        {
            errorMessage = argErrorMessage;
        }

        /// <summary>
        /// Only affects the wording when the cause is a ComponentException.
        /// </summary>
        public void SetMethodType(int argMethodType)
        {
            methodType = argMethodType;
        }

        /// <summary>
        /// A null part appends nothing, so a build with no level and no location codes gives
        /// "APP---" followed by the cause code.
        /// </summary>
        private void CreateErrorCode()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("APP");
            sb.Append("-");
            sb.Append(errorLevel);
            sb.Append("-");
            sb.Append(classCode);
            sb.Append(methodCode);
            sb.Append(pointCode);
            sb.Append("-");
            sb.Append(causeCode);

            errorCode = sb.ToString();
        }

        /// <summary>
        /// Lookup order is: a preset message first, then the component message for a
        /// ComponentException cause, then messageMap by causeCode. A ComponentException that yields
        /// no component message does not fall back to messageMap; it goes straight to the fixed
        /// unexpected-error text.
        /// </summary>
        private void CreateExceptionMessage()
        {
            if (errorMessage == null || errorMessage.Equals("")) {
                if (cause != null && cause is ComponentException) {
                    errorMessage = GetEncryptionMessage((ComponentException)cause, methodType);
                }
                else if (causeCode != null && messageMap.ContainsKey(causeCode)) {
                    errorMessage = messageMap[causeCode];
                }

                if (errorMessage == null || errorMessage.Equals("")) {
                    errorMessage = "予期しない例外が発生しました。";
                }
            }
        }

        private string GetEncryptionMessage(ComponentException argCause, int argMethodType)
        {
            string message = null;
            int code = argCause.GetErrorCode();

            // A signature error is reworded as a signing failure or a verification failure,
            // depending on the method type.
            if (code == EbEncryptionMessage.ErrorSignature) {
                if (argMethodType == AppsExceptionFactory.TypeSign) {
                    message = "署名に失敗しました。";
                }
                else if (argMethodType == AppsExceptionFactory.TypeVerify) {
                    message = "署名検証に失敗しました。";
                }
                else {
                    message = EbEncryptionMessage.GetMessage(code);
                }
            }
            else if (code == EbEncryptionMessage.ErrorIllegalBlockSize || code == EbEncryptionMessage.ErrorBadPadding) {
                if (argMethodType == AppsExceptionFactory.TypeSign) {
                    message = "暗号化に失敗しました。";
                }
                else if (argMethodType == AppsExceptionFactory.TypeVerify) {
                    message = "復号に失敗しました。";
                }
                else {
                    message = EbEncryptionMessage.GetMessage(code);
                }
            }
            else if (code != EbEncryptionMessage.ErrorUnknown) {
                message = EbEncryptionMessage.GetMessage(code);
            }

            return message;
        }
    }
}

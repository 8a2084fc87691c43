/*
 * Holds the outcome of verifying one signing certificate. The result flag, exception and
 * certificate are fixed at construction; a display message, the signature algorithm name and the
 * policy-check exceptions are set later. GetThrowableMessage prefers an explicitly set message and
 * otherwise builds one from the stored exception with CreateThrowableMessage.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using jp.or.telredor.ebidfw.common.exception;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 署名用証明書 1 枚の検証結果<br/>
    /// </summary>
    /// <remarks>
    /// EbDocumentVerifier が証明書ごとに作り、検証結果画面に表示する。<br/>
    /// </remarks>
    public class VerifyCertResult
    {
        private readonly bool result;

        private readonly Exception throwable;

        private readonly X509Certificate2 certificate;

        /// <summary>
        /// Null means not set. An empty string counts as set and suppresses the message built from
        /// the exception.
        /// </summary>
        private string throwableMessage;

        /// <summary>
        /// These three fields stay null until their setters are called, because the constructor
        /// does not set them.
        /// </summary>
        private string signatureAlgorithm;

        private Exception signatureAlgorithmThrowable;

        private Exception keyLengthThrowable;

        public VerifyCertResult(bool argResult, Exception argThrowable, X509Certificate2 argCertificate)
        {
            result = argResult;
            throwable = argThrowable;
            certificate = argCertificate;
        }

        /// <summary>
        /// 例外から表示用のメッセージを作る（例外のメッセージ、原因の例外のメッセージ）
        /// </summary>
        public static string CreateThrowableMessage(Exception argThrowable)
        {
            // A null exception gives an empty string, so a result without an exception shows no
            // reason.
            if (argThrowable == null)
            {
                return "";
            }
            string message = argThrowable.Message;
            ExceptionUtil util = argThrowable as ExceptionUtil;
            // The code is appended only for exceptions that are ExceptionUtil with a nonzero code.
            // Example: message "X" with code 20007 becomes "X（エラーコード：20007）".
            if (util != null && util.GetErrorCode() != 0)
            {
                message += "（エラーコード：" + util.GetErrorCode() + "）";
            }
            // The inner message is added on a new line only when it differs from the outer one, so
            // a wrapper that repeats its cause's text shows it once. Deeper inner exceptions are
            // not included.
            if (argThrowable.InnerException != null && argThrowable.InnerException.Message != argThrowable.Message)
            {
                message += Environment.NewLine + argThrowable.InnerException.Message;
            }
            return message;
        }

        /// <summary>検証結果</summary>
        public bool GetResult()
        {
            return result;
        }

        /// <summary>検証で起きた例外（無ければ null）</summary>
        public Exception GetThrowable()
        {
            return throwable;
        }

        /// <summary>検証した証明書</summary>
        public X509Certificate2 GetCertificate()
        {
            return certificate;
        }

        /// <summary>
        /// 表示する失敗の理由。設定されていなければ例外から作る
        /// </summary>
        public string GetThrowableMessage()
        {
            if (throwableMessage != null)
            {
                return throwableMessage;
            }
            return CreateThrowableMessage(throwable);
        }

        /// <summary>表示する失敗の理由（検証サーブレットの message など）を設定する</summary>
        public void SetThrowableMessage(string argThrowableMessage)
        {
            throwableMessage = argThrowableMessage;
        }

        /// <summary>署名アルゴリズム名</summary>
        public string GetSignatureAlgorithm()
        {
            return signatureAlgorithm;
        }

        public void SetSignatureAlgorithm(string argSignatureAlgorithm)
        {
            signatureAlgorithm = argSignatureAlgorithm;
        }

        /// <summary>署名アルゴリズムの方針の検査で起きた例外（無ければ null）</summary>
        public Exception GetSignatureAlgorithmThrowable()
        {
            return signatureAlgorithmThrowable;
        }

        public void SetSignatureAlgorithmThrowable(Exception argThrowable)
        {
            signatureAlgorithmThrowable = argThrowable;
        }

        /// <summary>鍵長の方針の検査で起きた例外（無ければ null）</summary>
        public Exception GetKeyLengthThrowable()
        {
            return keyLengthThrowable;
        }

        public void SetKeyLengthThrowable(Exception argThrowable)
        {
            keyLengthThrowable = argThrowable;
        }
    }
}

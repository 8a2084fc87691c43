/*
 * Maps the crypto error codes 20000 to 20008 to Japanese messages held in a static dictionary.
 * GetMessage looks a code up and falls back to the ErrorUnknown text for any code not in the
 * table.
 */
using System.Collections.Generic;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 暗号機能のエラーコードとメッセージ<br/>
    /// </summary>
    public class EbEncryptionMessage
    {
        public const int ErrorUnknown = 20000;
        public const int ErrorSignature = 20001;
        public const int ErrorIllegalBlockSize = 20002;
        public const int ErrorBadPadding = 20003;
        public const int ErrorCertificateExpired = 20004;
        public const int ErrorCertificateNotYetValid = 20005;
        public const int ErrorCertificateInCrl = 20006;
        public const int ErrorPin = 20007;
        public const int ErrorDevice = 20008;

        /// <summary>
        /// Each code constant appears once as a key here. A new code added without an entry makes
        /// GetMessage return the unknown-error text for it.
        /// </summary>
        private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { ErrorUnknown, "暗号処理で予期しないエラーが発生しました。" },
            { ErrorSignature, "署名処理に失敗しました。" },
            { ErrorIllegalBlockSize, "暗号データのブロックサイズが不正です。" },
            { ErrorBadPadding, "暗号データのパディングが不正です。" },
            { ErrorCertificateExpired, "証明書の有効期限が切れています。" },
            { ErrorCertificateNotYetValid, "証明書の有効期間が開始していません。" },
            { ErrorCertificateInCrl, "証明書は失効しています。" },
            { ErrorPin, "PIN番号が正しくありません。" },
            { ErrorDevice, "ICカードにアクセスできません。" },
        };

        /// <summary>
        /// エラーコードに対応するメッセージを取得する
        /// </summary>
        public static string GetMessage(int argCode)
        {
            string message;
            // Example: GetMessage(20007) returns the PIN message, while GetMessage(12345) is not
            // in the table and returns the entry for 20000.
            return messages.TryGetValue(argCode, out message) ? message : messages[ErrorUnknown];
        }
    }
}

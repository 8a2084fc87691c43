/*
 * Exception for when the encryption device wrapper cannot be used; it passes its message, its own
 * full type name and the ErrorDevice code to ComponentException.
 */
using jp.or.telredor.ebidfw.common.exception;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 暗号デバイス（認証局ラッパ）が使用できない場合の例外<br/>
    /// </summary>
    public class EbEncryptionDeviceException : ComponentException
    {
        public EbEncryptionDeviceException(string argMessage) : base(argMessage, typeof(EbEncryptionDeviceException).FullName, EbEncryptionMessage.ErrorDevice)
        {
        }
    }
}

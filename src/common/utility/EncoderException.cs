/*
 * Exception thrown by Encoder for null input or invalid Base64. The two-argument form keeps the
 * original FormatException as the cause. Neither form sets an error code or class name.
 */
using System;
using jp.or.telredor.ebidfw.common.exception;

namespace jp.or.telredor.ebidfw.common.utility
{
    /// <summary>
    /// 符号化・復号（Base64 など）に失敗した場合の例外<br/>
    /// </summary>
    public class EncoderException : ExceptionUtil
    {
        public EncoderException(string argMessage) : base(argMessage)
        {
        }

        public EncoderException(string argMessage, Exception argException) : base(argMessage, argException)
        {
        }
    }
}

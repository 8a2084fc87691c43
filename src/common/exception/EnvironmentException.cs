/*
 * Exception raised when environment information cannot be read. Callers pass one of the two
 * error-code constants as argErrorCode, and ExceptionUtil stores it for GetErrorCode. Any int is
 * accepted, and neither constructor checks it.
 */
using System;

namespace jp.or.telredor.ebidfw.common.exception
{
    /// <summary>
    /// 環境情報の取得に失敗した場合の例外<br/>
    /// </summary>
    public class EnvironmentException : ExceptionUtil
    {
        /// <summary>環境情報ファイルが見つからない</summary>
        public const int ErrorResourceNotFound = 1;

        /// <summary>必要なパラメータが未定義または不正</summary>
        public const int ErrorNeedParameterUndefinedOrInvalid = 2;

        public EnvironmentException(string argMessage, string argClassName, int argErrorCode) : base(argMessage, argClassName, argErrorCode)
        {
        }

        public EnvironmentException(string argMessage, string argClassName, int argErrorCode, Exception argException) : base(argMessage, argClassName, argErrorCode, argException)
        {
        }
    }
}

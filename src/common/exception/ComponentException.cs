/*
 * Exception for failures inside components such as the cryptographic functions. Its constructors
 * hand everything to ExceptionUtil, and GetDetailException gives callers the underlying cause, or
 * this exception when none was wrapped.
 */
using System;

namespace jp.or.telredor.ebidfw.common.exception
{
    /// <summary>
    /// 部品（暗号機能など）で発生した例外<br/>
    /// </summary>
    public class ComponentException : ExceptionUtil
    {
        public ComponentException(string argMessage) : base(argMessage)
        {
        }

        public ComponentException(string argMessage, string argClassName, int argErrorCode) : base(argMessage, argClassName, argErrorCode)
        {
        }

        public ComponentException(string argMessage, string argClassName, int argErrorCode, Exception argException) : base(argMessage, argClassName, argErrorCode, argException)
        {
        }

        /// <summary>
        /// 詳細な例外（原因の例外、無ければ自身）を取得する
        /// </summary>
        public Exception GetDetailException()
        {
            // Only the four-argument constructor sets a cause. The one- and three-argument forms
            // leave InnerException null, so they return the exception itself.
            return InnerException ?? this;
        }
    }
}

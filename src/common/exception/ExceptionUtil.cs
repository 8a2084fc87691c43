/*
 * Base exception for the framework that adds an error code and the name of the originating class
 * to a standard Exception. The constructors end in either the (message, cause) form, which leaves
 * the code at 0 and the class name null, or the four-argument form, which records both values. The
 * getters return these fields and Message unchanged.
 */
using System;

namespace jp.or.telredor.ebidfw.common.exception
{
    /// <summary>
    /// フレームワーク共通の例外基底クラス<br/>
    /// </summary>
    /// <remarks>
    /// エラーコードと発生元クラス名を保持する。<br/>
    /// </remarks>
    public class ExceptionUtil : Exception
    {
        /// <summary>エラーコード</summary>
        private readonly int errorCode;

        /// <summary>発生元クラス名</summary>
        private readonly string className;

        public ExceptionUtil(string argMessage) : this(argMessage, (Exception)null)
        {
        }

        /// <summary>
        /// After this form, GetErrorCode returns 0 and GetClassName returns null. A caller
        /// therefore cannot tell it apart from an explicit code of 0.
        /// </summary>
        public ExceptionUtil(string argMessage, Exception argException) : base(argMessage, argException)
        {
        }

        public ExceptionUtil(string argMessage, string argClassName, int argErrorCode) : this(argMessage, argClassName, argErrorCode, null)
        {
        }

        public ExceptionUtil(string argMessage, string argClassName, int argErrorCode, Exception argException) : base(argMessage, argException)
        {
            className = argClassName;
            errorCode = argErrorCode;
        }

        /// <summary>
        /// エラーコードを取得する
        /// </summary>
        public int GetErrorCode()
        {
            return errorCode;
        }

        /// <summary>
        /// 発生元クラス名を取得する
        /// </summary>
        public string GetClassName()
        {
            return className;
        }

        /// <summary>
        /// メッセージを取得する
        /// </summary>
        public virtual string GetMessage()
        {
            return Message;
        }

        /// <summary>
        /// スタックトレースを標準エラーに出力する
        /// </summary>
        public void PrintStackTrace()
        {
            // ToString includes the type name, the message, any inner exception and the stack
            // trace, so the wrapped cause is printed as well.
            Console.Error.WriteLine(ToString());
        }
    }
}

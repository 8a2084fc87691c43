/*
 * Defines an application runtime exception that carries an event ID and a display flag alongside
 * the message and inner exception passed to the base class. GetMessage joins the ID, the message
 * and the inner exception's type into one line. GetCauseCode extracts the last segment of a
 * four-part hyphenated ID.
 */
using System;
using System.Linq;
using System.Text;
using jp.or.telredor.ebidfw.common.exception;

namespace jp.or.telredor.ebidfw.relay.exception {
    /// <summary>
    /// <para>アプリケーションでの実行時例外を定義する</para>
    /// </summary>
    public class AppsRuntimeException : ExceptionUtil {
        /// <summary>イベント ID</summary>
        internal string errorID;

        /// <summary>イベントの表示フラグ</summary>
        internal bool showFlag;

        /// <summary>
        /// <para>コンストラクタ</para>
        /// </summary>
        /// <param name="argErrorID">イベント ID</param>
        /// <param name="argShowFlag">イベントの表示フラグ</param>
        /// <param name="argErrorMessage">イベントメッセージ</param>
        /// <param name="argException">例外</param>
        public AppsRuntimeException(
            string argErrorID,
            bool argShowFlag,
            string argErrorMessage,
            System.Exception argException) : base(argErrorMessage, argException) {
                // Both fields are set after the base constructor has stored the message and inner
                // exception, so the getters below return exactly the values supplied here.
                showFlag = argShowFlag;
                errorID = argErrorID;
        }

        /// <summary>
        /// showFlag を取得する
        /// </summary>
        /// <returns>showFlag</returns>
        public bool GetShowFlag() {
            return showFlag;
        }

        /// <summary>
        /// errorID を取得する
        /// </summary>
        /// <returns>errorID</returns>
        public string GetErrorID() {
            return errorID;
        }

        /// <summary>
        /// errorMessage を取得する
        /// </summary>
        /// <returns>errorMessage</returns>
        public string GetErrorMessage() {
            // Returns the inherited Message unchanged, without the event ID that GetMessage
            // prepends.
            return Message;
        }

        /// <summary>
        /// メッセージを取得する
        /// </summary>
        /// <returns>メッセージ</returns>
        public override string GetMessage() {
            // Builds "ID: message" and skips the message when it is null; when there is an inner
            // exception, a newline and a tab follow and only that exception's type name is added,
            // not its message.
            StringBuilder sb = new StringBuilder();
            sb.Append(errorID);
            sb.Append(": ");
            if (Message != null){
                sb.Append(Message);
            }
            if (InnerException != null) {
                sb.Append("; nested exception is: \n\t");
                sb.Append(InnerException.GetType().Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// エラーコードを取得する
        /// </summary>
        /// <returns>エラーコード</returns>
        public string GetCauseCode() {
            if (errorID == null) {
                return "";
            }
            else {
                // An ID such as "A-B-C-D" splits into four parts and yields "D"; "A-B-C" or
                // "A-B-C-D-E" gives another count and yields an empty string, as does a null ID.
                string[] parts = errorID.Split('-');
                if (parts.Length == 4) {
                    return parts[3];
                }
                else {
                    return "";
                }
            }
        }
    }
}

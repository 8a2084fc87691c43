using jp.or.telredor.ebidfw.relay.command.model;
using System.Runtime.Serialization;

namespace jp.or.telredor.ebidfw.relay.command.model
{
    /// <summary>
    /// 文字配列型を返却するクラスです
    /// </summary>
    [DataContract]
    public class StringArrayValue : WebSocketMessageBase
    {

        /// <summary>
        /// 値
        /// </summary>
        [DataMember]
        private string[] ret;
        /// <summary>
        /// コールバック名
        /// </summary>
        [DataMember]
        private string callback;
        /// <summary>
        /// 引数
        /// </summary>
        [DataMember]
        private string[] args;

        /// <summary>
        /// retを返却する
        /// </summary>
        /// <returns>処理結果</returns>
        public string[] GetRet()
        {
            // The private fields are marked DataMember, so DataContractJsonSerializer writes them
            // under the keys "ret", "callback" and "args". Renaming a field changes the message
            // format.
            return ret;
        }

        /// <summary>
        /// retに値を設定する
        /// </summary>
        /// <param name="ret">処理結果</param>
        public void SetRet(string[] ret)
        {
            this.ret = ret;
        }

        /// <summary>
        /// コールバック名を返却する
        /// </summary>
        /// <returns>コールバック名</returns>
        public string GetCallback()
        {
            return callback;
        }

        /// <summary>
        /// コールバック名を設定する
        /// </summary>
        /// <param name="callback">コールバック名</param>
        public void SetCallback(string callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// 引数を返却する
        /// </summary>
        /// <returns>引数</returns>
        public string[] GetArgs()
        {
            return args;
        }

        /// <summary>
        /// 引数を設定する
        /// </summary>
        /// <param name="args">引数</param>
        public void SetArgs(string[] args)
        {
            // The array is stored by reference.
            this.args = args;
        }
    }
}

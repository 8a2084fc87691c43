using jp.or.telredor.ebidfw.relay.command.model;
using System.Runtime.Serialization;

namespace jp.or.telredor.ebidfw.relay.command.model
{
    /// <summary>
    /// EdLinkにコマンドを渡すクラスです
    /// EdLinkでコネクト要求を行う際に使用します
    /// </summary>
    [DataContract]
    public class Connect : WebSocketMessageBase
    {
        /// <summary>
        /// ステータス情報
        /// </summary>
        [DataMember]
        private string status;
        /// <summary>
        /// edlinkのバージョン
        /// </summary>
        [DataMember]
        private string version;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="status">ステータス</param>
        /// <param name="version">バージョン</param>
        public Connect(string status, string version)
        {
            // When this type is read from JSON, DataContractJsonSerializer fills the fields
            // without calling this constructor. The JSON keys are "status" and "version".
            this.status = status;
            this.version = version;
        }

        /// <summary>
        /// ステータスの取得
        /// </summary>
        /// <returns>ステータス</returns>
        public string GetStatus()
        {
            return status;
        }

        /// <summary>
        /// ステータスの設定
        /// </summary>
        /// <param name="status">ステータス</param>
        public void SetStatus(string status)
        {
            this.status = status;
        }

        /// <summary>
        /// バージョンの取得
        /// </summary>
        /// <returns>バージョン</returns>
        public string GetVersion()
        {
            return version;
        }

        /// <summary>
        /// バージョンの設定
        /// </summary>
        /// <param name="version">バージョン</param>
        public void SetVersion(string version)
        {
            this.version = version;
        }
    }
}

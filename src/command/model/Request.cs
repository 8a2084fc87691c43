using System;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace jp.or.telredor.ebidfw.relay.command.model
{
    /// <summary>
    /// Requestクラス
    /// </summary>
    [DataContract]
    public class Request : WebSocketMessageBase
    {
        /// <summary>
        /// 引数
        /// </summary>
        [DataMember]
        public String[] args;
        /// <summary>
        /// クラス名
        /// </summary>
        [DataMember]
        public String classname;
        /// <summary>
        /// メソッド
        /// </summary>
        [DataMember]
        public String method;

        /// <summary>
        /// コールバック名
        /// </summary>
        [DataMember]
        public String callback;

        /// <summary>
        /// クッキー情報<Cookie名>:<Cookie値>;で複数 Cookie値に"="が入るといけないので、JSのencodeURIComponent関数で変換して、この項目にセットすることを想定
        /// </summary>
        [DataMember]
        public String cookie;

        /// <summary>
        /// クッキーの取得
        /// </summary>
        /// <returns>クッキー</returns>
        public String GetCookie() {
            // These public fields are DataMembers, so their names are the JSON keys of a request.
            return cookie;
        }

        /// <summary>
        /// クッキーのセット
        /// </summary>
        /// <param name="cookie">cookie</param>
        public void SetCookie(string cookie) {
            this.cookie = cookie;
        }

        /// <summary>
        /// CookieContainerの取得
        /// </summary>
        /// <param name="domain">CookieのDomain</param>
        /// <returns>CookieContainer</returns>
        public CookieContainer GetCookieContainer(string domain) {
            CookieContainer cookieContainer = new CookieContainer();

            // An empty container is returned when there is no domain or no cookie string.
            if(domain == null || domain.Length == 0 || this.cookie == null) {
                return cookieContainer;
            }

            // Segments are split on ';' and then on '='. For example, "sid=abc; lang=ja" gives two
            // cookies.
            string[] cookieList = this.cookie.Split(';');
            foreach(string cookieVal in cookieList) {
                string[] cookieNameVal = cookieVal.Split('=');
                // A segment without exactly one '=' is skipped, such as "a=b=c" or the empty
                // segment after a trailing ';'. This is why values are expected to be
                // encodeURIComponent-encoded.
                if(cookieNameVal.Length == 2) {
                    // Names and values are trimmed, and every cookie gets the given domain.
                    Cookie cookie = new Cookie(cookieNameVal[0].Trim(), cookieNameVal[1].Trim()) { Domain = domain };
                    cookieContainer.Add(cookie);
                }
            }

            return cookieContainer;
        }

        /// <summary>
        /// 引数を返却する
        /// </summary>
        /// <returns>args</returns>
        public String[] GetArgs()
        {
            return args;
        }

        /// <summary>
        /// 引数を設定する
        /// </summary>
        /// <param name="args">設定したい引数</param>
        public void SetArgs(String[] args)
        {
            this.args = args;
        }

        /// <summary>
        /// クラス名を返却
        /// </summary>
        /// <returns>クラス名</returns>
        public String GetClassname()
        {
            return classname;
        }

        /// <summary>
        /// クラス名を設定する
        /// </summary>
        /// <param name="classname">クラス名</param>
        public void SetClassname(String classname)
        {
            this.classname = classname;
        }

        /// <summary>
        /// コールバック名を返却
        /// </summary>
        /// <returns>コールバック</returns>
        public String GetCallback()
        {
            return callback;
        }

        /// <summary>
        /// コールバック名を設定する
        /// </summary>
        /// <param name="callback">受け渡すコールバック名</param>
        public void SetCallback(String callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// メソッド名を返却
        /// </summary>
        /// <returns>メソッド</returns>
        public String GetMethod()
        {
            return method;
        }

        /// <summary>
        /// メソッド名を受け渡す
        /// </summary>
        /// <param name="method"></param>
        public void SetMethod(String method)
        {
            this.method = method;
        }
    }
}

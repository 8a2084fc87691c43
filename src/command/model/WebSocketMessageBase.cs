/*
 * Gives the message classes JSON conversion with DataContractJsonSerializer. The static decoder
 * reads UTF-8 text into any data-contract type. The encoders serialize by runtime type, so a
 * derived class's members are written, and the log variant masks digit-only argument strings.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace jp.or.telredor.ebidfw.relay.command.model
{
    /// <summary>
    /// WebSocketMessage基底クラス
    /// </summary>
    [DataContract]
    public abstract class WebSocketMessageBase
    {
        /// <summary>
        /// JsonのStringをオブジェクトに変換する
        /// </summary>
        /// <param name="json">変換したいJson文字列</param>
        /// <returns>事前Type</returns>
        public static T JsonDecode<T>(String json)
        {
            var ds = new DataContractJsonSerializer(typeof(T));
            var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return (T)ds.ReadObject(ms);
        }

        /// <summary>
        /// Jsonのを作成する
        /// </summary>
        /// <returns>Json文字列</returns>
        public String JsonEncode()
        {
            DataContractJsonSerializer ds = new DataContractJsonSerializer(this.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                ds.WriteObject(ms, this);
                // The stream is rewound because WriteObject leaves the position at the end.
                ms.Position = 0;
                return new StreamReader(ms).ReadToEnd();
            }
        }

        /// <summary>
        /// 引数中の数字列を****にしてログ出力用のJsonを作成する。
        /// </summary>
        /// <returns>Json文字列</returns>
        public String JsonEncodeLogSafe()
        {
            // A quoted run of digits after "args":[ and before a later ] is replaced, e.g.
            // ["1234","x.pdf"] becomes ["****","x.pdf"].
            return Regex.Replace(this.JsonEncode(), @"(?<=\""args\"":\[.*\"")[0-9]*(?=\"".*\])", "****");
        }
    }
}

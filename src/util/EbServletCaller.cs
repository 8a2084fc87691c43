/*
 * Posts an XML document to a servlet as the form field xmlData and parses the XML reply. Requests
 * come from an IHttpWebRequestFactory, which is WebRequest.Create by default; the second
 * constructor lets another factory be supplied. SendXml turns the document into a URL-encoded
 * Base64 form value, posts it with the given cookies, rejects any status other than 200, and
 * parses the body, trying other encodings if the first parse fails.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using jp.or.telredor.ebidfw.common.utility.xml;
using System.Web;

namespace jp.or.telredor.ebidfw.relay.util
{
    /// <summary>
    /// Creates requests with WebRequest.Create; the cast assumes an http or https address.
    /// </summary>
    public class DefaultHttpWebRequestFactory: IHttpWebRequestFactory
    {
        public HttpWebRequest Create(Uri uri)
        {
            return (HttpWebRequest) WebRequest.Create(uri);
        }
    }
    public class EbServletCaller
    {
        internal Uri url;
        /// <summary>
        /// Replaced when the factory constructor is used.
        /// </summary>
        private readonly IHttpWebRequestFactory httpWebRequestFactory = new DefaultHttpWebRequestFactory();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EbServletCaller(String argUrl)
        {
            // An invalid address throws UriFormatException here, before any request is made.
            url = new Uri(argUrl);
        }

        /// <summary>
        /// 汎用ファクトリMethodの制御のためのコンストラクタ
        /// </summary>
        /// <param name="argUrl">呼び出し先サーブレットのURL</param>
        /// <param name="httpWebRequestFactory">WebRequestを取得するためのファクトリ</param>
        public EbServletCaller(string argUrl, IHttpWebRequestFactory httpWebRequestFactory)
        {
            url = new Uri(argUrl);
            this.httpWebRequestFactory = httpWebRequestFactory;
        }

        /// <summary>
        /// XmlDocumentを引数に与えて、同じくXmlDocumentを返す。
        /// </summary>
        public XmlDocument SendXml(XmlDocument argDocument, CookieContainer cookieContainer)
        {
            // Xmlを文字コードに変換する
            var encoding =Encoding.UTF8;
            // The document's text is encoded as UTF-8, then Base64, then URL-encoded, because
            // Base64 may contain "+", "/" and "=", which have special meaning in form data.
            byte[] bytes = encoding.GetBytes(argDocument.OuterXml);
            String buff = "xmlData="
                    + HttpUtility.UrlEncode(Convert.ToBase64String(bytes));
            // ContentLength is taken from these final form bytes, not from the XML bytes.
            bytes = encoding.GetBytes(buff);
            // サーブレット接続
            HttpWebRequest httpWebrequest = this.httpWebRequestFactory.Create(url);
            // HttpRequestの設定
            httpWebrequest.Method = "POST";
            httpWebrequest.ContentType = "application/x-www-form-urlencoded";
            httpWebrequest.ContentLength = bytes.Length;
            // The caller's cookies go with the request, and cookies set by the response are stored
            // back into the same container.
            httpWebrequest.CookieContainer = cookieContainer;
            // HttpRequestにXmlを書き込む
            Stream outStream = httpWebrequest.GetRequestStream();
            outStream.Write(bytes, 0, bytes.Length);
            // The body is written and the stream closed before GetResponse, which sends the
            // request.
            outStream.Close();
            // HttpResponseの取得
            Stream inStream = null;
            HttpWebResponse httpWebResponse;
            try
            {
                httpWebResponse = (HttpWebResponse)httpWebrequest.GetResponse();
            }
            catch (WebException webException)
            {
                // On a WebException the error response is kept so its status code goes into the
                // message below; with no response at all, such as a connection failure, the
                // exception itself is thrown on.
                httpWebResponse = (HttpWebResponse)webException.Response;
                if (httpWebResponse == null)
                {
                    throw;
                }
            }

            // Any status other than 200 becomes an exception carrying the code; for example, 500
            // gives "HTTPエラー 500 が発生しました。".
            int statusCode = (int)httpWebResponse.StatusCode;
            XmlDocument result = null;
            try
            {
                if (statusCode != (int)HttpStatusCode.OK)
                {
                    throw new Exception(
                            "HTTPエラー " + statusCode + " が発生しました。");
                }
                inStream = httpWebResponse.GetResponseStream();
                MemoryStream memoryStream = new MemoryStream();
                byte[] buffer = new byte[2048];
                int readSize = 0;
                do
                {
                    // Reads at most 128 bytes per call and loops until Read returns 0, collecting
                    // the whole body in memory.
                    readSize = inStream.Read(buffer, 0, 128);
                    if (readSize > 0)
                    {
                        memoryStream.Write(buffer, 0, readSize);
                    }
                } while (readSize > 0);
                byte[] resultBytes = memoryStream.ToArray();
                try
                {
                    // The raw bytes are parsed first; if that fails, the body is decoded as code
                    // page 932 and then as EUC-JP, and a failure of the last attempt propagates.
                    result = XmlUtils.CreateDocument(resultBytes);
                }
                catch (Exception)
                {
                    try
                    {
                        result = XmlUtils.CreateDocument(Encoding.GetEncoding(932).GetString(resultBytes));
                    }
                    catch (Exception)
                    {
                        result = XmlUtils.CreateDocument(Encoding.GetEncoding("euc-jp").GetString(resultBytes));
                    }
                }
            }
            finally
            {
                if (inStream != null)
                {
                    inStream.Close();
                }
                // The response is closed on every path, an HTTP error too, so its connection is let go.
                httpWebResponse.Close();
            }
            return result;
        }
    }
}

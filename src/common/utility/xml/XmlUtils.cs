/*
 * Builds XmlDocuments from bytes, strings or streams with whitespace preserved and external
 * resolution turned off, finds elements by local name under a node, reads their text, and
 * serializes nodes back to bytes. All CreateDocument overloads go through NewDocument. The lookup
 * methods chain SeekElementByTagName into GetTextData, which turns a missing element into an empty
 * string. StripXmlHeader works on raw bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace jp.or.telredor.ebidfw.common.utility.xml
{
    /// <summary>
    /// XML 文書の生成・検索・直列化を行うクラス<br/>
    /// </summary>
    /// <remarks>
    /// 文書は空白を保持して読み込む（署名の検証に影響しないように）。外部実体は解決しない。<br/>
    /// タグ名はローカル名で照合し、名前空間（接頭辞）は問わない。<br/>
    /// </remarks>
    public class XmlUtils
    {
        /// <summary>
        /// バイト配列から文書を生成する（文字コードは XML 宣言または BOM に従う）
        /// </summary>
        public static XmlDocument CreateDocument(byte[] argData)
        {
            using (MemoryStream stream = new MemoryStream(argData))
            {
                // The stream is disposed after loading, and the returned document does not depend
                // on it.
                return CreateDocument(stream);
            }
        }

        /// <summary>
        /// 文字列から文書を生成する
        /// </summary>
        public static XmlDocument CreateDocument(string argText)
        {
            XmlDocument document = NewDocument();
            document.LoadXml(argText);
            return document;
        }

        /// <summary>
        /// ストリームから文書を生成する
        /// </summary>
        public static XmlDocument CreateDocument(Stream argStream)
        {
            XmlDocument document = NewDocument();
            document.Load(argStream);
            return document;
        }

        /// <summary>
        /// 配下で最初に現れる、指定したタグ名の要素を取得する
        /// </summary>
        /// <param name="argNode">検索元の文書または要素（要素自身は対象外）</param>
        /// <param name="argTagName">タグ名（ローカル名）</param>
        /// <returns>要素。見つからない場合は null</returns>
        public static XmlElement SeekElementByTagName(XmlNode argNode, string argTagName)
        {
            XmlNodeList list;
            // A node that is neither a document nor an element makes the cast throw. A null node
            // gives a NullReferenceException at the lookup.
            if (argNode is XmlDocument)
            {
                // The "*" namespace matches any namespace, so "Signature" finds both ds:Signature
                // and an unprefixed Signature. Matches come in document order.
                list = ((XmlDocument)argNode).GetElementsByTagName(argTagName, "*");
            }
            else
            {
                list = ((XmlElement)argNode).GetElementsByTagName(argTagName, "*");
            }
            return list.Count > 0 ? (XmlElement)list[0] : null;
        }

        /// <summary>
        /// 要素のテキストを取得する
        /// </summary>
        /// <returns>要素配下のテキスト。要素が null の場合は空文字列</returns>
        public static string GetTextData(XmlElement argElement)
        {
            // InnerText concatenates all descendant text, including whitespace text kept by
            // PreserveWhitespace.
            return argElement == null ? "" : argElement.InnerText;
        }

        /// <summary>
        /// 配下で最初に現れる、指定したタグ名の要素のテキストを取得する
        /// </summary>
        /// <returns>テキスト。要素が見つからない場合は空文字列</returns>
        public static string GetTextByTagName(XmlNode argNode, string argTagName)
        {
            return GetTextData(SeekElementByTagName(argNode, argTagName));
        }

        /// <summary>
        /// 文書中で最初に現れる、指定したタグ名の要素のテキストを取得する
        /// </summary>
        /// <returns>テキスト。要素が見つからない場合は空文字列</returns>
        public static string SearchVal(XmlNode argNode, string argTagName)
        {
            return GetTextByTagName(argNode, argTagName);
        }

        /// <summary>
        /// 最初の親タグの配下で最初に現れる、子タグの要素のテキストを取得する
        /// </summary>
        /// <param name="argNode">検索元の文書または要素</param>
        /// <param name="argParentTagName">親のタグ名</param>
        /// <param name="argTagName">子のタグ名</param>
        /// <returns>テキスト。親または子が見つからない場合は空文字列</returns>
        public static string SearchVal(XmlNode argNode, string argParentTagName, string argTagName)
        {
            // Only the first matching parent is searched, so a child under a later parent of the
            // same name is not found.
            XmlElement parent = SeekElementByTagName(argNode, argParentTagName);
            return parent == null ? "" : GetTextByTagName(parent, argTagName);
        }

        /// <summary>
        /// 文書または要素をバイト配列に直列化する
        /// </summary>
        /// <param name="argNode">文書または要素</param>
        /// <param name="argEncoding">文字コード名（例 "UTF-8"）。BOM は付けない</param>
        /// <param name="argWithHeader">true の場合は先頭に XML 宣言を付ける</param>
        /// <returns>直列化したバイト配列</returns>
        public static byte[] SerializeXml(XmlNode argNode, string argEncoding, bool argWithHeader)
        {
            StringBuilder text = new StringBuilder();
            if (argWithHeader)
            {
                // The declaration repeats argEncoding as given, and the same name selects the
                // encoder at the end, so the two agree.
                text.Append("<?xml version=\"1.0\" encoding=\"").Append(argEncoding).Append("\"?>");
            }
            if (argNode is XmlDocument)
            {
                // 文書の XML 宣言と、要素の外の空白は出力しない
                foreach (XmlNode child in argNode.ChildNodes)
                {
                    // Comments and processing instructions outside the root are still written.
                    // Only the declaration and whitespace nodes are dropped, and nothing is
                    // inserted between the kept nodes.
                    if (!(child is XmlDeclaration) && !(child is XmlWhitespace) && !(child is XmlSignificantWhitespace))
                    {
                        text.Append(child.OuterXml);
                    }
                }
            }
            else
            {
                text.Append(argNode.OuterXml);
            }
            // GetBytes emits no preamble, so no BOM is written whatever the encoding.
            return Encoding.GetEncoding(argEncoding).GetBytes(text.ToString());
        }

        /// <summary>
        /// 先頭の XML 宣言（とその後の空白、UTF-8 の BOM）を取り除く
        /// </summary>
        /// <returns>宣言を除いたバイト配列。宣言が無い場合は元の配列</returns>
        public static byte[] StripXmlHeader(byte[] argData)
        {
            int start = 0;
            // A UTF-8 BOM is skipped before the declaration is looked for. It is also dropped from
            // the result when a declaration follows it.
            if (argData.Length >= 3 && argData[0] == 0xEF && argData[1] == 0xBB && argData[2] == 0xBF)
            {
                start = 3;
            }
            // Math.Min keeps the read inside the array, so inputs shorter than five bytes give a
            // shorter head that never matches.
            string head = Encoding.ASCII.GetString(argData, start, Math.Min(5, argData.Length - start));
            if (head != "<?xml")
            {
                return argData;
            }
            int end = start;
            // Scans for the first "?>" pair. Example: for "<?xml version="1.0"?>\r\n<a/>" the scan
            // stops at 18 and end becomes 20; skipping CRLF leaves 22, so the result is the 4
            // bytes "<a/>".
            while (end + 1 < argData.Length && !(argData[end] == '?' && argData[end + 1] == '>'))
            {
                end++;
            }
            if (end + 1 >= argData.Length)
            {
                // 宣言が閉じていない
                return argData;
            }
            end += 2;
            // Only space, tab, CR and LF are skipped, so the result starts at the next
            // non-whitespace byte.
            while (end < argData.Length && (argData[end] == ' ' || argData[end] == '\t' || argData[end] == '\r' || argData[end] == '\n'))
            {
                end++;
            }
            byte[] result = new byte[argData.Length - end];
            Array.Copy(argData, end, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// 空白を保持し、外部実体を解決しない文書を生成する
        /// </summary>
        private static XmlDocument NewDocument()
        {
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            // A null XmlResolver keeps the parser from fetching external DTDs and entities.
            document.XmlResolver = null;
            return document;
        }
    }
}

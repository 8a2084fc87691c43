using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace jp.or.telredor.ebidfw.common.utility.xml
{
    /// <summary>
    /// XSLT スタイルシートで XML 文書を変換するクラス<br/>
    /// </summary>
    public class XsltTransformer
    {
        /// <summary>
        /// スタイルシートで文書を変換し、結果を出力先に書き込む
        /// </summary>
        /// <param name="argXslt">スタイルシート</param>
        /// <param name="argSource">変換する文書</param>
        /// <param name="argOut">出力先（文字コードはスタイルシートの xsl:output に従う。UTF-8 は BOM なし）</param>
        /// <remarks>
        /// document() 関数とスクリプトは使えず、外部のファイルは読まない。<br/>
        /// </remarks>
        public static void Transform(XmlReader argXslt, XmlReader argSource, Stream argOut)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(argXslt, XsltSettings.Default, null);
            XmlWriterSettings settings = transform.OutputSettings.Clone();
            if (settings.Encoding is UTF8Encoding)
            {
                // UTF-8 の場合は BOM を付けない
                settings.Encoding = new UTF8Encoding(false);
            }
            using (XmlWriter writer = XmlWriter.Create(argOut, settings))
            {
                transform.Transform(argSource, null, writer);
            }
        }
    }
}

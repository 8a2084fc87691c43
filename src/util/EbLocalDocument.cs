/*
 * Loads a saved XML file that holds a signed document, its source data and a Base64-encoded XSLT
 * stylesheet. GetSignedDocument returns the signed part as UTF-8 bytes, and Transform renders the
 * source data with the stylesheet and returns the output as a string. Both methods look up
 * elements by tag name in the document parsed once by the constructor.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility;
using jp.or.telredor.ebidfw.common.utility.crypto;
using jp.or.telredor.ebidfw.common.utility.xml;
using Encoder = jp.or.telredor.ebidfw.common.utility.Encoder;

namespace jp.or.telredor.ebidfw.relay.util
{
    public class EbLocalDocument
    {
        /// <summary>
        /// Element names looked up in the loaded file: the source data, the signed document and the
        /// stylesheet.
        /// </summary>
        internal static readonly string TagNameDocumentSourceData = "SignedXml";
        internal static readonly string TagNameXmlDocument = "SignedDocument";
        internal static readonly string TagNameXsltData = "Base64Xslt";
        internal static readonly string DefaultEnc = "UTF-8";

        internal XmlDocument localDocument;

        /// <summary>
        /// コンストラクタ. 
        /// </summary>
        public EbLocalDocument(String argFilePath)
        {
            // The whole file is parsed up front and the stream is closed, so later calls do not
            // touch the file.
            using (FileStream fs = File.OpenRead(argFilePath))
            {
                localDocument = XmlUtils.CreateDocument(fs);
            }
        }

        /// <summary>
        /// 署名付きXML文書をbyte[]で返す.
        /// </summary>
        public byte[] GetSignedDocument()
        {
            // Serializes the SignedDocument element in UTF-8.
            XmlElement signatureElement = XmlUtils.SeekElementByTagName(
                  localDocument, TagNameXmlDocument);
            byte[] bytes = XmlUtils.SerializeXml(signatureElement, DefaultEnc, false);
            return bytes;
        }

        /// <summary>
        /// 値を変換し、文字列で結果を返す.
        /// </summary>
        public string Transform()
        {
            XmlElement sourceElement = XmlUtils.SeekElementByTagName(localDocument,
                    TagNameDocumentSourceData);
            XmlElement childElement = null;
            XmlNodeList nodeList = sourceElement.ChildNodes;
            // Takes the first element child of SignedXml and skips text and whitespace nodes; if
            // there is none, childElement stays null.
            for (int i = 0; i < nodeList.Count; i++)
            {
                XmlNode node = nodeList.Item(i);
                if (node.NodeType == XmlNodeType.Element)
                {
                    childElement = (XmlElement)node;
                    break;
                }
            }

            XmlDocument sourceDocument;
            // The element is copied into its own document so that it is the root the stylesheet is
            // applied to.
            sourceDocument = XmlUtils.CreateDocument(XmlUtils.SerializeXml(childElement, DefaultEnc, false));

            // The stylesheet is read from the Base64-decoded text of the Base64Xslt element.
            XmlReader xslt = XmlReader.Create(new MemoryStream(
                Encoder.Base64Decode(XmlUtils.GetTextData(
                    XmlUtils.SeekElementByTagName(localDocument, TagNameXsltData)))));
            XmlReader source = new XmlNodeReader(sourceDocument);
            MemoryStream output = new MemoryStream();
            XsltTransformer.Transform(xslt, source, output);
            // The output bytes are decoded as UTF-8, matching DefaultEnc.
            return Encoding.GetEncoding(DefaultEnc).GetString(output.ToArray());

        }
    }
}

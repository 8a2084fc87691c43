/*
 * Re-encodes a .NET public key as X.509 SubjectPublicKeyInfo DER and appends it in Base64 as a
 * publicKey element at the end of an XML document's root. The result is returned as serialized
 * UTF-8 bytes. BouncyCastle ASN.1 types rebuild the key structure before it goes into the DOM.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 公開鍵を文書に付けるクラス<br/>
    /// </summary>
    public class EbPublicKeyUtils
    {
        /// <summary>公開鍵を入れる要素の名前</summary>
        public static readonly string PublicKeyTagName = "publicKey";

        /// <summary>
        /// 乱数署名の文書（&lt;document&gt;&lt;randomKey/&gt;...&lt;/document&gt;）のルート要素の最後に
        /// &lt;publicKey&gt;公開鍵（X.509 SubjectPublicKeyInfo の DER）の Base64&lt;/publicKey&gt; を加え、
        /// UTF-8 の XML（XML 宣言つき）で返す
        /// </summary>
        public byte[] AddEncodedPublicKeyToRandomSignDocument(byte[] argDocument, PublicKey argPublicKey)
        {
            // The algorithm identifier is built from the key's OID and its DER-encoded parameters.
            // A key that carries parameters, such as the NULL used for RSA, keeps them in the
            // output.
            AlgorithmIdentifier algorithm = new AlgorithmIdentifier(
                new DerObjectIdentifier(argPublicKey.Oid.Value),
                Asn1Object.FromByteArray(argPublicKey.EncodedParameters.RawData));
            byte[] encoded = new SubjectPublicKeyInfo(algorithm, argPublicKey.EncodedKeyValue.RawData).GetDerEncoded();

            XmlDocument document = new XmlDocument();
            // Whitespace is preserved, so the existing content is written back as it was read,
            // apart from the added element.
            document.PreserveWhitespace = true;
            using (MemoryStream input = new MemoryStream(argDocument))
            {
                document.Load(input);
            }
            XmlElement element = document.CreateElement(PublicKeyTagName);
            element.InnerText = Convert.ToBase64String(encoded);
            document.DocumentElement.AppendChild(element);

            XmlWriterSettings settings = new XmlWriterSettings();
            // UTF8Encoding(false) keeps the output free of a byte order mark. Document.Save still
            // writes an XML declaration.
            settings.Encoding = new UTF8Encoding(false);
            using (MemoryStream output = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(output, settings))
                {
                    document.Save(writer);
                }
                return output.ToArray();
            }
        }
    }
}

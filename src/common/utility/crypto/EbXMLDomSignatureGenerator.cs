/*
 * Produces enveloped XML signatures over a whole document with RSA-SHA256, C14N canonicalization
 * and the RSA public key in KeyInfo. Subclasses supply the key through GetSigningKey.
 * GenerateSignature checks the algorithm and key size against policy via EbAlgorithmUtils, signs,
 * appends the Signature element to the root, and returns the serialized bytes wrapped in
 * XmlSignature.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// XML署名（enveloped、RSA-SHA256、KeyInfo に RSA 公開鍵）を作るクラスの基底<br/>
    /// </summary>
    /// <remarks>
    /// 署名に使う鍵はサブクラスが GetSigningKey で渡す。アルゴリズムと鍵長は署名の前に<br/>
    /// EbAlgorithmUtils.ValidateSign で方針に照らす。<br/>
    /// </remarks>
    public abstract class EbXMLDomSignatureGenerator
    {
        /// <summary>署名アルゴリズム</summary>
        private static readonly EbAlgorithmDefine SignatureAlgorithm = EbAlgorithmDefine.Sha256WithRsa;

        /// <summary>
        /// 署名済みの XML 文書
        /// </summary>
        public class XmlSignature
        {
            private readonly byte[] encoded;

            public XmlSignature(byte[] argEncoded)
            {
                encoded = argEncoded;
            }

            /// <summary>
            /// 署名済みの XML 文書（UTF-8、XML 宣言つき）を取得する
            /// </summary>
            public byte[] GetEncoded()
            {
                return encoded;
            }
        }

        private readonly EbAlgorithmUtils algorithmUtils;

        protected EbXMLDomSignatureGenerator(EbAlgorithmUtils argAlgorithmUtils)
        {
            algorithmUtils = argAlgorithmUtils;
        }

        /// <summary>
        /// 署名に使う鍵
        /// </summary>
        protected abstract RSA GetSigningKey();

        /// <summary>
        /// XML 文書全体に署名し、Signature 要素をルート要素の最後に加えた文書を返す。
        /// argId が空でなければ Signature 要素の Id 属性にする
        /// </summary>
        public XmlSignature GenerateSignature(byte[] argData, string argId)
        {
            // The key from GetSigningKey is disposed when signing ends, so a subclass must return
            // an object it does not keep using.
            using (RSA key = GetSigningKey())
            {
                // Any exception from the policy check ends the call before the document is loaded.
                algorithmUtils.ValidateSign(SignatureAlgorithm.GetName(), key.KeySize);

                XmlDocument document = new XmlDocument();
                // The digest covers the document as loaded. Dropping whitespace text nodes here
                // would change the content that gets signed.
                document.PreserveWhitespace = true;
                using (MemoryStream input = new MemoryStream(argData))
                {
                    document.Load(input);
                }

                SignedXml signedXml = new SignedXml(document);
                signedXml.SigningKey = key;
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                signedXml.SignedInfo.SignatureMethod = SignatureAlgorithm.GetXmlString();
                // An empty URI references the whole document. The enveloped transform removes the
                // Signature element from the digested content, so appending it afterwards does not
                // alter the digest.
                Reference reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.DigestMethod = EbAlgorithmDefine.Sha256.GetXmlString();
                signedXml.AddReference(reference);
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new RSAKeyValue(key));
                signedXml.KeyInfo = keyInfo;
                // Example: argId "sig1" gives a Signature element with Id="sig1", while null or
                // empty adds no Id.
                if (!string.IsNullOrEmpty(argId))
                {
                    signedXml.Signature.Id = argId;
                }
                signedXml.ComputeSignature();
                // The Signature element is added only after ComputeSignature, and it becomes the
                // last child of the root.
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = new UTF8Encoding(false);
                using (MemoryStream output = new MemoryStream())
                {
                    using (XmlWriter writer = XmlWriter.Create(output, settings))
                    {
                        document.Save(writer);
                    }
                    return new XmlSignature(output.ToArray());
                }
            }
        }
    }
}

// A stand-in for the CA's wrapper DLL and its IC card: its crypto message syntax. XML signatures
// (RSA-SHA256, exclusive C14N, the signer's X509Certificate in KeyInfo) over the Object of a
// SignedDocument, and XML encryption (AES-256-CBC, the key wrapped with RSA-OAEP).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using jp.or.telredor.ebidfw.common.exception;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 署名・暗号メッセージ構文の代わり<br/>
    /// </summary>
    /// <remarks>
    /// 署名文書: &lt;SignedDocument&gt;&lt;Object Id="…"&gt;署名対象&lt;/Object&gt;&lt;Signature …&gt;（Object を参照）&lt;/Signature&gt;…&lt;/SignedDocument&gt;<br/>
    /// </remarks>
    internal class EbDefaultCryptoMessageSyntax : EbCryptoMessageSyntax
    {
        internal const string RsaSha256Url = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        internal const string Sha256Url = "http://www.w3.org/2001/04/xmlenc#sha256";
        private const string XmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        /// <summary>カードを持つラッパ</summary>
        private readonly EbDefaultUsefulEncryptionKitCRL owner;

        /// <summary>Signature をデフォルト名前空間にするか（false なら ds: 接頭辞）</summary>
        private bool useDefaultNamespace;

        /// <summary>署名対象</summary>
        private byte[] signData;

        /// <summary>共通鍵</summary>
        private byte[] symmetricKey;

        /// <summary>共通鍵を暗号化する公開鍵</summary>
        private byte[] publicKey;

        /// <summary>暗号化したデータ（EncryptedData）</summary>
        private byte[] encryptedData;

        internal EbDefaultCryptoMessageSyntax(EbDefaultUsefulEncryptionKitCRL argOwner)
        {
            owner = argOwner;
        }

        public override void SetUseDefaultNamespace(bool argUseDefaultNamespace)
        {
            useDefaultNamespace = argUseDefaultNamespace;
        }

        public override void InitSign(byte[] argData)
        {
            signData = argData;
        }

        public override byte[] GetSignedData()
        {
            XmlDocument data;
            try
            {
                data = Load(signData);
            }
            catch (XmlException e)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorSignature, e);
            }
            return SignWrapped(data.DocumentElement);
        }

        public override byte[] GetMultiSignedData()
        {
            XmlDocument doc;
            try
            {
                doc = Load(signData);
            }
            catch (XmlException e)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorSignature, e);
            }
            XmlElement root = doc.DocumentElement;
            XmlElement obj = root.LocalName == "SignedDocument" ? FirstChildElement(root, "Object") : null;
            if (obj == null)
            {
                return SignWrapped(root);
            }
            if (!obj.HasAttribute("Id"))
            {
                obj.SetAttribute("Id", NewId());
            }
            AddSignature(doc, root, obj);
            return Serialize(doc);
        }

        public override byte[] GetOriginalSignedData(string argId)
        {
            XmlDocument data = NewDocument();
            XmlElement attach = data.CreateElement("Attach-file");
            attach.SetAttribute("encoding", "BASE64");
            attach.SetAttribute("name", argId);
            attach.InnerText = Convert.ToBase64String(signData);
            data.AppendChild(attach);
            return SignWrapped(attach);
        }

        public override bool VerifySignedData(byte[] argSignedData, byte[] argCertificate, bool argVerifyCert)
        {
            XmlDocument doc = Load(argSignedData);
            List<XmlElement> signatures = new List<XmlElement>();
            foreach (XmlNode node in doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                signatures.Add((XmlElement)node);
            }
            if (signatures.Count == 0)
            {
                return false;
            }
            List<byte[]> signers = new List<byte[]>();
            foreach (XmlElement signature in signatures)
            {
                SignedXml signedXml = new SignedXml(doc);
                bool verified;
                try
                {
                    signedXml.LoadXml(signature);
                    byte[] certificate = GetCertificate(signedXml) ?? argCertificate;
                    if (certificate != null)
                    {
                        verified = signedXml.CheckSignature(new X509Certificate2(certificate).PublicKey.Key);
                        signers.Add(certificate);
                    }
                    else
                    {
                        verified = signedXml.CheckSignature();
                    }
                }
                catch (CryptographicException)
                {
                    verified = false;
                }
                if (!verified)
                {
                    return false;
                }
            }
            if (argVerifyCert)
            {
                foreach (byte[] signer in signers)
                {
                    if (!owner.VerifyCert(signer))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override void InitEncrypt(byte[] argData, byte[] argPublicKey)
        {
            InitEncrypt(argData, argPublicKey, true);
        }

        public override void InitEncrypt(byte[] argData, byte[] argPublicKey, bool argIsFirstCall)
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                if (argIsFirstCall || symmetricKey == null)
                {
                    aes.GenerateKey();
                    symmetricKey = aes.Key;
                }
                aes.Key = symmetricKey;
                aes.GenerateIV();
                EncryptedData data = new EncryptedData();
                data.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);
                data.CipherData = new CipherData(new EncryptedXml().EncryptData(argData, aes));
                encryptedData = Encoding.UTF8.GetBytes(data.GetXml().OuterXml);
            }
            publicKey = argPublicKey;
        }

        public override byte[] GetEncryptedData()
        {
            if (encryptedData == null)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorUnknown, null);
            }
            return encryptedData;
        }

        public override byte[] GetEncryptedKeyInfo()
        {
            if (symmetricKey == null || publicKey == null)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorUnknown, null);
            }
            using (RSA rsa = ToRsa(publicKey))
            {
                EncryptedKey key = new EncryptedKey();
                key.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSAOAEPUrl);
                key.CipherData = new CipherData(EncryptedXml.EncryptKey(symmetricKey, rsa, true));
                return Encoding.UTF8.GetBytes(key.GetXml().OuterXml);
            }
        }

        public override byte[] RestoreEncryptedData(byte[] argEncryptedData, CommonKey argKey)
        {
            XmlDocument doc = Load(argEncryptedData);
            XmlElement element = doc.DocumentElement.LocalName == "EncryptedData" ? doc.DocumentElement
                : (XmlElement)doc.GetElementsByTagName("EncryptedData", EncryptedXml.XmlEncNamespaceUrl)[0];
            EncryptedData data = new EncryptedData();
            data.LoadXml(element);
            string algorithm = data.EncryptionMethod != null ? data.EncryptionMethod.KeyAlgorithm : null;
            SymmetricAlgorithm cipher = (algorithm == EncryptedXml.XmlEncTripleDESUrl
                || (algorithm == null && argKey.GetAlgorithm() == "DES-EDE3")) ? (SymmetricAlgorithm)TripleDES.Create() : Aes.Create();
            try
            {
                cipher.Key = argKey.GetKey();
                return new EncryptedXml().DecryptData(data, cipher);
            }
            catch (CryptographicException e)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorBadPadding, e);
            }
            finally
            {
                cipher.Dispose();
            }
        }

        /// <summary>
        /// データ中の EncryptedKey（XML でなければ null）
        /// </summary>
        internal static EncryptedKey FindEncryptedKey(byte[] argData)
        {
            XmlDocument doc;
            try
            {
                doc = Load(argData);
            }
            catch (XmlException)
            {
                return null;
            }
            XmlNodeList list = doc.GetElementsByTagName("EncryptedKey", EncryptedXml.XmlEncNamespaceUrl);
            if (list.Count == 0)
            {
                return null;
            }
            EncryptedKey key = new EncryptedKey();
            key.LoadXml((XmlElement)list[0]);
            return key;
        }

        /// <summary>
        /// 要素を SignedDocument/Object に包んで署名する
        /// </summary>
        private byte[] SignWrapped(XmlElement argData)
        {
            XmlDocument doc = NewDocument();
            XmlElement signedDocument = doc.CreateElement("SignedDocument");
            doc.AppendChild(signedDocument);
            XmlElement obj = doc.CreateElement("Object");
            obj.SetAttribute("Id", NewId());
            obj.AppendChild(doc.ImportNode(argData, true));
            signedDocument.AppendChild(obj);
            AddSignature(doc, signedDocument, obj);
            return Serialize(doc);
        }

        /// <summary>
        /// Object を参照する署名を SignedDocument の末尾に加える
        /// </summary>
        private void AddSignature(XmlDocument argDoc, XmlElement argSignedDocument, XmlElement argObject)
        {
            IcCard card = owner.OpenCard();
            try
            {
                using (RSA rsa = card.GetRsa())
                {
                    SignedXml signedXml = new SignedXml(argDoc);
                    signedXml.SigningKey = rsa;
                    signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
                    signedXml.SignedInfo.SignatureMethod = RsaSha256Url;
                    Reference reference = new Reference("#" + argObject.GetAttribute("Id"));
                    reference.AddTransform(new XmlDsigExcC14NTransform());
                    reference.DigestMethod = Sha256Url;
                    signedXml.AddReference(reference);
                    KeyInfo keyInfo = new KeyInfo();
                    keyInfo.AddClause(new KeyInfoX509Data(new X509Certificate(card.Certificate.GetEncoded())));
                    signedXml.KeyInfo = keyInfo;
                    signedXml.ComputeSignature();
                    XmlElement signature = (XmlElement)argDoc.ImportNode(signedXml.GetXml(), true);
                    if (!useDefaultNamespace)
                    {
                        signature = (XmlElement)ToDsPrefix(argDoc, signature);
                        signature.SetAttribute("xmlns:ds", SignedXml.XmlDsigNamespaceUrl);
                        argSignedDocument.AppendChild(signature);
                        ResignPrefixed(signature, rsa);
                    }
                    else
                    {
                        argSignedDocument.AppendChild(signature);
                    }
                }
            }
            catch (CryptographicException e)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorSignature, e);
            }
        }

        /// <summary>
        /// 署名要素の複製を作り、xmldsig 名前空間の要素に ds: を付ける
        /// </summary>
        private static XmlNode ToDsPrefix(XmlDocument argDoc, XmlNode argNode)
        {
            if (!(argNode is XmlElement))
            {
                return argNode.CloneNode(true);
            }
            XmlElement source = (XmlElement)argNode;
            XmlElement copy = source.NamespaceURI == SignedXml.XmlDsigNamespaceUrl
                ? argDoc.CreateElement("ds", source.LocalName, SignedXml.XmlDsigNamespaceUrl)
                : argDoc.CreateElement(source.Prefix, source.LocalName, source.NamespaceURI);
            foreach (XmlAttribute attribute in source.Attributes)
            {
                if (attribute.Name != "xmlns" && attribute.Prefix != "xmlns")
                {
                    copy.SetAttribute(attribute.LocalName, attribute.NamespaceURI, attribute.Value);
                }
            }
            foreach (XmlNode child in source.ChildNodes)
            {
                copy.AppendChild(ToDsPrefix(argDoc, child));
            }
            return copy;
        }

        /// <summary>
        /// ds: 接頭辞にした SignedInfo を正規化し直して SignatureValue を計算し直す
        /// </summary>
        private static void ResignPrefixed(XmlElement argSignature, RSA argRsa)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(argSignature.OwnerDocument.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            XmlElement signedInfo = (XmlElement)argSignature.SelectSingleNode("ds:SignedInfo", ns);
            XmlDocument signedInfoDoc = NewDocument();
            signedInfoDoc.AppendChild(signedInfoDoc.ImportNode(signedInfo, true));
            XmlDsigExcC14NTransform c14n = new XmlDsigExcC14NTransform();
            c14n.LoadInput(signedInfoDoc);
            byte[] canonical;
            using (Stream stream = (Stream)c14n.GetOutput(typeof(Stream)))
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                canonical = buffer.ToArray();
            }
            byte[] value = argRsa.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            argSignature.SelectSingleNode("ds:SignatureValue", ns).InnerText = Convert.ToBase64String(value);
        }

        /// <summary>
        /// 署名の KeyInfo にある最初の証明書（無ければ null）
        /// </summary>
        private static byte[] GetCertificate(SignedXml argSignedXml)
        {
            if (argSignedXml.KeyInfo == null)
            {
                return null;
            }
            foreach (KeyInfoClause clause in argSignedXml.KeyInfo)
            {
                KeyInfoX509Data x509Data = clause as KeyInfoX509Data;
                if (x509Data != null && x509Data.Certificates != null && x509Data.Certificates.Count > 0)
                {
                    return ((X509Certificate)x509Data.Certificates[0]).GetRawCertData();
                }
            }
            return null;
        }

        /// <summary>
        /// 公開鍵（SubjectPublicKeyInfo の DER、または証明書の DER）を .NET の RSA にする
        /// </summary>
        private static RSA ToRsa(byte[] argPublicKey)
        {
            RsaKeyParameters key;
            try
            {
                key = (RsaKeyParameters)PublicKeyFactory.CreateKey(argPublicKey);
            }
            catch (Exception)
            {
                key = (RsaKeyParameters)new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(argPublicKey).GetPublicKey();
            }
            RSA rsa = RSA.Create();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            return rsa;
        }

        private static string NewId()
        {
            return "Object-" + Guid.NewGuid().ToString("N");
        }

        private static XmlElement FirstChildElement(XmlElement argParent, string argLocalName)
        {
            foreach (XmlNode child in argParent.ChildNodes)
            {
                if (child is XmlElement && child.LocalName == argLocalName)
                {
                    return (XmlElement)child;
                }
            }
            return null;
        }

        private static XmlDocument NewDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            return doc;
        }

        private static XmlDocument Load(byte[] argData)
        {
            XmlDocument doc = NewDocument();
            using (MemoryStream stream = new MemoryStream(argData))
            {
                doc.Load(stream);
            }
            return doc;
        }

        private static byte[] Serialize(XmlDocument argDoc)
        {
            return Encoding.UTF8.GetBytes(XmlHeader + argDoc.DocumentElement.OuterXml);
        }
    }
}

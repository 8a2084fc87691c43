// A stand-in for the CA's wrapper DLL and its IC card: the class the program loads from the wrapper
// folder (ShareData.UsefulEncryptionName). It signs with the card (IcCard), checks certificates
// against the trusted CAs of the folder trust and the CRL files that crls.properties names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using jp.or.telredor.ebidfw.common.utility.environment;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 公開鍵基盤機能パッケージ（認証局ラッパ）の代わり<br/>
    /// </summary>
    public class EbDefaultUsefulEncryptionKitCRL : EbUsefulEncryption
    {
        /// <summary>PIN番号</summary>
        private string pin;

        /// <summary>署名・暗号メッセージ構文</summary>
        private readonly EbDefaultCryptoMessageSyntax syntax;

        /// <summary>暗号ユーティリティ</summary>
        private readonly EbDefaultEncryptionUtils utils = new EbDefaultEncryptionUtils();

        public EbDefaultUsefulEncryptionKitCRL()
        {
            syntax = new EbDefaultCryptoMessageSyntax(this);
        }

        public override void SetPin(string argPin)
        {
            pin = argPin;
        }

        public override EbCryptoMessageSyntax GetCryptoMessageSyntax()
        {
            return syntax;
        }

        public override EbEncryptionUtils GetEncryptionUtils()
        {
            return utils;
        }

        /// <summary>
        /// 設定された PIN でカードを開く
        /// </summary>
        internal IcCard OpenCard()
        {
            return IcCard.Open(pin);
        }

        public override byte[] GetCertificate()
        {
            return OpenCard().Certificate.GetEncoded();
        }

        /// <summary>
        /// SHA256withRSA（PKCS#1 v1.5）の署名値を返す
        /// </summary>
        public override byte[] Sign(byte[] argData)
        {
            IcCard card = OpenCard();
            ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, card.PrivateKey);
            signer.BlockUpdate(argData, 0, argData.Length);
            return signer.GenerateSignature();
        }

        public override bool VerifyCert(byte[] argCertificate)
        {
            X509Certificate cert = new X509CertificateParser().ReadCertificate(argCertificate);
            try
            {
                cert.CheckValidity(DateTime.UtcNow);
            }
            catch (CertificateExpiredException e)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorCertificateExpired, e);
            }
            catch (CertificateNotYetValidException e)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorCertificateNotYetValid, e);
            }
            X509Certificate issuer = null;
            foreach (X509Certificate ca in IcCard.GetTrustedCertificates())
            {
                if (ca.SubjectDN.Equivalent(cert.IssuerDN) && IsSignedBy(cert, ca))
                {
                    issuer = ca;
                    break;
                }
            }
            if (issuer == null)
            {
                return false;
            }
            foreach (string crlFile in GetCrlFiles())
            {
                foreach (X509Crl crl in new X509CrlParser().ReadCrls(File.ReadAllBytes(crlFile)))
                {
                    if (crl.IssuerDN.Equivalent(cert.IssuerDN) && IsSignedBy(crl, issuer) && crl.IsRevoked(cert))
                    {
                        throw IcCard.Error(EbEncryptionMessage.ErrorCertificateInCrl, null);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// SHA-256 のハッシュ値
        /// </summary>
        public override EbMessageDigest GetDigest2(byte[] argData)
        {
            return EbMessageDigestUtils.CreateHash(argData);
        }

        /// <summary>
        /// EncryptedKey の XML（またはその暗号値）を、カードの秘密鍵で復号する
        /// </summary>
        public override byte[] RestoreSymmetricKey(byte[] argEncryptedKey)
        {
            byte[] cipher = argEncryptedKey;
            bool useOaep = true;
            EncryptedKey encryptedKey = EbDefaultCryptoMessageSyntax.FindEncryptedKey(argEncryptedKey);
            if (encryptedKey != null)
            {
                cipher = encryptedKey.CipherData.CipherValue;
                useOaep = encryptedKey.EncryptionMethod == null || encryptedKey.EncryptionMethod.KeyAlgorithm != EncryptedXml.XmlEncRSA15Url;
            }
            IcCard card = OpenCard();
            try
            {
                using (RSA rsa = card.GetRsa())
                {
                    return EncryptedXml.DecryptKey(cipher, rsa, useOaep);
                }
            }
            catch (CryptographicException e)
            {
                throw IcCard.Error(EbEncryptionMessage.ErrorBadPadding, e);
            }
        }

        /// <summary>
        /// 証明書が認証局の鍵で署名されているか
        /// </summary>
        private static bool IsSignedBy(X509Certificate argCert, X509Certificate argCa)
        {
            try
            {
                argCert.Verify(argCa.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// CRL が認証局の鍵で署名されているか
        /// </summary>
        private static bool IsSignedBy(X509Crl argCrl, X509Certificate argCa)
        {
            try
            {
                argCrl.Verify(argCa.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// crls.properties（コードベースのキャッシュフォルダ）の値に書かれた CRL ファイルのうち、あるもの<br/>
        /// 相対パスはラッパDLLのフォルダから
        /// </summary>
        private static List<string> GetCrlFiles()
        {
            List<string> result = new List<string>();
            List<KeyValuePair<string, string>> entries;
            try
            {
                entries = new ResourceBundle("crls").GetKeys();
            }
            catch (Exception)
            {
                return result;
            }
            foreach (KeyValuePair<string, string> entry in entries)
            {
                if (entry.Value.Length == 0)
                {
                    continue;
                }
                string path = IcCard.LocalPath(Environment.ExpandEnvironmentVariables(entry.Value));
                path = Path.Combine(IcCard.Folder, path);
                if (File.Exists(path))
                {
                    result.Add(path);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// 認証局ラッパの暗号ユーティリティの代わり<br/>
    /// </summary>
    internal class EbDefaultEncryptionUtils : EbEncryptionUtils
    {
        /// <summary>
        /// 準拠する技術仕様のバージョン（ShareData が要求する 3）
        /// </summary>
        public override int GetVersion()
        {
            return 3;
        }
    }
}

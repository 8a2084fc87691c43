/*
 * Supplies the base XML signature generator with a signing key taken from a locally held
 * BouncyCastle RSA private key, converted into a .NET RSA object.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// クライアント側（ローカル）の秘密鍵で XML署名を作るクラス<br/>
    /// </summary>
    public class EbXMLDomAppletLocalSignatureGenerator : EbXMLDomSignatureGenerator
    {
        private readonly EbAppletLocalEncryptionUtils localEncryptionUtils;

        public EbXMLDomAppletLocalSignatureGenerator(EbAppletLocalEncryptionUtils argLocalEncryptionUtils, EbAlgorithmUtils argAlgorithmUtils)
            : base(argAlgorithmUtils)
        {
            localEncryptionUtils = argLocalEncryptionUtils;
        }

        /// <summary>
        /// ローカルの秘密鍵。鍵ペアが無ければ CryptographicException
        /// </summary>
        protected override RSA GetSigningKey()
        {
            // Only a CRT-form RSA private key is accepted. Any other key type, or no key at all,
            // gives null and the CryptographicException.
            RsaPrivateCrtKeyParameters privateKey = localEncryptionUtils.GetPrivateKey() as RsaPrivateCrtKeyParameters;
            if (privateKey == null)
            {
                throw new CryptographicException("ローカルの鍵ペアがありません。");
            }
            // Each call returns a new RSA object, and the base GenerateSignature disposes it after
            // signing.
            RSA rsa = RSA.Create();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(privateKey));
            return rsa;
        }
    }
}

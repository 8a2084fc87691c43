/*
 * Keeps one RSA key pair in this instance's memory for local signing: GenerateKeyPair creates it,
 * replacing any earlier pair, and the getters return its public or private half, or null before
 * generation or after ClearKeyPair. ExistsKeyPair lets callers check for a pair before asking for
 * the private key. Nothing here saves the pair, so it lasts only as long as this instance.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// クライアント側（ローカル）の鍵ペアを扱うクラス<br/>
    /// </summary>
    /// <remarks>
    /// 鍵ペア（RSA 2048 ビット）はこのインスタンス（セッションの ShareData が持つ）のメモリにだけ置く。<br/>
    /// 乱数署名（SignTypeXmlForRandomKey）で作った鍵ペアの公開鍵を IC カードで署名した文書に入れ、<br/>
    /// 以後の乱数署名（SignTypeAppletLocal）はその秘密鍵で行う。<br/>
    /// </remarks>
    public class EbAppletLocalEncryptionUtils
    {
        /// <summary>鍵長</summary>
        private static readonly int KeyLength = 2048;

        /// <summary>
        /// The only state here: null until GenerateKeyPair and null again after ClearKeyPair, which
        /// is how ExistsKeyPair and both getters decide their result.
        /// </summary>
        private AsymmetricCipherKeyPair keyPair;

        /// <summary>
        /// 鍵ペアを新しく作る（前の鍵ペアは捨てる）
        /// </summary>
        public void GenerateKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // Each call seeds the generator with a new SecureRandom and asks for a KeyLength-bit
            // modulus.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), KeyLength));
            // Overwriting discards the earlier pair, so a public key already put into a signed
            // document stops matching the private key returned afterwards.
            keyPair = generator.GenerateKeyPair();
        }

        /// <summary>
        /// 鍵ペアがあるか
        /// </summary>
        public bool ExistsKeyPair()
        {
            return keyPair != null;
        }

        /// <summary>
        /// 公開鍵を取得する（鍵ペアが無ければ null）
        /// </summary>
        public AsymmetricKeyParameter GetPublicKey()
        {
            return keyPair == null ? null : keyPair.Public;
        }

        /// <summary>
        /// 秘密鍵を取得する（鍵ペアが無ければ null）
        /// </summary>
        public AsymmetricKeyParameter GetPrivateKey()
        {
            return keyPair == null ? null : keyPair.Private;
        }

        /// <summary>
        /// 鍵ペアを消す
        /// </summary>
        public void ClearKeyPair()
        {
            keyPair = null;
        }
    }
}

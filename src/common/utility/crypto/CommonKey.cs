/*
 * Pairs raw symmetric key bytes with an algorithm name and returns both as given. The constructor
 * stores the array reference without copying it, so later changes to the caller's array show
 * through GetKey. Neither value is validated.
 */
namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 共通鍵<br/>
    /// </summary>
    public class CommonKey
    {
        /// <summary>鍵</summary>
        private readonly byte[] key;

        /// <summary>アルゴリズム（"AES" または "DES-EDE3"）</summary>
        private readonly string algorithm;

        public CommonKey(byte[] argKey, string argAlgorithm)
        {
            key = argKey;
            algorithm = argAlgorithm;
        }

        /// <summary>
        /// 鍵を取得する
        /// </summary>
        public byte[] GetKey()
        {
            return key;
        }

        /// <summary>
        /// アルゴリズムを取得する
        /// </summary>
        public string GetAlgorithm()
        {
            return algorithm;
        }
    }
}

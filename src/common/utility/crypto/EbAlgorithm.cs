/*
 * Result that pairs a signature algorithm definition with a key length in bits. GetAlgorithm
 * returns the definition's name, not its XML URI. The key length is stored as the caller passes
 * it, and nothing here checks it against the policy.
 */
namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 署名に使われたアルゴリズムとその鍵長<br/>
    /// </summary>
    /// <remarks>
    /// EbAlgorithmUtils.GetAlgorithmByXmlString が返す。<br/>
    /// </remarks>
    public class EbAlgorithm
    {
        private readonly EbAlgorithmDefine define;

        private readonly int keyLength;

        public EbAlgorithm(EbAlgorithmDefine argDefine, int argKeyLength)
        {
            define = argDefine;
            keyLength = argKeyLength;
        }

        /// <summary>
        /// アルゴリズム名（例 SHA256withRSA）を取得する
        /// </summary>
        public string GetAlgorithm()
        {
            return define.GetName();
        }

        /// <summary>
        /// 鍵長（ビット）を取得する
        /// </summary>
        public int GetKeyLength()
        {
            return keyLength;
        }
    }
}

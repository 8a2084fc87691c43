namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// ハッシュ値とそのアルゴリズム<br/>
    /// </summary>
    /// <remarks>
    /// アルゴリズムが null のときは、アルゴリズムを示さないハッシュ値（空のハッシュ値など）。<br/>
    /// </remarks>
    public class EbMessageDigest
    {
        private byte[] digest;

        private EbAlgorithmDefine algorithmDefine;

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        public byte[] GetDigest()
        {
            return digest;
        }

        /// <summary>
        /// ハッシュ値を設定する
        /// </summary>
        public void SetDigest(byte[] argDigest)
        {
            digest = argDigest;
        }

        /// <summary>
        /// ハッシュのアルゴリズムを取得する（未設定なら null）
        /// </summary>
        public EbAlgorithmDefine GetAlgorithmDefine()
        {
            return algorithmDefine;
        }

        /// <summary>
        /// ハッシュのアルゴリズムを設定する
        /// </summary>
        public void SetAlgorithmDefine(EbAlgorithmDefine argAlgorithmDefine)
        {
            algorithmDefine = argAlgorithmDefine;
        }
    }
}

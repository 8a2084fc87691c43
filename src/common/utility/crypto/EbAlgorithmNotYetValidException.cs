using System;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// アルゴリズムがまだ使用可能でない場合の例外<br/>
    /// </summary>
    /// <remarks>
    /// EbAlgorithmUtils が algorithm.properties の方針に従って投げる。<br/>
    /// </remarks>
    public class EbAlgorithmNotYetValidException : Exception
    {
        public EbAlgorithmNotYetValidException(string argMessage) : base(argMessage)
        {
        }
    }
}

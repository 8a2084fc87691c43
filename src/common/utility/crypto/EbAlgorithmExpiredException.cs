using System;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// アルゴリズムの使用可能期間が過ぎている場合の例外<br/>
    /// </summary>
    /// <remarks>
    /// EbAlgorithmUtils が algorithm.properties の方針に従って投げる。<br/>
    /// </remarks>
    public class EbAlgorithmExpiredException : Exception
    {
        public EbAlgorithmExpiredException(string argMessage) : base(argMessage)
        {
        }
    }
}

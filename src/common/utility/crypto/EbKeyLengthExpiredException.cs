using System;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 鍵長の使用可能期間が過ぎている（または鍵長が短すぎる）場合の例外<br/>
    /// </summary>
    /// <remarks>
    /// EbAlgorithmUtils が algorithm.properties の方針に従って投げる。<br/>
    /// </remarks>
    public class EbKeyLengthExpiredException : Exception
    {
        public EbKeyLengthExpiredException(string argMessage) : base(argMessage)
        {
        }
    }
}

using System;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 鍵長がまだ使用可能でない場合の例外<br/>
    /// </summary>
    /// <remarks>
    /// EbAlgorithmUtils が algorithm.properties の方針に従って投げる。<br/>
    /// </remarks>
    public class EbKeyLengthNotYetValidException : Exception
    {
        public EbKeyLengthNotYetValidException(string argMessage) : base(argMessage)
        {
        }
    }
}

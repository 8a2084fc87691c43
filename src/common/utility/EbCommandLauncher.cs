namespace jp.or.telredor.ebidfw.common.utility
{
    /// <summary>
    /// コマンド起動の定義<br/>
    /// </summary>
    public static class EbCommandLauncher
    {
        /// <summary>
        /// 署名の種類。値は EbDefaultCommand.Sign の署名タイプ（SignType* 定数）
        /// </summary>
        public enum SignType
        {
            /// <summary>IC カード（PIN 入力）による XML 署名（SignTypeXml）</summary>
            PinNo = 1,
            /// <summary>ローカルの鍵ペアによる XML 署名（SignTypeAppletLocal）</summary>
            LocalCertificateEp = 4,
            /// <summary>ローカルの鍵ペアを作り、その公開鍵を入れた文書の IC カードによる XML 署名（SignTypeXmlForRandomKey）</summary>
            LocalCertificateLp = 5,
        }
    }
}

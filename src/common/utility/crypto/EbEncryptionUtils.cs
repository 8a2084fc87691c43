namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 認証局ラッパの暗号ユーティリティ<br/>
    /// </summary>
    public abstract class EbEncryptionUtils
    {
        /// <summary>
        /// 認証局ラッパが準拠する技術仕様のバージョンを取得する
        /// </summary>
        public abstract int GetVersion();
    }
}

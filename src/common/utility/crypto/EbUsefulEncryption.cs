namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 公開鍵基盤機能パッケージ（認証局ラッパ）の基底クラス<br/>
    /// </summary>
    /// <remarks>
    /// 認証局ラッパのDLLがこのクラスを継承して実装する。<br/>
    /// ICカードで失敗した場合は ComponentException（コードは EbEncryptionMessage）を投げる。<br/>
    /// </remarks>
    public abstract class EbUsefulEncryption
    {
        /// <summary>
        /// ICカードのPIN番号を設定する
        /// </summary>
        public abstract void SetPin(string argPin);

        /// <summary>
        /// 署名・暗号メッセージ構文を取得する（同じインスタンスを返す）
        /// </summary>
        public abstract EbCryptoMessageSyntax GetCryptoMessageSyntax();

        /// <summary>
        /// 暗号ユーティリティを取得する
        /// </summary>
        public abstract EbEncryptionUtils GetEncryptionUtils();

        /// <summary>
        /// ICカードの署名用証明書を取得する
        /// </summary>
        /// <returns>証明書（DER）</returns>
        public abstract byte[] GetCertificate();

        /// <summary>
        /// データにICカードの秘密鍵で署名する
        /// </summary>
        /// <returns>署名値</returns>
        public abstract byte[] Sign(byte[] argData);

        /// <summary>
        /// 証明書の有効期間、発行者（信頼する認証局）、失効状態を検証する
        /// </summary>
        /// <param name="argCertificate">証明書（DER）</param>
        /// <returns>信頼できる認証局が発行した証明書の場合 true</returns>
        /// <exception cref="jp.or.telredor.ebidfw.common.exception.ComponentException">期限切れ、期間前、失効の場合</exception>
        public abstract bool VerifyCert(byte[] argCertificate);

        /// <summary>
        /// データのハッシュ値を計算する
        /// </summary>
        public abstract EbMessageDigest GetDigest2(byte[] argData);

        /// <summary>
        /// 暗号化された共通鍵をICカードの秘密鍵で復号する
        /// </summary>
        /// <param name="argEncryptedKey">暗号化された共通鍵（EncryptedKey の XML、またはその暗号値）</param>
        /// <returns>共通鍵</returns>
        public abstract byte[] RestoreSymmetricKey(byte[] argEncryptedKey);
    }
}

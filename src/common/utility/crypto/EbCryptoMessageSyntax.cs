namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// 署名・暗号メッセージ構文<br/>
    /// </summary>
    /// <remarks>
    /// 署名は Init* で対象を与えてから Get*SignedData で取得する。<br/>
    /// 署名文書は SignedDocument 要素の下に Object 要素（署名対象）と、それを参照する Signature 要素を持つ。<br/>
    /// </remarks>
    public abstract class EbCryptoMessageSyntax
    {
        /// <summary>
        /// デフォルト名前空間で初期化するかを設定する<br/>
        /// true: Signature 要素は xmlns="…xmldsig#"、false: 接頭辞 ds: を付ける
        /// </summary>
        public abstract void SetUseDefaultNamespace(bool argUseDefaultNamespace);

        /// <summary>
        /// 署名対象データを設定する
        /// </summary>
        public abstract void InitSign(byte[] argData);

        /// <summary>
        /// 署名対象のXML文書を SignedDocument/Object に包み、署名した文書を取得する（XML宣言付き）
        /// </summary>
        public abstract byte[] GetSignedData();

        /// <summary>
        /// 署名対象が既に署名文書（SignedDocument）であれば署名を追加し、そうでなければ GetSignedData と同じ
        /// </summary>
        public abstract byte[] GetMultiSignedData();

        /// <summary>
        /// 署名対象のデータ（任意のバイト列）を Base64 の Attach-file 要素にして署名した文書を取得する
        /// </summary>
        /// <param name="argId">Attach-file 要素の name 属性（添付ファイルId）</param>
        public abstract byte[] GetOriginalSignedData(string argId);

        /// <summary>
        /// 文書中のすべての署名を検証する
        /// </summary>
        /// <param name="argSignedData">署名文書</param>
        /// <param name="argCertificate">署名に証明書が無い場合に用いる証明書（DER）。null 可</param>
        /// <param name="argVerifyCert">true の場合は署名者の証明書も検証する（VerifyCert）</param>
        /// <returns>すべての署名が正しい場合 true</returns>
        public abstract bool VerifySignedData(byte[] argSignedData, byte[] argCertificate, bool argVerifyCert);

        /// <summary>
        /// データを新しい共通鍵で暗号化する（InitEncrypt(data, key, true) と同じ）
        /// </summary>
        /// <param name="argData">暗号化するデータ</param>
        /// <param name="argPublicKey">共通鍵を暗号化する RSA 公開鍵（SubjectPublicKeyInfo の DER）</param>
        public abstract void InitEncrypt(byte[] argData, byte[] argPublicKey);

        /// <summary>
        /// データを暗号化する
        /// </summary>
        /// <param name="argIsFirstCall">true: 共通鍵を新しく作る、false: 直前の共通鍵を使い続ける</param>
        public abstract void InitEncrypt(byte[] argData, byte[] argPublicKey, bool argIsFirstCall);

        /// <summary>
        /// 暗号化したデータを取得する（EncryptedData 要素、XML宣言なし）
        /// </summary>
        public abstract byte[] GetEncryptedData();

        /// <summary>
        /// 共通鍵を公開鍵で暗号化したものを取得する（EncryptedKey 要素、XML宣言なし）
        /// </summary>
        public abstract byte[] GetEncryptedKeyInfo();

        /// <summary>
        /// EncryptedData 要素を共通鍵で復号する
        /// </summary>
        /// <returns>復号したデータ</returns>
        public abstract byte[] RestoreEncryptedData(byte[] argEncryptedData, CommonKey argKey);

        /// <summary>
        /// EncryptedData 要素（文字列）を共通鍵で復号する
        /// </summary>
        public byte[] RestoreEncryptedData(string argEncryptedData, CommonKey argKey)
        {
            return RestoreEncryptedData(System.Text.Encoding.UTF8.GetBytes(argEncryptedData), argKey);
        }
    }
}

/*
 * Computes SHA-256 digests of a file or a byte array with BouncyCastle and wraps each result,
 * together with its algorithm, in an EbMessageDigest. Both overloads feed an IDigest and then
 * share CreateResult for the final step.
 */
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// ハッシュ値（SHA-256）を作るクラス<br/>
    /// </summary>
    public class EbMessageDigestUtils
    {
        /// <summary>
        /// ファイルの内容の SHA-256 ハッシュ値を作る
        /// </summary>
        /// <exception cref="IOException">ファイルが読めない場合</exception>
        public static EbMessageDigest CreateHash(string argFileName)
        {
            using (FileStream stream = new FileStream(argFileName, FileMode.Open, FileAccess.Read))
            {
                IDigest digest = DigestUtilities.GetDigest(EbAlgorithmDefine.Sha256.GetName());
                // The file is hashed in 64 KiB chunks, so it is never loaded whole. Only the first
                // length bytes of each read are fed, because the last chunk may be partial.
                byte[] buffer = new byte[65536];
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    digest.BlockUpdate(buffer, 0, length);
                }
                return CreateResult(digest);
            }
        }

        /// <summary>
        /// データの SHA-256 ハッシュ値を作る
        /// </summary>
        public static EbMessageDigest CreateHash(byte[] argData)
        {
            IDigest digest = DigestUtilities.GetDigest(EbAlgorithmDefine.Sha256.GetName());
            digest.BlockUpdate(argData, 0, argData.Length);
            return CreateResult(digest);
        }

        /// <summary>
        /// DoFinal is called once here, so each IDigest yields exactly one result. The Sha256 tag
        /// matches the digest that both callers create.
        /// </summary>
        private static EbMessageDigest CreateResult(IDigest argDigest)
        {
            EbMessageDigest result = new EbMessageDigest();
            result.SetDigest(DigestUtilities.DoFinal(argDigest));
            result.SetAlgorithmDefine(EbAlgorithmDefine.Sha256);
            return result;
        }
    }
}

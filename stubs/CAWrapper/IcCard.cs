// A stand-in for the CA's wrapper DLL and its IC card: this is the card. The card in the reader is
// the PKCS#12 file card.p12 beside the wrapper DLL, its password the card's PIN; the trusted CA
// certificates are the *.cer / *.crt files in the folder trust beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using jp.or.telredor.ebidfw.common.exception;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace jp.or.telredor.ebidfw.common.utility.crypto
{
    /// <summary>
    /// ICカード（リーダに挿したカードを操作のたびに読み直す）<br/>
    /// </summary>
    internal class IcCard
    {
        /// <summary>カードのファイル名</summary>
        internal const string CardFileName = "card.p12";

        /// <summary>信頼する認証局の証明書を置くフォルダ名</summary>
        internal const string TrustFolderName = "trust";

        /// <summary>署名用証明書</summary>
        internal X509Certificate Certificate { get; private set; }

        /// <summary>秘密鍵</summary>
        internal RsaPrivateCrtKeyParameters PrivateKey { get; private set; }

        /// <summary>
        /// ラッパDLLのあるフォルダ
        /// </summary>
        internal static string Folder
        {
            get { return Path.GetDirectoryName(LocalPath(typeof(IcCard).Assembly.Location)); }
        }

        /// <summary>
        /// Windows 形式のパスをこの OS のパスにする
        /// </summary>
        internal static string LocalPath(string argPath)
        {
            return Path.DirectorySeparatorChar == '/' ? argPath.Replace('\\', '/') : argPath;
        }

        /// <summary>
        /// カードを PIN で開く
        /// </summary>
        /// <exception cref="ComponentException">カードが無い（ErrorDevice）、PIN が違う（ErrorPin）</exception>
        internal static IcCard Open(string argPin)
        {
            string path = Path.Combine(Folder, CardFileName);
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                throw Error(EbEncryptionMessage.ErrorDevice, e);
            }
            if (string.IsNullOrEmpty(argPin))
            {
                throw Error(EbEncryptionMessage.ErrorPin, null);
            }
            Pkcs12Store store;
            try
            {
                store = new Pkcs12Store(new MemoryStream(data), argPin.ToCharArray());
            }
            catch (IOException e) when (e.Message.Contains("MAC invalid"))
            {
                throw Error(EbEncryptionMessage.ErrorPin, e);
            }
            catch (Exception e)
            {
                throw Error(EbEncryptionMessage.ErrorDevice, e);
            }
            foreach (string alias in store.Aliases)
            {
                if (store.IsKeyEntry(alias) && store.GetKey(alias).Key is RsaPrivateCrtKeyParameters)
                {
                    IcCard card = new IcCard();
                    card.PrivateKey = (RsaPrivateCrtKeyParameters)store.GetKey(alias).Key;
                    card.Certificate = store.GetCertificate(alias).Certificate;
                    return card;
                }
            }
            throw Error(EbEncryptionMessage.ErrorDevice, null);
        }

        /// <summary>
        /// 秘密鍵を .NET の RSA として取得する（鍵コンテナには保存しない）
        /// </summary>
        internal RSA GetRsa()
        {
            RSA rsa = RSA.Create();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(PrivateKey));
            return rsa;
        }

        /// <summary>
        /// 信頼する認証局の証明書を読む
        /// </summary>
        internal static List<X509Certificate> GetTrustedCertificates()
        {
            List<X509Certificate> result = new List<X509Certificate>();
            string folder = Path.Combine(Folder, TrustFolderName);
            if (!Directory.Exists(folder))
            {
                return result;
            }
            X509CertificateParser parser = new X509CertificateParser();
            foreach (string file in Directory.GetFiles(folder))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension != ".cer" && extension != ".crt")
                {
                    continue;
                }
                foreach (X509Certificate cert in parser.ReadCertificates(File.ReadAllBytes(file)))
                {
                    result.Add(cert);
                }
            }
            return result;
        }

        /// <summary>
        /// カード・ラッパのエラーを作る
        /// </summary>
        internal static ComponentException Error(int argCode, Exception argCause)
        {
            return new ComponentException(EbEncryptionMessage.GetMessage(argCode), typeof(EbDefaultUsefulEncryptionKitCRL).FullName, argCode, argCause);
        }
    }
}

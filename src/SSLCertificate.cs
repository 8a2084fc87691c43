/*
 * Creates a self-signed RSA certificate for localhost with BouncyCastle, saves it with its private
 * key as a password-protected PFX file, and registers its public part in the current user's
 * trusted root store. MakePfx drives MakeSelfSignedCertificate and writes the file that
 * RegistCertToRoot later loads with the same password. MakePassword produces such a password.
 * EncryptWithAES and DecryptWithAES convert text to Base64 and back with the class's fixed key and
 * IV. CreatePasswordFile and ReadPasswordFile store that Base64 text in a hidden file and read it
 * back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

using System.Runtime.InteropServices;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace jp.or.telredor.ebidfw.relay
{
    public class SSLCertificate
    {
        /// <summary>
        /// Sixteen characters, which UTF-8 turns into the 16-byte IV that CBC with a 128-bit block
        /// requires.
        /// </summary>
        const string AesIV = @"1234567890123456";
        /// <summary>
        /// Thirty-two characters, giving the 32-byte key that a 256-bit key size needs.
        /// EncryptWithAES and DecryptWithAES must use the same pair of constants, or decryption
        /// fails.
        /// </summary>
        const string AesKey = @"12345678901234561234567890123456";

        /// <summary>
        /// NEW_COMMAND WebSocketSechureServer用のpfx証明書を作成 NEW_COMMAND<br/>
        /// </summary>
        /// <param name="filePath">pfxファイルを配置するパス</param>
        public void MakePfx(string filePath, string password)
        {
            // The validity window starts nine hours before the current local time and ends 30
            // years after that shifted start.
            DateTime startAt = DateTime.Now;
            startAt = startAt.AddHours(-9);

            DateTime finalAt = startAt.AddYears(30);
            
            // Each call gets a fresh uppercase GUID as its key container name, so repeated runs
            // never pick up an existing container's key.
            var csp = new System.Security.Cryptography.CspParameters
            {
                ProviderType = 24,
                Flags = System.Security.Cryptography.CspProviderFlags.NoFlags,
                KeyContainerName = System.Guid.NewGuid().ToString().ToUpperInvariant(),
            };

            // Generates a 2048-bit key pair inside the container named above.
            var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048, csp);

            var r =new Random();
            // r.Next(999999999) yields 0 to 999999998. Its decimal text is parsed back into a
            // BigInteger serial, and one name serves as both subject and issuer.
            var certificate = MakeSelfSignedCertificate("CN=localhost,OU=ebid ,O=telredor,C=jp", rsa, r.Next(999999999).ToString(), startAt, finalAt);

            // Keeps the key in the named container after the provider object is released.
            rsa.PersistKeyInCsp = true; // 発行済みのpfx証明書有効期限切れ

            // The certificate built by BouncyCastle holds only the public key. CopyWithPrivateKey
            // attaches the RSA key so that the PFX export includes it.
            certificate = certificate.CopyWithPrivateKey(rsa);

            // The PFX protects both the certificate and its key with the password, and
            // RegistCertToRoot must be given that same password.
            byte[] raw = certificate.Export(X509ContentType.Pfx, password);

            File.WriteAllBytes(filePath, raw);
        }

        /// <summary>
        /// 自己署名証明書の作成
        /// </summary>
        /// <param name="distinguishedName">証明書の対象名</param>
        /// <param name="key">証明書の秘密鍵値</param>
        /// <param name="serial">シリアル値。有効期間を見分けるための番号。</param>
        /// <param name="startDate">有効期間の開始日</param>
        /// <param name="endDate">有効期間の終了日</param>
        /// <returns>作成された証明書</returns>
        private X509Certificate2 MakeSelfSignedCertificate(string distinguishedName, RSA key, string serial, DateTime startDate, DateTime endDate)
        {
            // Builds a v3 certificate whose issuer equals its subject and signs it with the key's
            // own private half, which makes it self-signed.
            var certGen = new X509V3CertificateGenerator();

            // serial must be decimal digit text, which is what MakePfx supplies.
            var serialNumber = new BigInteger(serial);
            // Converts the .NET RSA key into a BouncyCastle key pair. Signing below needs the
            // private half, so a public-only key cannot be used.
            var kp = DotNetUtilities.GetKeyPair(key);

            certGen.SetSerialNumber(serialNumber);
            certGen.SetIssuerDN(new X509Name(distinguishedName));
            certGen.SetSubjectDN(new X509Name(distinguishedName));
            certGen.SetNotBefore(startDate);
            certGen.SetNotAfter(endDate);
            certGen.SetPublicKey(kp.Public);

            //SAN
            var subjectAlternativeNames = new DerSequence(new Asn1Encodable[] { new GeneralName(GeneralName.DnsName, "localhost") });

            // Adds a non-critical SAN with the DNS name localhost, so clients that match hosts by
            // SAN rather than by CN still accept it.
            certGen.AddExtension(X509Extensions.SubjectAlternativeName.Id, false, subjectAlternativeNames);

            // Signs with SHA-256 and RSA using the certificate's own private key.
            var signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id, kp.Private);            
            // Converts the generated certificate to the .NET type. The result still carries no
            // private key.
            return new X509Certificate2(DotNetUtilities.ToX509Certificate(certGen.Generate(signatureFactory)));
        }

        /// <summary>
        /// NEW_COMMAND WebSocketSechureServer用ルート証明書登録 NEW_COMMAND<br/>
        /// </summary>
        /// <param name="certificateFile">pfxファイルのパス</param>
        public void RegistCertToRoot(string certificateFile, string password, bool deleteOldCert)
        {
            // Opens the PFX, which fails if the password does not match the one used by MakePfx.
            var cert = new X509Certificate(certificateFile, password);

            // Only the public certificate in DER form is exported, so the private key never enters
            // the root store.
            byte[] rawCert = cert.Export(X509ContentType.Cert);

            var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);

            // Walks a copy of the store's certificates, so the Remove call below does not change
            // the collection being enumerated.
            foreach (var cert2 in new X509Certificate2Collection(root.Certificates))
            {
                // A certificate matches only when its Subject contains all four fragments,
                // including the trailing commas after OU, O and C.
                if (cert2.Subject.Contains("CN=localhost")
                    && cert2.Subject.Contains("OU=ebid,")
                    && cert2.Subject.Contains("O=telredor,")
                    && cert2.Subject.Contains("C=jp,"))
                {
                    // With deleteOldCert every match is removed and the new certificate is then
                    // added. Without it, the first match ends the call and leaves the store
                    // unchanged.
                    if (deleteOldCert)
                    {
                        root.Remove(cert2);
                    }
                    else
                    {
                        root.Close();
                        return;
                    }
                }
            }
            try
            {
                // If the store refuses the add, the PFX file is deleted, the store is closed and
                // the CryptographicException is rethrown.
                root.Add(new X509Certificate2(rawCert));
            }
            catch (CryptographicException)
            {
                // セキュリティウォールなどでAddできない場合
                File.Delete(certificateFile);
                root.Close();
                throw;
            }
            root.Close();
        }
        
        public string MakePassword()
        {
            // The "N" format gives 32 hex digits with no hyphens. Taking the first 10 leaves 10
            // lowercase hex characters.
            return Guid.NewGuid().ToString("N").Substring(0,10);
        }

        /// <summary>
        /// Uses CBC with PKCS7 padding and returns Base64. For example, 5 UTF-8 bytes pad to 16 and
        /// give 24 Base64 characters, while exactly 16 bytes gain a full padding block, giving 32
        /// bytes and 44 characters.
        /// </summary>
        public string EncryptWithAES(string text)
        {
            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.IV = Encoding.UTF8.GetBytes(AesIV);
            aes.Key = Encoding.UTF8.GetBytes(AesKey);
            aes.Padding = PaddingMode.PKCS7;

            byte[] src = Encoding.UTF8.GetBytes(text);

            using (var encryptor = aes.CreateEncryptor())
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(src, 0, src.Length));
            }
        }
        public string DecryptWithAES(string cipher)
        {
            // Rijndael with a 128-bit block is AES, so with the same key, IV, mode and padding it
            // reverses EncryptWithAES.
            using (RijndaelManaged rijndael = new RijndaelManaged())
            {
                rijndael.BlockSize = 128;
                rijndael.KeySize = 256;
                rijndael.Mode = CipherMode.CBC;
                rijndael.Padding = PaddingMode.PKCS7;
                rijndael.IV = Encoding.UTF8.GetBytes(AesIV);
                rijndael.Key = Encoding.UTF8.GetBytes(AesKey);

                ICryptoTransform decryptor = rijndael.CreateDecryptor(rijndael.Key, rijndael.IV);

                string result = string.Empty;
                using (var ms = new MemoryStream(Convert.FromBase64String(cipher)))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(cs))
                {
                    // Only the first line of the plaintext is returned, so text after a line break
                    // is dropped, and an empty plaintext gives null. Input that is not Base64
                    // throws FormatException before decryption starts.
                    result = reader.ReadLine();
                }

                return result;
            }
        }

        public void CreatePasswordFile(string filePath, string aesstring)
        {
            // The file is written only when it does not yet exist, so an existing file is left
            // untouched and must be deleted before new text can be stored.
            if (!File.Exists(filePath))
            {
                // Creates the file, closes it, marks it hidden, then reopens it for Append.
                // Because the file is new and empty, the bytes land at its start.
                FileStream fs = File.Create(filePath);
                fs.Close(); //作成時にオープンしているため、閉じておく

                //ファイルの属性を取得する
                System.IO.FileAttributes attributes =System.IO.File.GetAttributes(filePath);

                // 隠しファイルにする
                System.IO.File.SetAttributes(filePath, attributes | System.IO.FileAttributes.Hidden);

                // The ASCII encoding turns any non-ASCII character into '?'. Base64 text from
                // EncryptWithAES is plain ASCII and passes through unchanged.
                byte[] writeByte = Encoding.GetEncoding("ASCII").GetBytes(aesstring);
                using (FileStream fileStream = File.Open(filePath, FileMode.Append))
                {
                    fileStream.Write(writeByte, 0, writeByte.Length);
                }
            }
        }
        public string ReadPasswordFile(string filePath)
        {
            using (var fileStream = new StreamReader(filePath))
            {
                // Returns the whole file content unchanged, ready to pass to DecryptWithAES.
                return fileStream.ReadToEnd();
            }

        }

    }
}

/*
 * Verifies a signed document and the certificates inside its XML signatures, records one result
 * per certificate, and shows a summary dialog. The constructor calls Init, which resets the run
 * state and reads the environment settings. VerifySignedData sets the run's result flag. Each
 * VerifyCert call checks one signature's certificate, either through a remote servlet or locally,
 * and appends a VerifyCertResult. ShowDialog then builds one message per recorded result. Because
 * the result flag starts false and only VerifySignedData sets it, every message carries the
 * failure heading unless VerifySignedData has returned true since the last Init.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.Text;
using Org.BouncyCastle.Security;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.crypto;
using jp.or.telredor.ebidfw.common.utility.xml;
using jp.or.telredor.ebidfw.relay.ui;
using jp.or.telredor.ebidfw.common.utility;
using log4net;
using Encoder = jp.or.telredor.ebidfw.common.utility.Encoder;

namespace jp.or.telredor.ebidfw.relay.util
{
    /// <summary>
    /// Holds the state of one verification run: the signed-data flag, the list of certificate
    /// results and the environment settings read at Init.
    /// </summary>
    public class EbDocumentVerifier
    {

        /// <summary>
        /// Passed to EnvironmentException as the source name when the servlet name setting is
        /// missing.
        /// </summary>
        private static readonly string ClassName = "EbDocumentVerifier";
        /// <summary>
        /// リモート証明書失効確認の有無のキー
        /// </summary>
        private static readonly string EnvKeyRemoteVerifyMojCertificate = "RemoteVerifyMojCertificate";
        /// <summary>
        /// 検証サーブレット名のキー
        /// </summary>
        private static readonly string EnvKeyVerifyServletName = "VerifyServletName";
        /// <summary>
        /// Used for every line break in the dialog messages; a blank line is two separators.
        /// </summary>
        private static readonly string LineSeparator = Environment.NewLine;
        /// <summary>
        /// 受任者として操作. 
        /// </summary>
        public const int SignerAccepter = 0;
        /// <summary>
        /// 発注者として操作. 
        /// </summary>
        public const int SignerOrder = 1;
        /// <summary>
        /// 発注者、受任者のどちらでもあり得る. 
        /// </summary>
        public const int SignerAny = -1;
        /// <summary>
        /// Written to only by DebugPrintln, and only when DEBUG_MODE is on.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(System
            .Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplies both the CMS verifier used by VerifySignedData and the local certificate check
        /// used by VerifyCert.
        /// </summary>
        private EbUsefulEncryption encryption;

        private int signer;

        /// <summary>
        /// 証明書チェックの成功フラグ. 
        /// </summary>
        private bool result;

        /// <summary>
        /// エラーの場合、エラーを格納する. 
        /// </summary>
        private Exception exception;

        /// <summary>
        /// 検証証明書リスト
        /// </summary>
        private List<VerifyCertResult> verifyCertResultList;

        /// <summary>
        /// ShareData. 
        /// </summary>
        private ShareData shareData;

        /// <summary>
        /// 公的個人認証証明書の場合に、JACICサーバでの検証を行うか否か. 
        /// </summary>
        private bool isRemoteVerifyMojCertificate;

        /// <summary>
        /// 検証サーブレット名. 
        /// </summary>
        private string verifyServletName = "";

        /// <summary>
        /// JACICサーバでの検証を行うサーブレット.
        /// </summary>
        private System.Security.Policy.Url verifyServletUrl;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EbDocumentVerifier(EbUsefulEncryption argEncryption, ShareData argShareData)
        {
            encryption = argEncryption;
            shareData = argShareData;
            // Init also reads the environment, so construction throws EnvironmentException when
            // remote checking is enabled but no servlet name is set.
            Init(SignerAny);
        }

        /// <summary>
        /// Keeps only the two role constants and maps any other value to SignerAny; for example, 5
        /// becomes -1. The run state is cleared, so results from an earlier run are dropped, and
        /// the settings are read again.
        /// </summary>
        public void Init(int argSigner)
        {
            if (argSigner == SignerAccepter || argSigner == SignerOrder)
            {
                signer = argSigner;
            }
            else
            {
                signer = SignerAny;
            }
            result = false;
            exception = null;
            verifyCertResultList = new List<VerifyCertResult>();
            GetEnvironment();
        }

        /// <summary>
        /// 署名データの署名値を検証する. 
        /// </summary>
        public bool VerifySignedData(byte[] argSignedData)
        {
            // The outcome is stored as well as returned, because HasError reads the field to
            // choose the dialog heading.
            EbCryptoMessageSyntax verifyObject = encryption.GetCryptoMessageSyntax();
            result = verifyObject.VerifySignedData(argSignedData, null, false);
            return result;
        }

        /// <summary>
        /// XML署名要素を与えて、署名用証明書の失効状態等をチェックする. 
        /// </summary>
        public bool VerifyCert(System.Xml.XmlElement argSignatureElement, string argRandom)
        {
            bool resultBuff = false;
            VerifyCertResult verifyCertResult = null;
            Exception throwable = null;

            // The certificate comes from the signature element's Base64 X509Certificate text, and
            // its key length drives both the algorithm lookup and the two policy checks.
            X509Certificate2 cert = GetCertificate(argSignatureElement);

            int keyLength = EbAlgorithmUtils.GetKeyLength(cert);
            string algorithm = GetAlgorithm(argSignatureElement, keyLength);

            EbAlgorithmUtils algorithmUtils = shareData.GetAlgorithmUtils();
            Exception signatureAlgorithmThrowable = null;
            // A policy rejection does not stop verification; the exception is kept and stored on
            // the result so the dialog can mark the algorithm or key length as expired or not yet
            // valid.
            try
            {
                algorithmUtils.ValidateVerify(algorithm, keyLength);
            }
            catch (Exception e)
            {
                signatureAlgorithmThrowable = e;
            }
            Exception keyLengthThrowable = null;
            try
            {
                // The key length is checked separately against the policy for RSA public-key
                // decryption.
                algorithmUtils.ValidatePublicDecrypt("RSA", keyLength);
            }
            catch (Exception e)
            {
                keyLengthThrowable = e;
            }
            // The server decides only when remote checking is enabled and the profile identifies
            // the certificate as an MOJ certificate; every other certificate is checked locally.
            if (isRemoteVerifyMojCertificate && EbCertificateProfile.IsMojCertificate(cert))
            {
                verifyCertResult = CallVerifyServlet(cert, argRandom);
                resultBuff = verifyCertResult.GetResult();
                Exception servletThrowable = verifyCertResult.GetThrowable();
                if (servletThrowable != null)
                {
                    throwable = servletThrowable;
                }
            }
            else
            {
                try
                {
                    // If the local check throws, resultBuff stays false and the exception is kept
                    // for the result and for rethrowing.
                    resultBuff = encryption.VerifyCert(cert.RawData);
                }
                catch (Exception e)
                {
                    throwable = e;
                }
                verifyCertResult = new VerifyCertResult(resultBuff, throwable, cert);
            }
            // The algorithm details are attached on both paths, so every recorded result can be
            // reported the same way.
            verifyCertResult.SetSignatureAlgorithm(algorithm);
            verifyCertResult.SetSignatureAlgorithmThrowable(signatureAlgorithmThrowable);
            verifyCertResult.SetKeyLengthThrowable(keyLengthThrowable);
            // The result is added before any rethrow, so ShowDialog still lists a certificate
            // whose check failed.
            verifyCertResultList.Add(verifyCertResult);
            if (throwable != null)
            {
                // On the remote path this is either the call's own exception or a message-less
                // Exception meaning the server answered false, so a negative remote verdict also
                // reaches the caller as an exception.
                throw throwable;
            }
            return resultBuff;
        }

        /// <summary>
        /// 署名結果を応答画面に表示する.
        /// </summary>
        public void ShowDialog(ShareData argShareData)
        {
            // Builds one message per recorded certificate, in the order VerifyCert was called.
            string[] messages = new string[verifyCertResultList.Count];
            for (int i = 0; i < verifyCertResultList.Count; i++)
            {
                messages[i] = GetResultMessage(i);
            }
            // With no certificates recorded, GetResultMessage(0) is still called; it skips the
            // certificate section because the list is empty, so the dialog shows only the heading
            // and any stored exception.
            if (messages.Length == 0)
            {
                messages = new string[1];
                messages[0] = GetResultMessage(0);
            }
            EbVerifyDialog verifyDialog = new EbVerifyDialog(argShareData);
            verifyDialog.SetMessages(messages);
            // Kept above other windows; ShowDialog is modal and returns only when the dialog is
            // closed.
            verifyDialog.TopMost = true;
            verifyDialog.ShowDialog();
        }

        /// <summary>
        /// 公的個人認証証明書の場合に、JACICサーバでの検証を行うか否かを返す. 
        /// </summary>
        public bool IsRemoteVerifyMojCertificate()
        {
            return isRemoteVerifyMojCertificate;
        }


        /// <summary>
        /// 検証サーブレットを呼び出して、検証結果を取得する. 
        /// </summary>
        internal VerifyCertResult CallVerifyServlet(X509Certificate2 argCert, string argRandom)
        {
            // The request is built as text and then parsed, so the random key must be valid XML
            // character content or CreateDocument fails before any call is made.
            StringBuilder param = new StringBuilder();
            param.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            param.Append("<verifyData>");
            param.Append("<randomKey>");
            param.Append(argRandom);
            param.Append("</randomKey>");
            var base64Cert = Encoder.Base64EncodeAsString(argCert.RawData);
            param.Append("<X509Certificate>");
            param.Append(base64Cert);
            param.Append("</X509Certificate>");
            param.Append("</verifyData>");
            XmlDocument paramDoc = XmlUtils.CreateDocument(param.ToString());

            var verifyServletUrlBuff = "";

            // The servlet address keeps the code base's scheme, host and port and replaces its
            // path with the servlet name. Uri.Port returns the scheme's default port when none is
            // given, so a port is always written; for example, https with no port yields ":443/"
            // followed by the name.
            Uri uri = new Uri(shareData.GetCodeBaseDecoded());
            verifyServletUrlBuff = uri.Scheme + "://" + uri.Host + ":" + uri.Port + "/" + verifyServletName;
            verifyServletUrl = new System.Security.Policy.Url(verifyServletUrlBuff);
            Exception throwable = null;
            String throwableMessage = null;
            XmlElement resultElement = null;
            bool result = false;
            try
            {
                EbServletCaller ebServletCaller = new EbServletCaller(verifyServletUrlBuff);
                // The cookie container for the code base host is passed so the request carries
                // that host's cookies.
                resultElement = ebServletCaller.SendXml(paramDoc, shareData.Req.GetCookieContainer(uri.Host)).DocumentElement;
                // Convert.ToBoolean accepts "true" or "false" in any case; any other text throws
                // FormatException, which the catch turns into a failed result.
                result = Convert.ToBoolean(XmlUtils.GetTextByTagName(resultElement, "result"));
                if (!result)
                {
                    // A server answer of false is recorded as a message-less Exception, and the
                    // server's own message text is stored separately for the dialog.
                    throwable = new Exception();
                    throwableMessage = XmlUtils.GetTextByTagName(resultElement, "message");
                }
            }
            catch (Exception e)
            {
                throwable = e;
            }
            // The certificate's result is the server's verdict, false when the call failed.
            VerifyCertResult verifyCertResult = new VerifyCertResult(result, throwable, argCert);
            // The message is null unless the server answered false.
            verifyCertResult.SetThrowableMessage(throwableMessage);
            return verifyCertResult;
        }

        /// <summary>
        /// 環境情報を取得する. 
        /// </summary>
        internal void GetEnvironment()
        {
            // Any failure while reading or parsing the remote-check flag, such as a value other
            // than true or false, falls back to local checking.
            string isRemoteVerifyMojCertificateBuff = null;
            try
            {
                isRemoteVerifyMojCertificateBuff = shareData.GetEnvironmentDataAccess().GetEnvironment(
                        EnvKeyRemoteVerifyMojCertificate, "false");
                isRemoteVerifyMojCertificate = Convert.ToBoolean(isRemoteVerifyMojCertificateBuff);
            }
            catch (Exception)
            {
                DebugPrintln("環境情報の取得に失敗しましたので既定値（false）を採用");
                isRemoteVerifyMojCertificate = false;
            }
            // The servlet name is needed only for remote checking, so it is not read otherwise.
            if (!isRemoteVerifyMojCertificate)
            {
                return;
            }
            // This local shadows the field, which changes only when a non-empty name is found.
            var verifyServletName = shareData.GetEnvironmentDataAccess().GetEnvironment(EnvKeyVerifyServletName);

            if (verifyServletName != null && verifyServletName.Length > 0)
            {
                this.verifyServletName = verifyServletName;
                return;
            }
            // Remote checking is enabled but unusable, so Init, and therefore the constructor,
            // fails.
            throw new EnvironmentException("検証サーブレット名が設定されていません。", ClassName,
                    EnvironmentException.ErrorNeedParameterUndefinedOrInvalid);
        }

        /// <summary>
        /// デバッグ出力を行う. 
        /// </summary>
        internal void DebugPrintln(string argMessage)
        {
            // DEBUG_MODE is read again on every call. Logging happens only for "true" in any case,
            // and a failed lookup counts as off.
            String value = null;
            try
            {
                value = shareData.GetEnvironmentDataAccess().GetEnvironment("DEBUG_MODE", "false");
            }
            catch (Exception)
            {
                value = "false";
            }
            if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                logger.Info(argMessage);
            }
        }


        /// <summary>
        /// XML署名要素にセットされている署名用証明書を取得する.
        /// </summary>
        private X509Certificate2 GetCertificate(XmlElement argSignatureElement)
        {
            string base64 = XmlUtils.GetTextByTagName(
                argSignatureElement, "X509Certificate");
            X509Certificate2 cert = new X509Certificate2(Encoder.Base64Decode(base64));
            return cert;
        }
        /// <summary>
        /// XML署名要素または、デフォルトで署名アルゴリズムを決定する. 
        /// </summary>
        private string GetAlgorithm(XmlElement argSignatureElement, int argKeyLength)
        {
            // The SignatureMethod element's Algorithm attribute is mapped together with the key
            // length to an EbAlgorithm, whose name is returned.
            XmlElement signatureMethodElement = XmlUtils.SeekElementByTagName(
                argSignatureElement, "SignatureMethod");
            string xmlString = signatureMethodElement.GetAttribute("Algorithm");
            EbAlgorithm algorithm = shareData.GetAlgorithmUtils().GetAlgorithmByXmlString(
                xmlString, argKeyLength);
            return algorithm.GetAlgorithm();
        }

        /// <summary>
        /// 報告メッセージを作成する. 
        /// </summary>
        private string GetResultMessage(int argIndex)
        {
            // The heading comes from HasError over the whole run, not from this certificate, so
            // every message in one dialog has the same heading.
            StringBuilder buff = new StringBuilder();
            if (HasError())
            {
                buff.Append("署名検証失敗");
            }
            else
            {
                buff.Append("署名検証成功");
            }
            buff.Append(LineSeparator);
            buff.Append(LineSeparator);
            if (exception != null)
            {
                buff.Append(VerifyCertResult.CreateThrowableMessage(exception));
                buff.Append(LineSeparator);
                buff.Append(LineSeparator);
            }
            if (verifyCertResultList.Count != 0)
            {
                // argIndex must be a valid index here; ShowDialog passes 0 to Count-1, or 0 only
                // when the list is empty and this block is skipped.
                VerifyCertResult verifyCertResult = verifyCertResultList[argIndex];
                var throwable = verifyCertResult.GetThrowable();
                if (throwable != null)
                {
                    buff.Append(verifyCertResult.GetThrowableMessage());
                    buff.Append(LineSeparator);
                    buff.Append(LineSeparator);
                }

                // For example, the second of three certificates gets the header "[証明書(2/3)]".
                buff.Append("[証明書(" + (argIndex + 1) + "/" + verifyCertResultList.Count
                        + ")]" + LineSeparator);
                X509Certificate2 certificate = verifyCertResult.GetCertificate();
                buff.Append(ToString(certificate));
                buff.Append(LineSeparator);
                string expired = "【使用可能期間が過ぎています。】";
                string notYetValid = "【まだ使用可能ではありません。】";
                buff.Append("署名アルゴリズム：" + verifyCertResult.GetSignatureAlgorithm());
                Exception signatureAlgorithmThrowable = verifyCertResult.
                        GetSignatureAlgorithmThrowable();
                // Only the algorithm-policy exception decides the marker on the algorithm line.
                if (signatureAlgorithmThrowable is EbAlgorithmExpiredException)
                {
                    buff.Append(expired);
                }
                else if (signatureAlgorithmThrowable is EbAlgorithmNotYetValidException)
                {
                    buff.Append(notYetValid);
                }
                buff.Append(LineSeparator);
                int keyLength = EbAlgorithmUtils.GetKeyLength(certificate);
                buff.Append("鍵長：" + keyLength + " ビット");
                Exception keyLengthThrowable = verifyCertResult.GetKeyLengthThrowable();
                // Key-length exception types raised by the algorithm check take priority over
                // those from the RSA key-length check, and at most one marker is appended.
                if (signatureAlgorithmThrowable is EbKeyLengthExpiredException)
                {
                    buff.Append(expired);
                }
                else if (signatureAlgorithmThrowable is EbKeyLengthNotYetValidException)
                {
                    buff.Append(notYetValid);
                }
                else if (keyLengthThrowable is EbKeyLengthExpiredException)
                {
                    buff.Append(expired);
                }
                else if (keyLengthThrowable is EbKeyLengthNotYetValidException)
                {
                    buff.Append(notYetValid);
                }
                buff.Append(LineSeparator);
            }
            return buff.ToString();
        }

        /// <summary>
        /// 証明書を文字列に変換する. 
        /// </summary>
        private string ToString(X509Certificate2 argCertificate)
        {
            // Serial number, issuer, validity period and subject, one field per line. A field the
            // profile returns as null leaves its label with an empty value.
            StringBuilder result = new StringBuilder();
            EbCertificateProfile certProfile = null;
            certProfile = EbCertificateProfile.GetInstance(argCertificate);

            result.Append("シリアル番号：");
            // The serial number is shown in decimal, from the serial bytes, and in its hexadecimal
            // string form.
            result.Append(new System.Numerics.BigInteger(argCertificate.GetSerialNumber()).ToString());
            result.Append("(10進) / ");
            result.Append(argCertificate.GetSerialNumberString());
            result.Append("(16進)");
            result.Append(LineSeparator);
            result.Append("発行者");
            result.Append(LineSeparator);
            string issuerCountryName = certProfile.GetCountryName();
            result.Append("   国：");
            if (issuerCountryName != null)
            {
                result.Append(issuerCountryName);
            }
            result.Append(LineSeparator);
            string organization = certProfile.GetOrganizationName();
            result.Append("   認証局会社名：");
            if (organization != null)
            {
                result.Append(organization);
            }
            result.Append(LineSeparator);

            List<string> certAuthorityInfoList = certProfile.GetOrganizationalUnitNameList();
            // Only the first issuer unit line carries the label; later lines are indented with
            // spaces so the values line up.
            for (int i = 0; i < certAuthorityInfoList.Count; i++)
            {
                if (i == 0)
                {
                    result.Append("   認証局情報：");
                }
                else
                {
                    result.Append("              ");
                }
                result.Append(certAuthorityInfoList[i]);
                result.Append(LineSeparator);
            }

            string dateFormat = "yyyy年MM月dd日 HH:mm:ss";
            result.Append("有効期限：");
            result.Append(DateUtils.Format(argCertificate.NotBefore, dateFormat));
            result.Append(" ～ ");
            result.Append(DateUtils.Format(argCertificate.NotAfter, dateFormat));
            result.Append(LineSeparator);
            result.Append("証明書所有者");
            result.Append(LineSeparator);
            string countryName = certProfile.GetSubjectCountryName();
            result.Append("   国：");
            if (countryName != null)
            {
                result.Append(countryName);
            }
            result.Append(LineSeparator);
            string corporateName = certProfile.GetSubjectCorporateName();
            result.Append("   組織名：");
            if (corporateName != null)
            {
                result.Append(corporateName);
            }
            result.Append(LineSeparator);
            IList<string> subjectCorporateUnitNameList = certProfile.GetSubjectCorporateUnitNameList();
            foreach (string subjectCorporateUnitName in subjectCorporateUnitNameList)
            {
                result.Append("          ");
                result.Append(subjectCorporateUnitName);
                result.Append(LineSeparator);
            }
            var commonName = certProfile.GetSubjectCommonName();
            result.Append("   職名 or 個人名：");
            if (commonName != null)
            {
                result.Append(commonName);
            }
            result.Append(LineSeparator);
            return result.ToString();
        }

        /// <summary>
        /// 処理中でエラーが起きているか否かを調べる. 
        /// </summary>
        private bool HasError()
        {
            // Any failure marks the whole run: the signed-data flag is false, an exception is
            // stored, or any certificate result is false or carries an exception. For example,
            // with VerifySignedData true and two certificates where only the second has an
            // exception, this returns true.
            if (!result || exception != null)
            {
                return true;
            }
            foreach (VerifyCertResult verifyCertResult in verifyCertResultList)
            {
                if (!verifyCertResult.GetResult() || verifyCertResult.GetThrowable() != null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

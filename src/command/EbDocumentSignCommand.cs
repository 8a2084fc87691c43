/*
 * Provides document signing and signature verification commands. Each command reads its input from
 * a ShareData request's argument array and answers with a StringValue or BooleanValue that echoes
 * those arguments and the request's callback. The public entry points pick a certificate-checking
 * flag and forward to internal workers. SignDocument decodes args[0] and signs it, while the
 * verify workers decode args[0] or load it from a local file, then run either Verify or
 * ShowVerifyResult, which drives an EbDocumentVerifier, the IC card access window, a result dialog
 * and SaveCert. The isSmallGoods field is the one piece of state shared between calls:
 * SignDocument sets it and the Sign override reads it. Failures surface as AppsRuntimeException
 * built with class code 003 plus method, point and cause codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.xml;
using jp.or.telredor.ebidfw.relay.command;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.relay.util;
using jp.co.caltetix.ome.component.utility;
using log4net;

namespace jp.or.telredor.ebidfw.relay.command
{
    /// <summary>
    /// Command class whose public methods each take a ShareData request. The internal overloads
    /// carry the work, and the Sign override replaces the base signing step when isSmallGoods is
    /// set.
    /// </summary>
    public class EbDocumentSignCommand : EbDefaultCommand
    {
        /// <summary>
        /// Produces the method codes placed in exceptions. Each caller passes its own name plus a
        /// Type array mirroring its parameter list, so overloads such as VerifyDocument(ShareData)
        /// and VerifyDocument(ShareData, bool) get distinct codes.
        /// </summary>
        private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(EbDocumentSignCommand));

        /// <summary>
        /// Prefix for the DebugPrintln lines written by this class.
        /// </summary>
        private static readonly string ClassName = "EbDocumentSignCommand";

        /// <summary>
        /// Only printed by Init, next to the class name.
        /// </summary>
        private static readonly string Version = "2.1";

        /// <summary>
        /// Class code set on every exception factory in this class. It is combined with method,
        /// point and cause codes to locate where a failure arose.
        /// </summary>
        private static readonly string ClassCode = "003";

        /// <summary>
        /// Used only by ShowVerifyResult. It logs exceptions from signature and certificate checks
        /// that are turned into a false result instead of being thrown.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by SignDocument from args[2] on each call and read by the Sign override. It keeps
        /// its last value on this instance until the next SignDocument call.
        /// </summary>
        private bool isSmallGoods = false;

        /// <summary>
        /// Calls base.Init before anything else, then writes the class name and Version to the
        /// debug output.
        /// </summary>
        public override void Init(ShareData argShareData)
        {
            base.Init(argShareData);
            
            DebugPrintln(ClassName + " Ver " + Version);
        }

        /// <summary>
        /// 文書署名値の検証を行い、署名された文書内の署名者の証明書をＰＣに登録します（検証結果はダイアログで表示します）。
        /// </summary>
        /// <param name="argShareData"> 処理継続に必要な情報です。argsに以下の情報を記載してください。
        /// <UL><LI> args[ 0] ・・・ 署名値付きXML文書(Base64エンコード文字列)</LI></UL></param>
        /// <returns> 実行結果です。実行結果が正常の場合は、retに以下の値が設定されます（UI表示が使用された場合以下の値しかない）。
        /// <UL><LI> ret[ 0] ・・・ <CODE>true</CODE></LI></UL></returns>
        public BooleanValue VerifyDocument(ShareData argShareData)
        {
            // Forwards with argVerifyCert true. The internal overload requires two or three
            // arguments, even though only args[0] is documented above.
            return this.VerifyDocument(argShareData, true);
        }

        /// <summary>
        /// 文書署名値の検証を行いますが、引数がXML格納場所になっているファイルのファイル名となっている点が異なるメソッドです。
        /// </summary>
        /// <param name="argShareData"> 処理継続に必要な情報です。argsに以下の情報を記載してください。
        /// <UL><LI> args[ 0] ・・・ 署名値付きXMLファイル名</LI></UL></param>
        /// <returns> 実行結果です。実行結果が正常の場合は、retに以下の値が設定されます。
        /// <UL><LI> ret[ 0] ・・・ <CODE>true</CODE></LI></UL></returns>
        public BooleanValue VerifyLocalDocument(ShareData argShareData)
        {
            // Passes the same flag as VerifyDocument, but the worker treats args[0] as a file name
            // read through EbLocalDocument rather than an encoded string.
            return this.VerifyLocalDocument(argShareData, true);
        }

        /// <summary>
        /// 文書署名値の検証を行い、署名者の証明書をＰＣに登録します（結果はダイアログで表示します）。
        /// </summary>
        /// <param name="argShareData"> 処理継続に必要な情報です。argsに以下の情報を記載してください。
        /// <UL><LI> args[ 0] ・・・ 署名値付きXML文書(Base64エンコード文字列)</LI></UL></param>
        /// <returns> 実行結果です。実行結果が正常の場合は、retに以下の値が設定されます（UI表示が使用された場合以下の値しかない）。
        /// <UL><LI> ret[ 0] ・・・ <CODE>true</CODE></LI></UL></returns>
        public BooleanValue SimpleVerifyDocument(ShareData argShareData)
        {
            // Differs from VerifyDocument only in passing argVerifyCert false.
            return this.VerifyDocument(argShareData, false);
        }

        /// <summary>
        /// 文書署名値の検証を行います署名者の証明書をＰＣに登録しない場合は、
        /// ダイアログを表示せずにエラー終了します。
        /// </summary>
        /// <param name="argShareData"> 処理継続に必要な情報です。argsに以下の情報を記載してください。
        /// <UL><LI> args[ 0] ・・・ 署名値付きXML文書(Base64エンコード文字列)</LI></UL></param>
        /// <returns> 実行結果です。実行結果が正常の場合は、retに以下の値が設定されます（UI表示が使用された場合以下の値しかない）。
        /// <UL><LI> ret[ 0] ・・・ <CODE>true</CODE></LI></UL></returns>
        public BooleanValue VerifyDocument2(ShareData argShareData)
        {
            // The only entry to VerifyDocument2, and it always passes argVerifyCert true.
            return this.VerifyDocument2(argShareData, true);
        }

        /// <summary>
        /// 文書署名値の検証を行いますが、引数がXML格納場所になっているファイルのファイル名となっている点が異なるメソッドです。
        /// 署名者証明書の検証は行いません。
        /// </summary>
        /// <param name="argShareData"> 処理継続に必要な情報です。argsに以下の情報を記載してください。
        /// <UL><LI> args[ 0] ・・・ 署名値付きXMLファイル名</LI></UL></param>
        /// <returns> 実行結果です。実行結果が正常の場合は、retに以下の値が設定されます。
        /// <UL><LI> ret[ 0] ・・・ <CODE>true</CODE></LI></UL></returns>
        public BooleanValue SimpleVerifyLocalDocument(ShareData argShareData)
        {
            // Differs from VerifyLocalDocument only in passing argVerifyCert false.
            return this.VerifyLocalDocument(argShareData, false);
        }

        /// <summary>
        /// 文書に署名を行い、署名値付きXML文書を返します。
        /// </summary>
        /// <param name="argShareData"> 処理継続に必要な情報です。argsに以下の情報を記載してください。
        /// <UL><LI> args[ 0] ・・・ 署名対象XML文書(Base64エンコード文字列)</LI>
        /// <LI> args[ 2] ・・・ "true"の場合は署名を行わずに文書を格納します</LI></UL></param>
        /// <returns> 実行結果です。実行結果が正常の場合は、retに以下の値が設定されます。
        /// <UL><LI> ret[ 0] ・・・ 署名値付きXML文書(エンコード文字列)</LI></UL></returns>
        public StringValue SignDocument(ShareData argShareData)
        {
            // Mirrors this method's parameter list for methodCodeFactory.GetCode.
            var argTypes = new Type[] { typeof(ShareData) };
            var methodName = "SignDocument";

            // Exactly three arguments are required, although only args[0] and args[2] are read. A
            // null or differently sized array fails with point 01 before any console is opened.
            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 3)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("01");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exFactory.CreateAppsRuntimeException();
            }
            // The match ignores case, so "TRUE" or "True" enable the unsigned path, while null or
            // any other text such as "yes" leaves it false. The flag has to be set here, before
            // Sign runs below.
            this.isSmallGoods = argShareData.Req.GetArgs()[2] != null
                && argShareData.Req.GetArgs()[2].ToLower() == "true";

            try
            {
                var result = new StringValue();
                // Opened inside the try, so the finally's CloseConsole runs on every outcome past
                // the argument check.
                this.OpenConsole("文書に署名を行います");
                this.PrintConsole("文書署名開始");
                string signingElement = null;
                byte[] signedBytes = null;

                signingElement = argShareData.Req.GetArgs()[0];

                // args[0] goes through Decode; an exception there is wrapped by the generic
                // handler as point 04.
                var decSigningElement = this.Decode(signingElement);

                // Signs the decoded bytes as XML; isSmallGoods was set just above for the Sign
                // override below to read.
                signedBytes = this.Sign(decSigningElement, argShareData, SignTypeXml);  
                // A null return is reported as point 03. The cause code depends on GetStatus, so a
                // cancelled PIN dialog is told apart from any other null result.
                if (signedBytes == null)
                {
                    var exFactory = new AppsExceptionFactory();
                    exFactory.SetClassCode(ClassCode);
                    exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                    exFactory.SetPointCode("03");
                    exFactory.SetCauseCode(this.GetStatus() == EbDefaultCommand.StatusPinDialogCancel
                        ? AppsExceptionFactory.ErrorCodeCancelPinDialog
                        : AppsExceptionFactory.ErrorCodeSignedbytesIsNull);
                    throw exFactory.CreateAppsRuntimeException();
                }
                this.DebugPrintln(ClassName + " XML署名値が正しく取得されました。");
                this.DebugPrintln(ClassName + " signedBytes is not null");
                this.DebugPrintln(ClassName + " signedBytes.Length = " + signedBytes.Length);
                // The signed bytes are re-encoded with Encode and returned as ret[0].
                var encSigningElement = this.Encode(signedBytes);
                this.PrintConsole("署名値をページに設定");
                // The response carries the request's own args and callback back unchanged,
                // alongside the encoded result.
                result.SetArgs(argShareData.Req.GetArgs());
                result.SetCallback(argShareData.Req.GetCallback());
                result.SetRet(encSigningElement);
                this.PrintConsole("署名完了");

                return result;

            }
            catch (AppsRuntimeException)
            {
                // Rethrown untouched so that codes from points 01 and 03, or from called methods,
                // survive. Only other exception types are wrapped, as point 04, with the original
                // attached as cause.
                throw;
            }
            catch (Exception ex)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("04");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exFactory.SetCause(ex);
                throw exFactory.CreateAppsRuntimeException();
            }
            finally
            {
                // Runs on success and failure alike once the try has been entered.
                this.CloseConsole();
            }
        }

        /// <summary>
        /// SimpleVerifyDocumentとVerifyDocumentはこのメソッドへの入口を提供しているに過ぎない。
        /// argVerifyCertがtrueの場合は署名者証明書の検証も行う。
        /// </summary>
        internal BooleanValue VerifyDocument(ShareData argShareData, bool argVerifyCert)
        {
            var argTypes = new Type[] { typeof(ShareData), typeof(bool) };
            var methodName = "VerifyDocument";

            // Accepts two or three arguments: args[0] is the encoded document, args[1] is not read
            // here, and an optional args[2] is passed along as random. Any other count fails with
            // point 01.
            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length < 2 || argShareData.Req.GetArgs().Length > 3)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("01");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exFactory.CreateAppsRuntimeException();
            }

            // Unlike SignDocument, the console is opened before the try block, so the finally
            // closes it for everything from Decode onward.
            this.OpenConsole("署名検証を行います");
            this.PrintConsole("署名検証開始");
            this.PrintConsole(this.GetVerifyCertMessage(argVerifyCert));

            string document = argShareData.Req.GetArgs()[0];
            // Stays null when there are two arguments, and Verify then receives null.
            string random = null;
            if (argShareData.Req.GetArgs().Length == 3)
            {
                random = argShareData.Req.GetArgs()[2];
            }

            try
            {
                var result = new BooleanValue();
                result.SetArgs(argShareData.Req.GetArgs());
                result.SetCallback(argShareData.Req.GetCallback());
                // Starts as false, but a failed check throws rather than returning it, so callers
                // only ever receive true in ret.
                result.SetRet(false);

                var doc = this.Decode(document);

                // Plain verification through Verify, with no dialog shown by this method. A false
                // result becomes point 03 with ErrorCodeFailedVerify.
                if (!this.Verify(doc, argShareData, argVerifyCert, random))
                {
                    var exFactory = new AppsExceptionFactory();
                    exFactory.SetClassCode(ClassCode);
                    exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                    exFactory.SetPointCode("03");
                    exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedVerify);
                    throw exFactory.CreateAppsRuntimeException();
                }

                result.SetRet(true);
                this.PrintConsole("署名検証が正常に終了");
                return result;
            }
            catch (AppsRuntimeException)
            {
                // Keeps codes from point 03 or from Verify intact; other exceptions become point
                // 04.
                throw;
            }
            catch (Exception ex)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("04");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exFactory.SetCause(ex);
                throw exFactory.CreateAppsRuntimeException();
            }
            finally
            {
                this.CloseConsole();
            }
        }

        /// <summary>
        /// VerifyDocument2はこのメソッドへの入口を提供しているに過ぎない。
        /// 検証結果はダイアログで表示し、検証に失敗した場合はエラーダイアログを表示せずにエラー終了する。
        /// </summary>
        internal BooleanValue VerifyDocument2(ShareData argShareData, bool argVerifyCert)
        {
            var argTypes = new Type[] { typeof(ShareData), typeof(bool) };
            var methodName = "VerifyDocument2";

            // Same two-or-three argument rule as VerifyDocument, checked before the try so that
            // point 01 exits without opening a console.
            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length < 2 ||
                argShareData.Req.GetArgs().Length > 3)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("01");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exFactory.CreateAppsRuntimeException();
            }
            try
            {
                var result = new BooleanValue();
                result.SetArgs(argShareData.Req.GetArgs());
                result.SetCallback(argShareData.Req.GetCallback());
                result.SetRet(false);

                // Here the console is opened inside the try, unlike in VerifyDocument.
                this.OpenConsole("署名検証を行います");
                this.PrintConsole("署名検証開始");
                this.PrintConsole(this.GetVerifyCertMessage(argVerifyCert));

                string document = argShareData.Req.GetArgs()[0];
                string random = null;
                if (argShareData.Req.GetArgs().Length == 3)
                {
                    random = argShareData.Req.GetArgs()[2];
                }
                this.DebugPrintln(ClassName + " verify2.....");
                this.DebugPrintln(ClassName + " " + this.GetVerifyCertMessage(argVerifyCert));

                var doc = this.Decode(document);
                // ShowVerifyResult has already shown the verifier dialog when it returns false.
                // That is why the exception below is created with SetShowFlag(false).
                if (!this.ShowVerifyResult(doc, argShareData, argVerifyCert, random))
                {
                    var exFactory = new AppsExceptionFactory();
                    exFactory.SetClassCode(ClassCode);
                    exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                    exFactory.SetPointCode("03");
                    exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedVerify);
                    exFactory.SetShowFlag(false);
                    throw exFactory.CreateAppsRuntimeException();
                }
                result.SetRet(true);
                this.PrintConsole("署名検証が正常に終了");
                return result;
            }
            catch (AppsRuntimeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("04");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exFactory.SetCause(ex);
                throw exFactory.CreateAppsRuntimeException();
            }
            finally
            {
                this.CloseConsole();
            }
        }

        /// <summary>
        /// SimpleVerifyLocalDocumentとVerifyLocalDocumentはこのメソッドへの入口を提供しているに過ぎない。
        /// 検証に失敗した場合はエラーダイアログを表示せずにエラー終了する。
        /// </summary>
        internal BooleanValue VerifyLocalDocument(ShareData argShareData, bool argVerifyCert)
        {
            var argTypes = new Type[] { typeof(ShareData), typeof(bool) };
            var methodName = "VerifyLocalDocument";

            // Same argument rule as the other verify workers; args[0] must be a file name here.
            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length < 2 || argShareData.Req.GetArgs().Length > 3)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("01");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exFactory.CreateAppsRuntimeException();
            }
            try
            {

                this.OpenConsole("署名検証を行います");
                this.PrintConsole("署名検証開始");
                this.PrintConsole(this.GetVerifyCertMessage(argVerifyCert));

                // doc stays null only until the constructor below succeeds, because any failure
                // there throws.
                EbLocalDocument doc = null;
                string random = null;

                if (argShareData.Req.GetArgs().Length == 3)
                {
                    random = argShareData.Req.GetArgs()[2];
                }
                var result = new BooleanValue();
                result.SetArgs(argShareData.Req.GetArgs());
                result.SetCallback(argShareData.Req.GetCallback());
                result.SetRet(false);

                try
                {
                    // Construction failures are classified below by exception type.
                    doc = new EbLocalDocument(argShareData.Req.GetArgs()[0]);
                }
                catch (Exception ex)
                {
                    string exCode = null;
                    // This is an exact type comparison. Only a FileNotFoundException itself maps
                    // to ErrorCodeLocalFileNotFound; everything else, including
                    // DirectoryNotFoundException, maps to ErrorCodeFailedToGetLocalFile. The
                    // original exception is not attached as the cause.
                    if (ex.GetType().Equals(typeof(System.IO.FileNotFoundException)))
                    {
                        exCode = AppsExceptionFactory.ErrorCodeLocalFileNotFound;
                    }
                    else
                    {
                        exCode = AppsExceptionFactory.ErrorCodeFailedToGetLocalFile;
                    }
                    var exFactory = new AppsExceptionFactory();
                    exFactory.SetErrorLevel(AppsExceptionFactory.ErrorLevelError);
                    exFactory.SetClassCode(ClassCode);
                    exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                    exFactory.SetPointCode("02");
                    exFactory.SetCauseCode(exCode);
                    throw exFactory.CreateAppsRuntimeException();
                }
                byte[] localDoc = null;
                try
                {
                    this.DebugPrintln(ClassName + " VerifyLocalDocument.....");
                    this.DebugPrintln(ClassName + " " + this.GetVerifyCertMessage(argVerifyCert));
                    // Reads the signed content from the local document, then passes it through
                    // AppendXmlHeader before verification. A failure in either step, other than an
                    // AppsRuntimeException, becomes point 03 with ErrorCodeFailedToGetXmlDocument.
                    localDoc = doc.GetSignedDocument();
                    localDoc = AppendXmlHeader(localDoc);
                }
                catch (AppsRuntimeException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var exFactory = new AppsExceptionFactory();
                    exFactory.SetClassCode(ClassCode);
                    exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                    exFactory.SetPointCode("03");
                    exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToGetXmlDocument);
                    exFactory.SetCause(ex);
                    throw exFactory.CreateAppsRuntimeException();
                }

                // Follows the same dialog-then-silent-exception pattern as VerifyDocument2, but
                // reports point 04 with ErrorCodeFailedVerifyForLocal.
                if (!ShowVerifyResult(localDoc, argShareData, argVerifyCert, random))
                {
                    var exFactory = new AppsExceptionFactory();
                    exFactory.SetClassCode(ClassCode);
                    exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                    exFactory.SetPointCode("04");
                    exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedVerifyForLocal);
                    exFactory.SetShowFlag(false);
                    throw exFactory.CreateAppsRuntimeException();
                }

                result.SetRet(true);

                this.PrintConsole("署名検証が正常に終了");
                return result;

            }
            catch (AppsRuntimeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                // Point codes in this method run from 01 to 05, because the local file steps add
                // two more checks than VerifyDocument has.
                exFactory.SetPointCode("05");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exFactory.SetCause(ex);
                throw exFactory.CreateAppsRuntimeException();
            }
            finally
            {
                this.CloseConsole();
            }
        }

        /// <summary>
        /// Builds a seven-line text of a certificate's main fields, each a Japanese label followed
        /// by its value and "\n". A null certificate yields an empty string rather than an
        /// exception.
        /// </summary>
        internal string GetCertInfo4Display(X509Certificate2 cert)
        {
            var certInfo = "";

            if (cert != null)
            {
                var version = cert.Version;
                var serial = cert.SerialNumber;
                // SignatureAlgorithm.Value is the algorithm's OID in dotted form, not its friendly
                // name.
                var sigAlg = cert.SignatureAlgorithm.Value;
                var issuerName = cert.IssuerName.Name;
                var notBefore = cert.NotBefore;
                var notAfter = cert.NotAfter;
                var subject = cert.SubjectName.Name;
                var sb = new StringBuilder();
                // Year, month and day carry Japanese unit characters, and HH is a 24-hour clock.
                // The format is applied to NotBefore and NotAfter as X509Certificate2 returns
                // them, in local time.
                var dateformatStr = "yyyy年MM月dd日 HH:mm:ss";

                sb.Append("バージョン:");
                sb.Append(version);
                sb.Append("\n");
                sb.Append("シリアル番号:");
                sb.Append(serial);
                sb.Append("\n");
                sb.Append("署名アルゴリズム:");
                sb.Append(sigAlg);
                sb.Append("\n");
                sb.Append("発行者:");
                sb.Append(issuerName);
                sb.Append("\n");
                sb.Append("有効期間の開始:");
                sb.Append(notBefore.ToString(dateformatStr));
                sb.Append("\n");
                sb.Append("有効期間の終了:");
                sb.Append(notAfter.ToString(dateformatStr));
                sb.Append("\n");
                sb.Append("サブジェクト:");
                sb.Append(subject);
                sb.Append("\n");
                certInfo = sb.ToString();
            }

            return certInfo;
        }

        /// <summary>
        /// Combines document signature verification with optional checks of each signature element,
        /// shows the verifier's result dialog, saves a certificate and returns the combined
        /// outcome. Failures inside the individual checks lower the result to false instead of
        /// throwing, so the dialog and SaveCert still run.
        /// </summary>
        internal bool ShowVerifyResult(byte[] argDocument, ShareData argShareData, bool argVerifyCert,
            string random)
        {
            var argTypes = new Type[] { typeof(byte[]), typeof(ShareData), typeof(bool), typeof(string) };
            var methodName = "ShowVerifyResult";
            List<XmlElement> certlist = null;
            try
            {
                // Signature elements are collected first. A failure here is point 01 with
                // ErrorCodeFailedToGetCertlist, raised before the IC card window is opened.
                certlist = this.FindSignatureElement(argDocument);
            }
            catch (Exception ex)
            {
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("01");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToGetCertlist);
                exFactory.SetCause(ex);
                throw exFactory.CreateAppsRuntimeException();
            }
            try
            {
                // Stores into the inherited encryption member, which is also the source of the
                // certificate read below.
                encryption = argShareData.GetUsefulEncryption();
                var verifier = new EbDocumentVerifier(encryption, argShareData);
                verifier.Init(-1);
                // The window is closed both after the checks and in the finally, so it is shut on
                // every path that gets this far. On success, CloseIcCardAccessWindow therefore
                // runs twice.
                argShareData.OpenIcCardAccessWindow();
                // Read from encryption before any verification, and later handed to SaveCert
                // whatever the verification result.
                byte[] certificate = encryption.GetCertificate();

                bool result = false;
                try
                {
                    // An exception from VerifySignedData is logged and counted as false, so the
                    // dialog below still appears.
                    result = verifier.VerifySignedData(argDocument);
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = false;
                }

                // With argVerifyCert set, every element in certlist is checked, even after one has
                // failed. For example, a valid signature with two elements where the second
                // VerifyCert returns false gives false overall.
                if (argVerifyCert)
                {
                    foreach (var cert in certlist)
                    {
                        try
                        {
                            if (!verifier.VerifyCert(cert, random))
                            {
                                result = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex);
                            result = false;
                        }
                    }
                }
                // Closed before ShowDialog, so the card window is gone when the result dialog
                // appears.
                argShareData.CloseIcCardAccessWindow();

                // Shown whether result is true or false.
                verifier.ShowDialog(argShareData);

                // Runs after the dialog on every path that reaches here, even when result is
                // false.
                this.SaveCert(certificate, argShareData);

                return result;
            }
            catch (AppsRuntimeException)
            {
                throw;
            }
            catch (ComponentException cex)
            {
                // A ComponentException from the calls above is wrapped as point 02 with method
                // type TypeVerify, and no cause code is set.
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("02");
                exFactory.SetCause(cex);
                exFactory.SetMethodType(AppsExceptionFactory.TypeVerify);
                throw exFactory.CreateAppsRuntimeException();
            }
            catch (Exception e)
            {
                // Any other exception becomes point 03 with ErrorCodeUnknown.
                var exFactory = new AppsExceptionFactory();
                exFactory.SetClassCode(ClassCode);
                exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                exFactory.SetPointCode("03");
                exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exFactory.SetCause(e);
                throw exFactory.CreateAppsRuntimeException();
            }
            finally
            {
                // Runs even when FindSignatureElement failed, before the window was ever opened.
                argShareData.CloseIcCardAccessWindow();
            }
        }
        
        /// <summary>
        /// When isSmallGoods is false, this delegates to base.Sign with all arguments. When it is
        /// true, no signature is produced and the XML content is only wrapped.
        /// </summary>
        internal override byte[] Sign(byte[] argData, ShareData argShareData, int argSignType, String argId)
        {
            var argTypes = new Type[] { typeof(byte[]), typeof(ShareData), typeof(int), typeof(String) };
            var methodName = "Sign";
            byte[] signedBytes = null;
            
            if (isSmallGoods)
            {
                try
                {
                    String objectData = null;
                    // Only SignTypeXml is accepted on the unsigned path. Any other type throws
                    // point 01 with ErrorCodeFailedSpecifySignType, which the AppsRuntimeException
                    // catch below passes through unchanged.
                    if (argSignType == SignTypeXml)
                    {
                        // argData goes through XmlUtils.StripXmlHeader and is decoded with
                        // DefaultEnc, the same encoding used when the bytes are rebuilt below.
                        // argId is not used on this path.
                        objectData = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetString(
                            XmlUtils.StripXmlHeader(argData));
                    }
                    else
                    {
                        var exFactory = new AppsExceptionFactory();
                        exFactory.SetClassCode(ClassCode);
                        exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                        exFactory.SetPointCode("01");
                        exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedSpecifySignType);
                        throw exFactory.CreateAppsRuntimeException();
                    }

                    // Wraps the text as SignedDocument, then Object, behind a new declaration
                    // naming DefaultEnc. For input "<Doc/>", the output is that declaration
                    // followed by <SignedDocument><Object><Doc/></Object></SignedDocument>. The
                    // content is inserted as is, without escaping.
                    StringBuilder sb = new StringBuilder();
                    sb.Append("<?xml version=\"1.0\" encoding=\"" + EbDefaultCommand.DefaultEnc + "\" ?>");
                    sb.Append("<SignedDocument>");
                    sb.Append("<Object>");
                    sb.Append(objectData);
                    sb.Append("</Object>");
                    sb.Append("</SignedDocument>");

                    // Encoded with the same DefaultEnc named in the declaration, so the declared
                    // and actual encodings agree.
                    signedBytes = Encoding.GetEncoding(EbDefaultCommand.DefaultEnc).GetBytes(sb.ToString());
                }
                catch (AppsRuntimeException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Failures in stripping, decoding or encoding become point 02 with
                    // ErrorCodeUnknown.
                    var exFactory = new AppsExceptionFactory();
                    exFactory.SetClassCode(ClassCode);
                    exFactory.SetMethodCode(methodCodeFactory.GetCode(methodName, argTypes));
                    exFactory.SetPointCode("02");
                    exFactory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                    exFactory.SetCause(ex);
                    throw exFactory.CreateAppsRuntimeException();
                }
            }
            else
            {
                // Normal path: the result of base.Sign, null included, is returned as is, and
                // SignDocument reports null as point 03.
                signedBytes = base.Sign(argData, argShareData, argSignType, argId);
            }
            return signedBytes;
        }
    }
}

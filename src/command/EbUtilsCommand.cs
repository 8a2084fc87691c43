/*
 * Request commands built on EbZipCommand. Each public method reads string arguments from
 * ShareData.Req and does one job: reformatting a date, checking whether the IC card certificate
 * changed, zipping an upload with or without a signature, XML-signing a decoded document,
 * launching a viewer, showing a file picker, or writing a base64 chunk to a temporary directory.
 * Each returns a StringValue or BooleanValue that echoes the request's args and callback. Failures
 * become AppsRuntimeException, built from ClassCode, a method code looked up from the method name
 * and parameter types, a point code and a cause code. GetPackingBytes serves the callback ids that
 * UploadFiles passes to Zip. The file picker runs on its own STA thread and hands its result back
 * through instance fields that the caller polls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Web;
using System.Linq;
using System.Threading;
using jp.or.telredor.ebidfw.relay.util;
using jp.co.caltetix.ome.component.utility;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.common.utility;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.common.utility.crypto;

namespace jp.or.telredor.ebidfw.relay.command
{

    public class EbUtilsCommand : EbZipCommand
    {
        /// <summary>
        /// Program started by ShowLocalDocument. LoadShowApplicationName overwrites it only with a
        /// non-empty configured value, so a value it has loaded stays on this instance for later
        /// calls.
        /// </summary>
        internal String apName = "explorer.exe";

        /// <summary>
        /// Turns a method name plus its parameter type array into the method code used in every
        /// error this class raises.
        /// </summary>
        private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(EbUtilsCommand));
        /// <summary>
        /// Environment key read by LoadShowApplicationName to override apName.
        /// </summary>
        private readonly string EnvShowApplicationName = "EbUtilsCommand.STANDARD_SHOW_APPLICATION_NAME";

        private string fileName = "";

        /// <summary>
        /// Default output pattern for Wareki2seireki; only used when the request carries two
        /// arguments.
        /// </summary>
        public static readonly String SeirekiFormat = "yyyy/MM/dd H:m";

        /// <summary>
        /// Default output pattern for Seireki2wareki; with three request arguments the caller's
        /// pattern replaces it.
        /// </summary>
        public static readonly String WarekiFormat = "ggge年M月d日（ddd） H時m分";

        private static readonly String ClassName = "EbUtilsCommand";
        private static readonly String Version = "1.15";
        /// <summary>
        /// Class part of every error code raised here, paired with a per-method code and a point
        /// code.
        /// </summary>
        private static readonly String ClassCode = "010";

        public override void Init(ShareData argShareData)
        {
            base.Init(argShareData);
            // Logs the class name and Version after base initialization.
            DebugPrintln(ClassName + " Ver " + Version);
        }

        /// <summary>
        /// Packing callback keyed by the same ids UploadFiles hands to Zip. "checkSize" and
        /// "attachNoSign" return the bytes untouched, and "attach" signs them. Any other id throws
        /// with the callback-not-found cause.
        /// </summary>
        public override byte[] GetPackingBytes(string argCallBackId, byte[] argPackingBytes, string argPackingFileName, object argObject)
        {
            Type[] paramTypes = { typeof(string), typeof(byte[]), typeof(string), typeof(object) };
            string methodName = "GetPackingBytes";

            if (argCallBackId.Equals("checkSize") || argCallBackId.Equals("attachNoSign"))
            {
                return argPackingBytes;
            }
            else if (argCallBackId.Equals("attach"))
            {
                // argObject must be the ShareData, because the cast fails for any other type; the
                // file name goes to Sign along with SignTypeXmlOriginal.
                return Sign(argPackingBytes, (ShareData)argObject, SignTypeXmlOriginal, argPackingFileName);
            }
            else
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeCallbackIdNotFound);
                throw factory.CreateAppsRuntimeException();
            }
        }

        // 外部アプリケーションの名前を環境設定ファイルから読み込みます
        internal void LoadShowApplicationName(string argKey, ShareData argShareData)
        {
            try
            {
                string name = argShareData.GetEnvironmentDataAccess().GetEnvironment(argKey);
                // Null and empty are treated the same, both keeping the current apName.
                if (name != null && name.Length > 0)
                {
                    apName = name;
                }
                else
                {
                    DebugPrintln(
                        "環境設定ファイルに " + argKey + " が設定されていないので既定値（" + apName + "）を採用");
                }
            }
            catch (EnvironmentException)
            {
                DebugPrintln(
                    "環境情報の取得に失敗しましたので既定値（" + apName + "）を採用");
            }
        }

        public StringValue Seireki2wareki(ShareData argShareData)
        {
            return ChangeFormatDateTime(WarekiFormat, argShareData);
        }

        public StringValue Wareki2seireki(ShareData argShareData)
        {
            return ChangeFormatDateTime(SeirekiFormat, argShareData);
        }

        /// <summary>
        /// Expects the time string in args[0]. With exactly three arguments args[1] is the output
        /// pattern; with two, argDefaultPattern is used and the second argument is not read. Any
        /// other count, or null args, throws a wrong-parameter-number error at point 01.
        /// </summary>
        internal StringValue ChangeFormatDateTime(String argDefaultPattern, ShareData argShareData)
        {
            Type[] paramTypes = { typeof(string), typeof(ShareData) };
            string methodName = "ChangeFormatDateTime";

            if (argShareData.Req.GetArgs() == null
                || (!(argShareData.Req.GetArgs().Length == 2)
                    && !(argShareData.Req.GetArgs().Length == 3)))
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw factory.CreateAppsRuntimeException();
            }

            string strTime = argShareData.Req.GetArgs()[0];
            string strPattern = argDefaultPattern;
            if (argShareData.Req.GetArgs().Length == 3)
            {
                strPattern = argShareData.Req.GetArgs()[1];
            }
            DebugPrintln("strPattern : " + strPattern);
            String strReturn = "";

            try
            {
                // A parse or format failure is only logged, and strReturn stays "", so the caller
                // gets an empty result instead of an exception.
                DateTime dateTime = DateUtils.ParseTimeDate(strTime);
                strReturn = DateUtils.Format(dateTime, strPattern);
                DebugPrintln("strReturn : " + strReturn);
            }
            catch (Exception ex)
            {
                PrintMessage(ex.Message, ex);
            }
            StringValue stringValue = new StringValue();
            stringValue.SetRet(strReturn);
            stringValue.SetArgs(argShareData.Req.GetArgs());
            stringValue.SetCallback(argShareData.Req.GetCallback());
            return stringValue;
        }

        /// <summary>
        /// Returns true when the card's certificate can't be trusted to be the cached one: there is
        /// no cached certificate, the card read throws ComponentException, or the card returns
        /// different bytes. The single required argument is checked for count only. A true result
        /// clears the cached PIN, the last certificate and the local key pair.
        /// </summary>
        public BooleanValue IsIcCardChanged(ShareData argShareData)
        {
            Type[] paramTypes = { typeof(ShareData) };
            string methodName = "IsIcCardChanged";

            if (argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 1)
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw factory.CreateAppsRuntimeException();
            }

            bool ret = false;
            try
            {
                if (argShareData.GetCachedCert() != null)
                {
                    // The cached certificate is copied before the card is read, and the comparison
                    // below is made against that copy.
                    byte[] lastCert = (byte[])argShareData.GetCachedCert().Clone();
                    byte[] cert = null;

                    try
                    {
                        EbUsefulEncryption usefulEncryption = argShareData.GetUsefulEncryption();
                        // The cached PIN is set before the access window opens and GetCertificate
                        // runs.
                        usefulEncryption.SetPin(argShareData.GetCachedPinNo());
                        argShareData.OpenIcCardAccessWindow();
                        cert = usefulEncryption.GetCertificate();
                    }
                    catch (ComponentException ex)
                    {
                        PrintMessage("ex = " + ex.GetDetailException().Message, ex);
                        // A card that can't be read counts as changed, and cert stays null, so the
                        // comparison below is skipped.
                        ret = true;
                    }

                    // SequenceEqual compares byte by byte. A successful read with identical bytes
                    // leaves ret false, and so does a read that returns null without throwing.
                    if (cert != null && !lastCert.SequenceEqual(cert))
                    {
                        ret = true;
                        System.Security.Cryptography.X509Certificates.X509Certificate2 usefulCert =
                              new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
                        // The new certificate is saved even though the cached PIN and certificate
                        // are cleared just below.
                        argShareData.SaveCert(usefulCert);
                    }
                }
                else
                {
                    ret = true;
                }

                if (ret)
                {
                    argShareData.ClearPinNo();
                    argShareData.ClearLastCert();

                    DebugPrintln("アプレット内署名[公開鍵削除]............");
                    // Stores the applet-local encryption object in appletLocalEncryptionUtils,
                    // then drops its key pair so a later signature must build a new one.
                    appletLocalEncryptionUtils = argShareData.ExecGetAppletLocalEncryption();
                    appletLocalEncryptionUtils.ClearKeyPair();
                }
            }
            catch (AppsRuntimeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
                factory.SetPointCode("02");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ex);
                throw factory.CreateAppsRuntimeException();
            }
            finally
            {
                // Runs on every path, including the one where no cached certificate existed and no
                // window was opened.
                argShareData.CloseIcCardAccessWindow();
            }

            BooleanValue booleanValue = new BooleanValue();
            booleanValue.SetRet(ret);
            booleanValue.SetArgs(argShareData.Req.GetArgs());
            booleanValue.SetCallback(argShareData.Req.GetCallback());
            return booleanValue;
        }

        public StringValue UploadFiles(ShareData argShareData)
        {
            return UploadFiles(argShareData, true);
        }

        public StringValue UploadFilesNoSign(ShareData argShareData)
        {
            return UploadFiles(argShareData, false);
        }

        /// <summary>
        /// Zips the file named in args[0] through Zip. The "attach" id gives a signed package and
        /// "attachNoSign" an unsigned one, matching the branches of GetPackingBytes. The argument
        /// count is not checked, so missing args surface as a wrapped unknown error at point 01.
        /// </summary>
        internal StringValue UploadFiles(
                  ShareData argShareData, bool argSign)
        {
            Type[] paramTypes = { typeof(ShareData), typeof(Boolean) };
            string methodName = "UploadFiles";

            string strCallBackId = null;
            MemoryStream stream = null;
            StringValue returnValue = new StringValue();
            returnValue.SetArgs(argShareData.Req.GetArgs());
            returnValue.SetCallback(argShareData.Req.GetCallback());
            // Starts as "" so an early return, when Zip yields null, still gives the caller an
            // empty result.
            returnValue.SetRet("");

            try
            {
                if (argSign)
                {
                    OpenConsole("ファイルアップロード処理(署名あり)を行います。");
                }
                else
                {
                    OpenConsole("ファイルアップロード処理(署名なし)を行います。");
                }

                string strUploadFile = argShareData.Req.GetArgs()[0];
                DebugPrintln(ClassName + " 添付ファイル名[" + strUploadFile + "]");

                if (argSign)
                {
                    strCallBackId = "attach";
                }
                else
                {
                    strCallBackId = "attachNoSign";
                }

                // ErrorTypeStop is the error mode handed to Zip. A null result means Zip produced
                // no package, and the method returns the empty result.
                EbZipFileHelper zipFile = Zip(
                        strCallBackId, strUploadFile, returnValue,
                        argShareData, EbZipCommand.ErrorTypeStop);

                if (zipFile == null)
                {
                    return returnValue;
                }

                stream = new MemoryStream();

                // Builds a UTF-8 envelope whose body is the encoded zip bytes, then encodes the
                // whole envelope again. The result is an encoded wrapper around an encoded zip.
                stream.Write(System.Text.Encoding.UTF8.GetBytes("<eBidUploadFiles>"), 0, System.Text.Encoding.UTF8.GetBytes("<eBidUploadFiles>").Length);
                stream.Write(System.Text.Encoding.UTF8.GetBytes(Encode(zipFile.GetZipBytes())), 0, System.Text.Encoding.UTF8.GetBytes(Encode(zipFile.GetZipBytes())).Length);
                stream.Write(System.Text.Encoding.UTF8.GetBytes("</eBidUploadFiles>"), 0, System.Text.Encoding.UTF8.GetBytes("</eBidUploadFiles>").Length);

                returnValue.SetRet(Encode(stream.ToArray()));
                PrintConsole("アップロード処理完了");
            }

            catch (AppsRuntimeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ex);
                throw factory.CreateAppsRuntimeException();
            }
            finally
            {
                // The console is closed on every exit, including the early return, before the
                // memory stream is released.
                CloseConsole();
                try
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
                catch (IOException ex)
                {
                    PrintMessage(ex.Message, ex);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Needs exactly two arguments. Only args[0] is read: it is decoded, signed with
        /// SignTypeXml, and the signed bytes are encoded into the result.
        /// </summary>
        public StringValue LargeSign(ShareData argShareData)
        {
            Type[] paramTypes = { typeof(ShareData) };
            string methodName = "LargeSign";

            if (argShareData.Req.GetArgs() == null
                || argShareData.Req.GetArgs().Length != 2)
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw factory.CreateAppsRuntimeException();
            }
            StringValue stringValue = new StringValue();
            stringValue.SetArgs(argShareData.Req.GetArgs());
            stringValue.SetCallback(argShareData.Req.GetCallback());

            try
            {
                OpenConsole("文書に署名を行います");
                PrintConsole("文書署名開始");

                string document = argShareData.Req.GetArgs()[0];
                byte[] signedBytes;
                byte[] buf = Decode(document);

                signedBytes = Sign(buf, argShareData, SignTypeXml);

                // Sign returns null on failure. GetStatus decides the cause: a cancelled PIN
                // dialog gets its own cancel code, and anything else the null-signature code.
                if (signedBytes == null)
                {
                    AppsExceptionFactory factory = new AppsExceptionFactory();
                    factory.SetClassCode(ClassCode);
                    factory.SetMethodCode(methodCodeFactory.GetCode(
                        methodName, paramTypes));
                    factory.SetPointCode("02");
                    factory.SetCauseCode((GetStatus() == StatusPinDialogCancel) ?
                        AppsExceptionFactory.ErrorCodeCancelPinDialog :
                        AppsExceptionFactory.ErrorCodeSignedbytesIsNull);
                    throw factory.CreateAppsRuntimeException();
                }

                DebugPrintln(ClassName + " XML署名値が正しく取得されました。");
                if (signedBytes != null)
                {
                    DebugPrintln(ClassName + " signedBytes is not null");
                    DebugPrintln(ClassName + " signedBytes.length = " + signedBytes.Length);
                }

                string ret = Encode(signedBytes);

                stringValue.SetRet(ret);
            }
            catch (AppsRuntimeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode(methodName, paramTypes));
                factory.SetPointCode("04");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ex);
                throw factory.CreateAppsRuntimeException();
            }
            finally
            {
                CloseConsole();
            }

            return stringValue;
        }

        /// <summary>
        /// Reloads the program name from the environment, starts it with args[0] as its argument
        /// line and returns true at once. It does not wait for the program or check its exit.
        /// </summary>
        public BooleanValue ShowLocalDocument(ShareData argShareData)
        {
            LoadShowApplicationName(EnvShowApplicationName, argShareData);
            System.Diagnostics.Process.Start(apName, argShareData.Req.GetArgs()[0]);
            BooleanValue booleanValue = new BooleanValue();
            booleanValue.SetArgs(argShareData.Req.GetArgs());
            booleanValue.SetCallback(argShareData.Req.GetCallback());
            booleanValue.SetRet(true);
            return booleanValue;
        }

        public StringValue OpenFileDialog(ShareData argShareData)
        {
            // OpenFileDialog and FileCopy store their parameter types in ParamTypes; Open uses
            // that field to build its own error code.
            ParamTypes = new Type[] { typeof(ShareData) };

            StringValue stringVal = new StringValue();
            // RetErr is set first but is always replaced below by the "path|size" string.
            stringVal.SetRet(EbDefaultCommand.RetErr);
            stringVal.SetArgs(argShareData.Req.args);
            stringVal.SetCallback(argShareData.Req.callback);

            // The dialog runs on a separate STA thread, the apartment WinForms dialogs need. Open
            // publishes fileName, fileSize and isResult as instance fields.
            Thread thread = new Thread(Open);
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = false;

            thread.Start();

            // Polls every 200 ms until Open's finally sets isResult. An exception inside Open is
            // thrown on that worker thread, not here, yet its finally still ends this wait.
            while (!isResult)
            {
                System.Threading.Thread.Sleep(200);
            }
            // Reset so the next call waits again.
            isResult = false;
            // The result is "path|size". A cancelled dialog gives an empty path and size 0.
            stringVal.SetRet(fileName + "|" + fileSize);
            return stringVal;
        }

        /// <summary>
        /// Shows the picker with a zero-size form as owner. It writes fileName and fileSize, then
        /// sets isResult in finally so OpenFileDialog stops waiting whether or not the dialog
        /// succeeded.
        /// </summary>
        [STAThread]
        private void Open()
        {
            Form baseForm = null;
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    baseForm = new Form();

                    baseForm.Width = 0;
                    baseForm.Height = 0;
                    baseForm.MaximizeBox = false;
                    baseForm.ShowIcon = false;
                    baseForm.ShowInTaskbar = true;
                    baseForm.TabStop = false;
                    baseForm.StartPosition = FormStartPosition.CenterScreen;
                    // The owner form is shown and hidden so it exists as a window; the TopMost
                    // toggling ends with it topmost when passed to ShowDialog.
                    baseForm.Show();
                    baseForm.Hide();
                    baseForm.BringToFront();
                    baseForm.TopMost = true;
                    baseForm.TopMost = false;
                    baseForm.TopMost = true;


                    // Starts in the user's documents folder, allows a single selection and
                    // requires an existing file under any extension.
                    ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    ofd.Title = "ファイルを選択";
                    ofd.ValidateNames = true;
                    ofd.CheckFileExists = true;
                    ofd.CheckPathExists = true;
                    ofd.Filter = "全てのファイル (*.*)|*.*";
                    ofd.FilterIndex = 1;
                    ofd.AddExtension = true;
                    ofd.RestoreDirectory = true;
                    ofd.Multiselect = false;

                    if (ofd.ShowDialog(baseForm) == DialogResult.OK)
                    {
                        fileName = ofd.FileName;
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
                        // The size is read from disk after selection, in bytes, and becomes the
                        // number after "|" in OpenFileDialog's result.
                        fileSize = fileInfo.Length;
                    }
                    else
                    {
                        fileName = "";
                        fileSize = 0;
                    }
                    ofd.Dispose();
                }
            }
            catch (Exception ex)
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                // ParamTypes is whatever the calling command last stored, not Open's own empty
                // parameter list.
                factory.SetMethodCode(methodCodeFactory.GetCode("Open", ParamTypes));
                factory.SetPointCode("02");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ex);
                throw factory.CreateAppsRuntimeException();
            }
            finally
            {
                isResult = true;
                baseForm.Dispose();
            }
        }


        /// <summary>
        /// Handshake flag between Open, which sets it, and OpenFileDialog, which polls and then
        /// clears it.
        /// </summary>
        private bool isResult = false;
        private Type[] ParamTypes;
        /// <summary>
        /// Size in bytes of the last chosen file, or 0 when the dialog was cancelled.
        /// </summary>
        private long fileSize = 0;

        /// <summary>
        /// Writes a base64 chunk from args[1] to a file named by args[0] inside
        /// LargeFileTmpDirectory and returns the full path. Any earlier files in that directory are
        /// deleted first, so only the newest file remains. Every failure, including the name check,
        /// is wrapped as an unknown error at point 01.
        /// </summary>
        public StringValue FileCopy(ShareData argShareData)
        {
            ParamTypes = new Type[] { typeof(ShareData) };

            StringValue stringValue = new StringValue();
            stringValue.SetRet(EbDefaultCommand.RetErr);
            stringValue.SetArgs(argShareData.Req.args);
            stringValue.SetCallback(argShareData.Req.callback);

            FileStream stream = null;
            try
            {
                string outDir = argShareData.LargeFileTmpDirectory;

                if (!Directory.Exists(outDir))
                {
                    Directory.CreateDirectory(outDir);
                }
                else
                {
                    // Only files directly in the directory are removed; subdirectories and their
                    // contents stay.
                    FileDelete(Directory.EnumerateFiles(outDir));
                }
                string fname = argShareData.Req.args[0];
                // Built by plain concatenation, so the name lands inside outDir only when outDir
                // ends with a separator. For example, "tmp\" plus "a.bin" gives "tmp\a.bin".
                string outPath = outDir + fname;
                // Rejects names that resolve outside outDir, or to outDir itself, before anything
                // is written.
                if (!IsInsideDirectory(outDir, outPath))
                {
                    throw new ArgumentException("invalid file name: " + fname);
                }
                byte[] chunk = Convert.FromBase64String(argShareData.Req.args[1]);

                // FileMode.Create truncates an existing file of the same name. The whole chunk is
                // written in one call.
                stream = new FileStream(outPath, FileMode.Create);
                stream.Write(chunk, 0, chunk.Length);
                stream.Close();

                stringValue.SetRet(outPath);
            }
            catch (Exception ex)
            {
                AppsExceptionFactory factory = new AppsExceptionFactory();
                factory.SetClassCode(ClassCode);
                factory.SetMethodCode(methodCodeFactory.GetCode("FileCopy", ParamTypes));
                factory.SetPointCode("01");
                factory.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                factory.SetCause(ex);
                throw factory.CreateAppsRuntimeException();
            }
            finally
            {
                if (stream != null)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return stringValue;
        }

        /// <summary>
        /// Resolves both paths to full form and requires the target to sit strictly below the base.
        /// The base gets a trailing separator so a sibling such as "tmpx" doesn't match a base of
        /// "tmp". With a base that resolves to "work\tmp\", "tmp\..\a" resolves to "work\a" and
        /// fails the prefix test, and "tmp\" alone fails the length test. The comparison ignores
        /// case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
                && fullPath.Length > basePath.Length;
        }

        /// <summary>
        /// Count() walks the sequence once and the loop walks it again, so a lazy source such as
        /// Directory.EnumerateFiles is enumerated twice. An empty sequence returns early.
        /// </summary>
        public static void FileDelete(IEnumerable<string> fileList)
        {
            if (fileList.Count() == 0)
            {
                return;
            }

            foreach (string filePath in fileList)
            {
                // Resetting attributes to Normal clears read-only, which File.Delete would
                // otherwise refuse. A failure on one file throws and leaves the remaining files in
                // place.
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }

        }
    }
}

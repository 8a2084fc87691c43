/*
 * Runs the relay commands for a multi-party signing flow: an operator signature, an observer
 * signature, a result registration that returns its input unchanged, and a PIN entry. The three
 * signing-flow commands read their arguments from the shared request and ask IsPinClear whether to
 * clear the held PIN number. They do their work between OpenConsole and CloseConsole and return a
 * StringValue that carries the result, the arguments and the request's callback. Failures are
 * thrown as AppsRuntimeException built by AppsExceptionFactory from this class's code, a method
 * code, a point code and a cause code.
 */
using jp.co.caltetix.ome.component.utility;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.relay.util;
using System;

namespace jp.or.telredor.ebidfw.relay.command
{
    /// <summary>
    /// Sign, Decode, Encode, GetStatus, the console helpers and OpenPinInputDialog are called
    /// unqualified and are not defined here, so they come from EbDefaultCommand.
    /// </summary>
    public class EbMultiSignedCommand : EbDefaultCommand
    {
        /// <summary>
        /// The base Init runs first, so the inherited state is prepared before the version line is
        /// logged.
        /// </summary>
        public override void Init(ShareData argShareData)
        {
            base.Init(argShareData);

            DebugPrintln(className + " Ver " + Version);
        }

        /// <summary>
        /// GetCode looks up a method by its name and parameter types, so the methodName and
        /// methodObj pairs in each method must match that method's real signature to give the right
        /// code.
        /// </summary>
        private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(EbMultiSignedCommand));
        public EbMultiSignedCommand()
        {
        }

        private static readonly string className = "EbMultiSignedCommand";
        private static readonly string Version = "1.6";
        /// <summary>
        /// Goes into every exception raised by this class, together with the method code and point
        /// code, so an error can be traced to its exact throw site.
        /// </summary>
        private static readonly string classCode = "007";

        /// <summary>
        /// Expects args[0] to hold the encoded data to sign and args[2] to be a slot that gets the
        /// user name. An optional args[3] controls PIN clearing, and IsPinClear rejects any count
        /// other than 3 or 4.
        /// </summary>
        public StringValue SignOperator(ShareData argShareData)
        {
            Type[] methodObj = { typeof(ShareData) };
            string methodName = "SignOperator";

            // A null argument array is reported as point 01 before the console is opened, so the
            // finally block does not run for this case.
            string[] args = argShareData.Req.GetArgs();
            if (args == null)
            {
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("01");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw aef.CreateAppsRuntimeException();
            }

            StringValue res = new StringValue();
            // The result stays an empty string unless the signature succeeds.
            res.SetRet("");
            res.SetArgs(args);

            try
            {
                OpenConsole("執行担当者署名を行います。");
                PrintConsole("執行担当者署名開始");

                //PIN番号クリアフラグのチェック、必要であれば保持PIN番号をクリアする。
                if (IsPinClear(args))
                {
                    argShareData.ClearPinNo();
                }

                //実行担当者署名
                string encorded = args[0];
                byte[] signedbytes = null;
                // The encoded payload from args[0] is decoded and signed with the multi-signature
                // XML type. A null return is how signing reports failure.
                signedbytes = Sign(Decode(encorded), argShareData, SignTypeXmlMulti);
                if (signedbytes == null)
                {
                    AppsExceptionFactory aef = new AppsExceptionFactory();
                    aef.SetClassCode(classCode);
                    aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                    aef.SetPointCode("02");
                    // The cause is chosen from the inherited status: if the PIN dialog was
                    // cancelled, the cancel code is used; otherwise the null-signature code is
                    // used.
                    aef.SetCauseCode((GetStatus() == StatusPinDialogCancel) ? AppsExceptionFactory.ErrorCodeCancelPinDialog : AppsExceptionFactory.ErrorCodeSignedbytesIsNull);
                    throw aef.CreateAppsRuntimeException();
                }

                DebugPrintln(className + " 執行担当者署名値が正しく取得されました。");

                //引数にユーザ名を上書きして戻り値にそのまま返す。
                args[2] = argShareData.GetUserName();
                PrintConsole("執行担当者: " + args[2]);
                // The returned value is the encoded form of the signature bytes, not the original
                // payload.
                res.SetRet(Encode(signedbytes));

                PrintConsole("執行担当者署名完了");
            }
            catch (AppsRuntimeException)
            {
                // This rethrows the errors already built here (points 01 and 02, and those from
                // IsPinClear) so they keep their codes. Without it, the general catch below would
                // rewrap them as unknown errors at point 03.
                throw;
            }
            catch (Exception e)
            {
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                // Any other exception, for example from Decode, Sign or Encode, is wrapped as an
                // unknown error that keeps the original exception as its cause.
                aef.SetPointCode("03");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                aef.SetCause(e);
                throw aef.CreateAppsRuntimeException();
            }
            finally
            {
                // The console is closed on success and on every failure, because every failure
                // leaves the try block by throwing.
                CloseConsole();
            }

            // The callback is only set on the success path, since every failure has already
            // thrown.
            res.SetCallback(argShareData.Req.GetCallback());
            return res;
        }

        /// <summary>
        /// Follows the same steps as SignOperator; only the console text differs. Both use the same
        /// point codes, so the method code is what tells their errors apart.
        /// </summary>
        public StringValue SignObserver(ShareData argShareData)
        {
            Type[] methodObj = { typeof(ShareData) };
            string methodName = "SignObserver";

            string[] args = argShareData.Req.GetArgs();
            if (args == null)
            {
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("01");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw aef.CreateAppsRuntimeException();
            }

            StringValue res = new StringValue();
            res.SetRet("");
            res.SetArgs(args);

            try
            {
                OpenConsole("立会担当者署名を行います。");
                PrintConsole("立会担当者署名開始");

                //PIN番号クリアフラグのチェック、必要であれば保持PIN番号をクリアする。
                if (IsPinClear(args))
                {
                    argShareData.ClearPinNo();
                }

                //立会担当者署名
                string encorded = args[0];
                byte[] signedbytes = null;
                signedbytes = Sign(Decode(encorded), argShareData, SignTypeXmlMulti);
                if (signedbytes == null)
                {
                    AppsExceptionFactory aef = new AppsExceptionFactory();
                    aef.SetClassCode(classCode);
                    aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                    aef.SetPointCode("02");
                    aef.SetCauseCode((GetStatus() == StatusPinDialogCancel) ? AppsExceptionFactory.ErrorCodeCancelPinDialog : AppsExceptionFactory.ErrorCodeSignedbytesIsNull);
                    throw aef.CreateAppsRuntimeException();
                }

                DebugPrintln(className + " 立会担当者署名値が正しく取得されました。");

                //引数にユーザ名を上書きして戻り値にそのまま返す。
                args[2] = argShareData.GetUserName();
                PrintConsole("立会担当者: " + args[2]);
                res.SetRet(Encode(signedbytes));

                PrintConsole("立会担当者署名完了");

            }
            catch (AppsRuntimeException)
            {
                throw;
            }
            catch (Exception e)
            {
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("03");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                aef.SetCause(e);
                throw aef.CreateAppsRuntimeException();
            }
            finally
            {
                CloseConsole();
            }

            res.SetCallback(argShareData.Req.GetCallback());
            return res;
        }

        /// <summary>
        /// Performs no signing. It returns args[0] as the result unchanged, after the same
        /// PIN-clear check and argument-count check as the signing commands.
        /// </summary>
        public StringValue SignRegist(ShareData argShareData)
        {
            Type[] methodObj = { typeof(ShareData) };
            string methodName = "SignRegist";

            string[] args = argShareData.Req.GetArgs();
            if (args == null)
            {
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("01");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw aef.CreateAppsRuntimeException();
            }

            StringValue res = new StringValue();
            res.SetRet("");

            try
            {
                OpenConsole("入札結果登録を行います。");
                PrintConsole("入札結果登録開始");

                //PIN番号クリアフラグのチェック、必要であれば保持PIN番号をクリアする。
                if (IsPinClear(args))
                {
                    argShareData.ClearPinNo();
                }

                string encorded = args[0];
                // Only null is rejected, and it is reported as missing target data at point 02. An
                // empty string passes through as the result.
                if (encorded == null)
                {
                    AppsExceptionFactory aef = new AppsExceptionFactory();
                    aef.SetClassCode(classCode);
                    aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                    aef.SetPointCode("02");
                    aef.SetCauseCode(AppsExceptionFactory.ErrorCodeTargetdataIsNotExist);
                    throw aef.CreateAppsRuntimeException();
                }

                res.SetRet(encorded);
                PrintConsole("入札結果登録完了");
            }
            catch (AppsRuntimeException)
            {
                throw;
            }
            catch (Exception e)
            {
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("03");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                aef.SetCause(e);
                throw aef.CreateAppsRuntimeException();
            }
            finally
            {
                CloseConsole();
            }

            // Here the arguments are read again from the request after the try block, instead of
            // from the local array as in the signing commands.
            res.SetArgs(argShareData.Req.GetArgs());
            res.SetCallback(argShareData.Req.GetCallback());
            return res;
        }

        /// <summary>
        /// Accepts only an empty argument array. A null array or an array with any elements fails
        /// at point 01 as a wrong parameter count.
        /// </summary>
        public StringValue InputPinNo(ShareData argShareData)
        {
            Type[] methodObj = { typeof(ShareData) };
            string methodName = "InputPinNo";

            string[] args = argShareData.Req.GetArgs();
            if (args == null || args.Length != 0)
            {
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("01");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw aef.CreateAppsRuntimeException();
            }

            StringValue res = new StringValue();

            //入力ダイアログ表示
            bool pinDialogRes = OpenPinInputDialog(argShareData);
            res.SetRet("");
            res.SetArgs(args);

            if (pinDialogRes)
            {
                //入力された値（ユーザ名）をセットする
                res.SetRet(argShareData.GetUserName());
            }
            else
            {
                // On cancel, the held PIN number is cleared before the cancel error is thrown at
                // point 02.
                DebugPrintln("PIN番号の入力がキャンセルされました。");
                //ハンドルしてあるPIN番号をクリアする。
                argShareData.ClearPinNo();
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("02");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeCancelPinDialog);
                throw aef.CreateAppsRuntimeException();
            }

            res.SetCallback(argShareData.Req.GetCallback());

            return res;
        }


        /// <summary>
        /// Worked cases: with three arguments the result is true. With four, the result is true for
        /// "true" or "TRUE" and false for "false" or "False", because the comparison ignores case.
        /// Any other fourth value, including null, leaves the default of true.
        /// </summary>
        internal bool IsPinClear(String[] args)
        {
            Type[] methodObj = { typeof(string[]) };
            string methodName = "IsPinClear";

            if (args == null)
            {
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("01");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeParameterIsNull);
                throw aef.CreateAppsRuntimeException();
            }

            // Defaults to clearing, so a missing or unrecognised flag never stops the PIN from
            // being cleared.
            bool result = true;

            //引数の数が３つ（通常通り）なら、デフォルトクリアを使用する。
            //引数の数が３つ以外なら以下で判断する。 
            int argsLength = args.Length;
            if (argsLength == 3)
            {
                //何もしない（PIN番号の自動クリアを行う）
            }
            else if (argsLength == 4)
            {
                //自動クリアを行う場合はtrue。
                if (String.Compare(args[3], "true", true) == 0) result = true;
                //自動クリアを行わない場合はfalse。
                if (String.Compare(args[3], "false", true) == 0) result = false;
            }
            else
            {
                // Counts such as 0, 2 or 5 end up here and are reported at point 02. When this is
                // called from the command methods, their AppsRuntimeException catch passes this
                // error through unchanged.
                AppsExceptionFactory aef = new AppsExceptionFactory();
                aef.SetClassCode(classCode);
                aef.SetMethodCode(methodCodeFactory.GetCode(methodName, methodObj));
                aef.SetPointCode("02");
                aef.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw aef.CreateAppsRuntimeException();
            }

            return result;
        }
    }
}

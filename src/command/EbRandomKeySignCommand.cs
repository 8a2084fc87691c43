using System;
using System.Text;

using jp.@or.telredor.ebidfw.common.utility;
using jp.@or.telredor.ebidfw.relay.command.model;
using jp.@or.telredor.ebidfw.relay.util;
using jp.@or.telredor.ebidfw.relay.exception;
using jp.co.caltetix.ome.component.utility;


namespace jp.@or.telredor.ebidfw.relay.command {

    public class EbRandomKeySignCommand : EbDefaultCommand {

        private static readonly string ClassName = "EbRandomKeySignCommand";

        private static readonly string Version = "1.0";

        private static readonly string ClassCode = "002";

        private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance(typeof(EbRandomKeySignCommand));

        public override void Init(ShareData argShareData) {

            base.Init(argShareData);

            DebugPrintln(ClassName + " Ver " + Version);
        }

        /// <summary>
        /// 署名機能を実行する
        /// </summary>
        /// <param name="argShareData">ShareDataのオブジェクト</param>
        /// <returns>署名された値</returns>
        public StringValue SignRandomKey(ShareData argShareData) {

            // 対象メソッド
            System.Type[] obj = new Type[] { typeof(ShareData) };
            string targetMethod = "SignRandomKey";

            // パラメータ数チェック
            if (argShareData.Req.GetArgs() == null
                || argShareData.Req.GetArgs().Length != 6) {

                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                exception.SetPointCode("01");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exception.CreateAppsRuntimeException();
            }

            // 引数取得
            string subject = argShareData.Req.GetArgs()[2];
            bool forceSearch = false;
            if ("true".Equals(argShareData.Req.GetArgs()[3])) {
                forceSearch = true;
            }
            bool oldLockEnable = false;
            if ("true".Equals(argShareData.Req.GetArgs()[4])) {
                oldLockEnable = true;
            }
            bool toLock = true;
            if ("false".Equals(argShareData.Req.GetArgs()[5])) {
                toLock = false;
            }
            //身許署名の証明書がキャッシュされていない場合は、formExistLocalCertがtrue
            bool formExistLocalCert;
            if (subject == null || subject.Length == 0 || subject.Equals("logout")) {
                if (argShareData.GetCachedCert() != null) {
                    formExistLocalCert = false;
                } else {
                    formExistLocalCert = true;
                }
            } else {
                formExistLocalCert = true;
            }
            //強制抽出がオンでキャッシュ証明書が存在しない場合
            bool isPopupUseLocalCert = true;
            //強制抽出モードで、電話確認モードの場合は、
            if (oldLockEnable) {
                isPopupUseLocalCert = false;
            } else if (forceSearch && !formExistLocalCert) {
                isPopupUseLocalCert = false;
            }

            encryption = argShareData.GetUsefulEncryption();

            try {
                DebugPrintln("乱数に署名を行います");

                DebugPrintln("乱数署名開始");

                // 返却オブジェクト生成
                StringValue ret = new StringValue();

                // 乱数取得
                string randomKey = null;
                randomKey = argShareData.Req.GetArgs()[1];

                string loginName = "";
                try {
                    loginName = (argShareData.GetInformation())["name"] as string;
                } catch (Exception) {
                    DebugPrintln("ログイン名なし");
                    loginName = "";
                }

                StringBuilder contents = new StringBuilder();
                contents.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                contents.Append("<document>");
                contents.Append("<randomKey>");
                contents.Append(randomKey);
                contents.Append("</randomKey>");
                contents.Append("<loginName>");
                contents.Append(loginName);
                contents.Append("</loginName>");
                contents.Append("<signedAt>");
                contents.Append(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                contents.Append("</signedAt>");
                contents.Append("</document>");

                DebugPrintln("乱数署名XML = " + contents.ToString());

                // 署名値取得
                string signature;
                byte[] signedBytes = null;
                //署名ダイアログ表示（formExistLocalCert：ローカル証明書存在フラグ）
                if (isPopupUseLocalCert) {
                    if (toLock) {
                        appletLocalEncryptionUtils = argShareData.ExecGetAppletLocalEncryption();
                        // 証明書の抽出タイプ
                        int type;
                        if (!formExistLocalCert && appletLocalEncryptionUtils.ExistsKeyPair()) {
                            // ローカル(強制)
                            type = (int)EbCommandLauncher.SignType.LocalCertificateEp;
                        }
                        else {
                            // 画面表示
                            type = (int)EbCommandLauncher.SignType.LocalCertificateLp;
                        }
                        signedBytes = Sign(System.Text.Encoding.UTF8.GetBytes(contents.ToString()), argShareData, type);

                    } else {
                        signedBytes = Sign(System.Text.Encoding.UTF8.GetBytes(contents.ToString()), argShareData, (int)EbCommandLauncher.SignType.PinNo);
                    }
                    if (signedBytes == null) {
                        AppsExceptionFactory exception = new AppsExceptionFactory();
                        exception.SetClassCode(ClassCode);
                        exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                        exception.SetPointCode("02");
                        exception.SetCauseCode((GetStatus() == EbDefaultCommand.StatusPinDialogCancel)
                            ? AppsExceptionFactory.ErrorCodeCancelPinDialog
                            : AppsExceptionFactory.ErrorCodeSignedbytesIsNull);
                        throw exception.CreateAppsRuntimeException();
                    }
                    DebugPrintln(ClassName + " 乱数署名値が正しく取得されました。");

                } else {
                    signedBytes = System.Text.Encoding.UTF8.GetBytes(contents.ToString());
                }

                if (signedBytes == null) {
                    DebugPrintln(ClassName + " signedBytes is null");
                } else {
                    DebugPrintln(ClassName + " signedBytes is not null");
                    DebugPrintln(ClassName + " signedBytes.length = " + signedBytes.Length);
                }

                signature = Encode(signedBytes);
                DebugPrintln("乱数署名値をページに設定");

                ret.SetArgs(argShareData.Req.GetArgs());
                ret.SetCallback(argShareData.Req.GetCallback());
                ret.SetRet(signature);

                DebugPrintln("乱数署名完了");

                // 返却
                return ret;
            } catch (AppsRuntimeException) {
                throw;
            } catch (Exception e) {
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                exception.SetPointCode("03");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exception.SetCause(e);
                throw exception.CreateAppsRuntimeException();
            } finally {
                CloseConsole();
            }
        }

        /// <summary>
        /// 証明書取得を行う、証明書の保存は行わない。
        /// </summary>
        /// <param name="argShareData"></param>
        /// <returns>署名された値</returns>
        public StringValue GetCert(ShareData argShareData) {
            // 対象メソッド
            System.Type[] obj = new Type[] { typeof(ShareData) };
            string targetMethod = "GetCert";
            
            // パラメータ数チェック
            if(argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 1) {
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                exception.SetPointCode("01");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exception.CreateAppsRuntimeException();
            }

            try {
                StringValue ret = new StringValue();

                DebugPrintln(ClassName + ":証明書取得を開始します。");

                byte[] x509Cert = GetCertificate(argShareData);

                if(x509Cert == null) {
                    AppsExceptionFactory exception = new AppsExceptionFactory();
                    exception.SetClassCode(ClassCode);
                    exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                    exception.SetPointCode("02");
                    exception.SetCauseCode((GetStatus() == EbDefaultCommand.StatusPinDialogCancel)
                        ? AppsExceptionFactory.ErrorCodeCancelPinDialog
                        : AppsExceptionFactory.ErrorCodeSignedbytesIsNull);
                    throw exception.CreateAppsRuntimeException();
                }

                DebugPrintln("-- x509Cert begin ---------- "
                    + "\n" + Encode(x509Cert)
                    + "\n-- x509Cert end ------------ ");

                // Base64でエンコードして設定する
                string signature = Encode(x509Cert);

                ret.SetArgs(argShareData.Req.GetArgs());
                ret.SetCallback(argShareData.Req.GetCallback());
                ret.SetRet(signature);

                PrintConsole("証明書取得完了");

                return ret;

            } catch(AppsRuntimeException) {
                throw;
            } catch(Exception e) {
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                exception.SetPointCode("03");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exception.SetCause(e);
                throw exception.CreateAppsRuntimeException();
            } finally {
                CloseConsole();
            }
        }

        /// <summary>
        /// 証明書取得を行う、証明書の保存は行わない。（ロック解除を目的とする）
        /// </summary>
        /// <param name="argShareData"></param>
        /// <returns></returns>
        public StringValue GetNewCert(ShareData argShareData) {
            // 対象メソッド
            System.Type[] obj = new Type[] { typeof(ShareData) };
            string targetMethod = "GetNewCert";
            
            // パラメータ数チェック
            if(argShareData.Req.GetArgs() == null || argShareData.Req.GetArgs().Length != 1) {
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                exception.SetPointCode("01");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeWrongParameterNumber);
                throw exception.CreateAppsRuntimeException();
            }

            try {
                StringValue ret = new StringValue();
                //本メソッドでは証明書を保存しない
                isSaveCert = false;

                DebugPrintln(ClassName + ":証明書取得を開始します。");
                
                // ロック解除のためcache0（キャッシュされた抽出パラメータ）を必ずクリアする
                argShareData.ClearPinNo();

                byte[] x509Cert = GetCertificate(argShareData);
                if(GetStatus() == EbDefaultCommand.StatusPinDialogCancel) {
                    AppsExceptionFactory exception = new AppsExceptionFactory();
                    exception.SetClassCode(ClassCode);
                    exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                    exception.SetPointCode("02");
                    exception.SetCauseCode(AppsExceptionFactory.ErrorCodeCancelPinDialog);
                    throw exception.CreateAppsRuntimeException();
                }

                DebugPrintln("-- x509Cert begin ---------- "
                    + "\n" + Encode(x509Cert)
                    + "\n-- x509Cert end ------------ ");

                // Base64でエンコードして設定する
                string signature = Encode(x509Cert);

                ret.SetArgs(argShareData.Req.GetArgs());
                ret.SetCallback(argShareData.Req.GetCallback());
                ret.SetRet(signature);

                PrintConsole("証明書取得完了");

                return ret;

            } catch(AppsRuntimeException) {
                throw;
            } catch(Exception e) {
                AppsExceptionFactory exception = new AppsExceptionFactory();
                exception.SetClassCode(ClassCode);
                exception.SetMethodCode(methodCodeFactory.GetCode(targetMethod, obj));
                exception.SetPointCode("03");
                exception.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                exception.SetCause(e);
                throw exception.CreateAppsRuntimeException();
            } finally {
                //このメソッド以外からのアクセスがあると証明書が保存されてしまう
                //なので処理が終わったら、保存フラグを常に成功に戻す
                isSaveCert = true;
                CloseConsole();
            }
        }

        //プロパティを保持
        internal bool isSaveCert = true;

        /// <summary>
        /// 証明書を保存する(新しい証明書をキャッシュに保存し、鍵ストアに保存する)メソッド
        /// 保存フラグがfalseの場合は証明書保存を行わない
        /// </summary>
        /// <param name="argCert"></param>
        /// <param name="argShareData"></param>
        internal override void SaveCert(byte[] argCert, ShareData argShareData) {
            if (!isSaveCert) {
                //保存フラグがfalseだったら保存せずに戻る。
                return;
            }
            //親クラスの証明書保存メソッドを呼ぶ
            base.SaveCert(argCert, argShareData);
        }
    }
}

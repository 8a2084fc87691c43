/*
 * Sets up a relay client session. Init reads the debug mode from the shared data. CreateProperties
 * writes three Base64 request arguments to property files under the cache directory, copies two
 * optional flags into ShareData, reads the dialog setting, and then runs the ShareData encryption
 * setup calls in a fixed order. DebugPrintln logs only when the flag set by Init is true, so Init
 * has to run first for debug output to appear. Any failure in CreateProperties is rethrown as an
 * AppsRuntimeException with class code 99, point 01 and a cause code chosen by exception type.
 */
using System;
using System.IO;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.crypto;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.relay.exception;
using jp.or.telredor.ebidfw.relay.util;
using log4net;
using jp.co.caltetix.ome.component.utility;


namespace jp.or.telredor.ebidfw.relay.command
{
	/// <summary>
	/// 初期化コマンドクラス
	/// </summary>
	internal class EbInitializeCommand
	{
		///   <summary> バージョン</summary>
        private static readonly string Version = "1.0";
		///   <summary> クラス名</summary>
		private static readonly string ClassName = "EbInitializeCommand";

		/// <summary> クラスコード </summary>
		private static readonly string ClassCode = "99";

		///   <summary> ロガー </summary>
		private ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>  メソッドCodeファクトリー	</summary>
        private MethodCodeFactroy methodCodeFactory = MethodCodeFactroy.GetInstance( typeof( EbInitializeCommand ));

		///   <summary>
		/// デバック出力フラグ
		///   </summary>
		internal bool debugFlag;

       
		///   <summary>
		/// 初期化
		///   </summary>
        ///   <param name="shareData">クライアント共通データ
		///   </param>
        public void Init(ShareData shareData)
        {
            // Caches the mode so later DebugPrintln calls don't have to go back to ShareData;
            // until Init runs the flag is false and nothing is logged.
            debugFlag = shareData.IsDebugMode();
            DebugPrintln(ClassName + " Ver " + Version);
            DebugPrintln("Init .........");
        }

		///   <summary>
		/// プロパティファイル作成
		///   </summary>
        ///   <param name="shareData">クライアント共通データ
        ///   </param>
        ///   <returns>戻り結果値
        ///   </returns>
        public StringValue CreateProperties(ShareData shareData)
        {
            // Built before the try, but it is returned only when every step succeeds; any
            // exception leaves the method through a catch that throws.
            StringValue ret = new StringValue();

            // args[0] to args[2] are read without a length check, so a shorter array raises
            // IndexOutOfRangeException, which the general catch reports as ErrorCodeUnknown. Path
            // example: PropCacheDir "C:\cache" and CodeBase "app" give
            // "C:\cache\app\crls.properties"; that directory has to exist already.
            try
            {
                // crls.propertiesファイル保存
                Savefile(shareData.PropCacheDir + "\\" + shareData.CodeBase + "\\crls.properties", shareData.Req.args[0]);

                // algorithm.propertiesファイル保存
                Savefile(shareData.PropCacheDir + "\\" + shareData.CodeBase + "\\algorithm.properties", shareData.Req.args[1]);

                // myApps.propertiesファイル保存
                Savefile(shareData.PropCacheDir + "\\" + shareData.CodeBase + "\\myApps.properties", shareData.Req.args[2]);

                // 暗号系実装ロード有無フラグ保存
                if (shareData.Req.args.Length == 5)
                {
                    // 暗号系実装ロード有無フラグ
                    if (shareData.Req.args[3] == "true")
                    {
                        // Only the exact, case-sensitive string "true" turns the flag on; "True",
                        // "1" or null all give false. When args has any length other than 5, both
                        // flags keep their earlier values.
                        shareData.BlnLoadEncryption = true;
                    }
                    else
                    {
                        shareData.BlnLoadEncryption = false;
                    }

                    // 担当者表示フラグ
                    if (shareData.Req.args[4] == "true")
                    {
                        shareData.TantousyaDispFlag = true;
                    }
                    else
                    {
                        shareData.TantousyaDispFlag = false;
                    }
                }

                // The reply echoes the request args and callback with return value "ok"; the steps
                // that follow can still throw, so "ok" is never returned alone after a failure.
                ret.SetArgs(shareData.Req.args);
                ret.SetCallback(shareData.Req.callback);
                ret.SetRet("ok");

                CoreRelay.logger.Debug("Init command");

                // A new instance replaces any earlier one each time this runs; it is created only
                // after the three property files have been written.
                shareData.appsResourceBundleDataAccess = new AppsResourceBundleDataAccess();

                // ダイアログ表示フラグ取得
                if (shareData.appsResourceBundleDataAccess.GetEnvironment("DIALOG_FLAG", "true") == "false")
                {
                    // Only an explicit "false" disables dialogs; a missing entry falls back to the
                    // default "true", and any other value also enables them.
                    shareData.DialogFlag = false;
                }
                else
                {
                    shareData.DialogFlag = true;
                }

                //暗号実装モジュールの初期化サービスを実行する
                shareData.GetUsefulEncryption();
                //暗号実装の有効性を確認する
                shareData.ValidateEncryptionUtils();
                //元号プロパティファイルのロード
                shareData.GetGengoProerties();

                // クライアント証明書選択アプレットのローカル実装の参照を生成する
                shareData.AppletLocalEncryptionUtils = shareData.ExecGetAppletLocalEncryption();
            }
            catch (EbEncryptionDeviceException ed)
            {
                //クライアント証明書の確認サービス，モジュールロード中に，処理に失敗しました。
                Type[] argsTypes = new Type[] { typeof(ShareData) };
                // Reached when the encryption device layer fails during the calls in the try; it
                // gets the not-available-module cause code and keeps the original exception as its
                // cause.
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode("CreateProperties", argsTypes));
                exBuilder.SetPointCode("01");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeNotAvailableModule);
                // EBクライアント例外処理のインスタンス生成クラスにセットする。
                exBuilder.SetCause(ed);
                throw exBuilder.CreateAppsRuntimeException();
            }
            catch (Exception ex)
            {
                //クライアント証明書の確認サービス，モジュールロード中に，処理に失敗しました。
                Type[] argsTypes = new Type[] { typeof(ShareData) };
                // Catches everything else, including AppsRuntimeException raised by ShareData
                // calls, and rewraps it as ErrorCodeUnknown with the same point code 01.
                AppsExceptionFactory exBuilder = new AppsExceptionFactory();
                exBuilder.SetClassCode(ClassCode);
                exBuilder.SetMethodCode(methodCodeFactory.GetCode("CreateProperties", argsTypes));
                exBuilder.SetPointCode("01");
                exBuilder.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
                // EBクライアント例外処理のインスタンス生成クラスにセットする。
                exBuilder.SetCause(ex);
                throw exBuilder.CreateAppsRuntimeException();
            }
            return ret;
        }

		///   <summary>
		/// プロパティファイルを保存する
		///   </summary>
        ///   <param name="filePath">プロパティファイルパス
        ///   </param>
        ///   <param name="content">プロパティファイル内容
		///   </param>
        private void Savefile(string filePath, string content)
        {
            // FileMode.Create overwrites an existing file or creates a new one. The using block
            // closes the stream whether the write succeeds or throws.
            using (FileStream outStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                // The argument holds Base64 text, and the decoded raw bytes are what go to disk;
                // malformed Base64 raises FormatException, which CreateProperties reports as
                // ErrorCodeUnknown.
                byte[] propBuff = System.Convert.FromBase64String(content);
                outStream.Write(propBuff, 0, propBuff.Length);
            }
        }

        /// <summary>
        /// デバッグプリント
        /// </summary>
        /// <param name="argString">文字列</param>
        internal void DebugPrintln(String argString)
        {
            // Returning early skips building the log call, so nothing is written when debug mode
            // is off.
            if (!debugFlag)
            {
                return;
            }
            this.logger.Debug(argString);
        }
	}
}

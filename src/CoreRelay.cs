/*
 * Entry point of the relay process. Main sets up logging and the crash handler, creates the
 * working folders, prepares the TLS certificate and its password, and fills the shared ShareData
 * from the "CoreRelay" settings. It then starts the tray thread and the HTTPS listener and polls
 * the static EndFlag, which any thread may set, before shutting the tray, listener and WebSocket
 * store down. Fatal errors, whether unhandled or from the listener task, go through
 * CurrentDomainUnhandledException, which shows a dialog, logs the error and ends the process.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

using jp.or.telredor.ebidfw.relay.ui;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.common.utility.environment;
using log4net;
using log4net.Config;
using System.IO;
using System.Threading.Tasks;
using jp.or.telredor.ebidfw.relay;

namespace jp.or.telredor.ebidfw.relay
{
	public class CoreRelay
	{
		public static ILog logger;
		public static ShareData shareData;
		private static SystemTray systemTray;
		/// <summary>
		/// フォルダ追加時はここに追加してください
		/// </summary>
		private static readonly string[] folders = {
			@"ebid\CoreRelay\cache",
			@"ebid\CoreRelay\prop",
			@"ebid\CoreRelay\wrapper" };

		/// <summary>
		/// Created under USERPROFILE with default permissions, unlike folders, which receive the
		/// access rule in CheckMakeFolder.
		/// </summary>
		private static readonly string[] userFolders = {
			@"ebid\CoreRelay\cert" };

		public static WebSocketStoreTask webSocketStoreTask;
		/// <summary>
		/// Polled every 100 ms by Main; setting it to true starts the shutdown sequence.
		/// </summary>
		public static bool EndFlag = false;
		public static void Main(string[] args)
		{
			logger = Log4netInit();
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomainUnhandledException);

			CheckMakeFolder(Environment.GetEnvironmentVariable("PROGRAMDATA") + "\\", folders,true);
			CheckMakeFolder(Environment.GetEnvironmentVariable("USERPROFILE") + "\\", userFolders,false);
			ResourceBundle rb = new ResourceBundle("CoreRelay");

			shareData = new ShareData();
			systemTray = new SystemTray();
			new Thread(new ThreadStart(systemTray.TrayDisp)) { IsBackground = true }.Start();

			SSLCertificate sslc = new SSLCertificate();
			string prop_pass_wd;

			// On the first run a new password and certificate file are created and passed to
			// RegistCertToRoot, and the password is stored AES-encrypted in .pki. Later runs
			// decrypt that file to reopen the existing certificate, with a different last
			// argument.
			if (File.Exists(ShareData.CertDir + "CoreRelay.pfx") == false)
			{
				prop_pass_wd = sslc.MakePassword();
				sslc.MakePfx(ShareData.CertDir + "CoreRelay.pfx", prop_pass_wd);
				sslc.RegistCertToRoot(ShareData.CertDir + "CoreRelay.pfx", prop_pass_wd, true);
				string enc_pswd = sslc.EncryptWithAES(prop_pass_wd);
				sslc.CreatePasswordFile(ShareData.CertDir + ".pki", enc_pswd);

			}
			else
			{
				prop_pass_wd = sslc.DecryptWithAES(sslc.ReadPasswordFile(ShareData.CertDir + ".pki"));
				sslc.RegistCertToRoot(ShareData.CertDir + "CoreRelay.pfx", prop_pass_wd, false);
			}

			shareData.Ret = new StringValue();
			shareData.WebPassWord = prop_pass_wd;
			// int.Parse throws on a missing or non-numeric SSLPORT. Convert.ToBoolean accepts only
			// "true" or "false" in any case, and a null value gives false.
			shareData.SslPort = int.Parse(rb.GetString("SSLPORT"));
			shareData.IPv6Bind = Convert.ToBoolean(rb.GetString("IPV6_BIND"));

			string prop_lf_tmp_dir = rb.GetString("LARGE_FILE_TEMPORARY_STORAGE_DIRECTORY");
			// An empty or missing setting falls back to CoreRelay\LargeFiles\ under the user's
			// temp folder.
			if (prop_lf_tmp_dir == null || "".Equals(prop_lf_tmp_dir))
			{
				shareData.LargeFileTmpDirectory = Path.GetTempPath() + @"CoreRelay\LargeFiles\";
			}
			else
			{
				shareData.LargeFileTmpDirectory = prop_lf_tmp_dir;
			}

			ShareData.VersionInfo = global::CoreRelay.Properties.Resources.Version;

			webSocketStoreTask = new WebSocketStoreTask(shareData);

      SecureServer ss = new SecureServer(shareData);
			// The listener runs on the thread pool. If it faults, its inner exception goes to the
			// crash handler, so a port that cannot be bound shows the port dialog and exits.
			Task.Run(() => ss.Listen()).ContinueWith(
				t =>
        {
            if (t.Exception != null)
            {
              CurrentDomainUnhandledException(null, new UnhandledExceptionEventArgs(t.Exception.InnerException,false));
            }
        }
			);
			while (!EndFlag)
			{
				System.Threading.Thread.Sleep(100);
			}
			// Reached only after EndFlag becomes true. Environment.Exit ends the process even if
			// other threads are still running.
			systemTray.Close();
			ss.Stop();
			webSocketStoreTask.Clear();
			System.Environment.Exit(0);
		}
		public static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
			try
			{
				Exception exception = (Exception)args.ExceptionObject;

				VersionInfo VerDialog = new VersionInfo();
				// A SocketException is treated as the HTTPS port being unusable and gets a
				// specific message; every other exception gets the generic one.
				if (exception is System.Net.Sockets.SocketException)
				{
					MessageBox.Show(VerDialog, "ポート" + shareData.SslPort.ToString() + "の通信に失敗しました。\n" +
						"すでに電子入札補助アプリが起動しているか、他のアプリケーションが使用している可能性があります。\n" +
						"別のユーザーがログオン中の場合はログオフをしてから起動してください。",
						"電子入札補助アプリ",
						MessageBoxButtons.OK,
						MessageBoxIcon.Error,
						MessageBoxDefaultButton.Button1);
				}
				else
				{
					MessageBox.Show(VerDialog, "予期せぬエラーが発生しました。", "電子入札補助アプリ",
						MessageBoxButtons.OK,
						MessageBoxIcon.Error,
						MessageBoxDefaultButton.Button1);
				}
				logger.Error("予期せぬエラーが発生しました。", exception);
			}
			catch (Exception e)
			{
				// A second failure while logging is ignored so that the shutdown below still runs.
				try
				{
					logger.Error("予期せぬエラーが発生しました。", e);
				}
				catch (Exception)
				{
					//念のためNullPointerExceptionを受け取れるようにしてるけど、
					//起こった時点で無視することにした。
				}
			}
			EndFlag = true;
			systemTray.Close();
			Environment.Exit(0);
		}
		public static void CheckMakeFolder(string root, string[] folderNames, bool addPermission)
		{
			foreach (string folderName in folderNames)
			{
				// Existing folders are left untouched, so the access rule is applied only to
				// folders created here.
				if (Directory.Exists(root + folderName) == false)
				{
					Directory.CreateDirectory(root + folderName);
					if (addPermission)
					{
						//アクセス権の設定
						FileSystemAccessRule accessRule = new FileSystemAccessRule(
							new NTAccount(@"Authenticated Users"), // 対象ユーザー
							FileSystemRights.FullControl, // アカウントのアクセス権
							InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, // アクセス許可の継承
							PropagationFlags.None, // 継承する条件
							AccessControlType.Allow); //  Access control type (allow/deny)
						DirectorySecurity directorySecurity = Directory.GetAccessControl(root + folderName);
						directorySecurity.SetAccessRule(accessRule);
						Directory.SetAccessControl(root + folderName, directorySecurity);
					}
				}
			}
		}

		public static ILog Log4netInit()
		{
			// The config path is the ConfigDir resource plus log4net.config, with any environment
			// variables in it expanded.
			XmlConfigurator.Configure(new FileInfo(
				Environment.ExpandEnvironmentVariables(global::CoreRelay.Properties.Resources.ConfigDir + "log4net.config")));// log4net.config file path                
			return LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);               
		}
	}
}

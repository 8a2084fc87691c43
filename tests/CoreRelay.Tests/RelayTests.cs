/*
 * Drives the running relay from outside, as a user and a browser would: the tray menu, the relay
 * certificate in the current user's root store, two separate starts that share one certificate,
 * the boot page over HTTP, and WebSocket sessions. The class is in the "program" collection, so it
 * shares one ProgramFixture and its folders with the other test classes, and xUnit runs those
 * tests one at a time. A test that changes shared state, such as WebSocketLimit, sets it back
 * before it ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using jp.or.telredor.ebidfw.relay;
using jp.or.telredor.ebidfw.relay.command.model;
using Xunit;
using Program = jp.or.telredor.ebidfw.relay.CoreRelay;

namespace CoreRelay.Tests
{
	/// <summary>Start, boot page and WebSocket session.</summary>
	[Collection("program")]
	public class RelayTests
	{
		private readonly ProgramFixture program;

		public RelayTests(ProgramFixture program)
		{
			this.program = program;
		}

		[Fact]
		public void StartShowsTrayAndRegistersItsCertificate()
		{
			// Assert.Equal on sequences also checks order, so the five tray items must appear in
			// exactly this order. TrayTests clicks them by these texts.
			Assert.Equal(new[] { "許可URLリスト登録", "バージョン情報表示", "キャッシュ削除", "ログ参照", "終了" }, ProgramFixture.TrayMenu().Cast<System.Windows.Forms.ToolStripItem>().Select(i => i.Text));
			var sslc = new SSLCertificate();
			// The pfx password is read from the ".pki" file next to the pfx and decrypted with
			// SSLCertificate's own ReadPasswordFile and DecryptWithAES.
			string password = sslc.DecryptWithAES(sslc.ReadPasswordFile(Path.Combine(program.CertDir, ".pki")));
			var cert = new X509Certificate2(Path.Combine(program.CertDir, "CoreRelay.pfx"), password);
			var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			root.Open(OpenFlags.ReadOnly);
			// Matching by thumbprint means only this exact certificate counts, not another one
			// with the same subject.
			Assert.Contains(root.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == cert.Thumbprint);
			root.Close();
		}

		[Fact]
		public void SecondStartLoadsTheCertificateAndExitEndsTheProgram()
		{
			// A new GUID-named root means the first start finds no certificate. The second start
			// finds the one the first start left.
			string root = Path.Combine(Path.GetTempPath(), "corerelay-exit-" + Guid.NewGuid().ToString("N"));
			string pfx = Path.Combine(root, "User", "ebid", "CoreRelay", "cert", "CoreRelay.pfx");
			byte[] first = null;
			// a system tray on the display, so that the icon docks as on a desktop
			using (Process tray = Process.Start(new ProcessStartInfo("trayer") { UseShellExecute = false }))
			{
				// Gives the tray three seconds to come up before the relay starts.
				System.Threading.Thread.Sleep(3000);
				for (int start = 0; start < 2; start++)
				{
					Assert.False(tray.HasExited, "the system tray did not start");
					var info = new ProcessStartInfo("mono", "\"" + ProgramFixture.TestAssembly + "\" \"" + root + "\" " + ProgramFixture.FreePort()) { UseShellExecute = false };
					using (Process host = Process.Start(info))
					{
						// The started program has up to four minutes to end on its own. Any exit
						// code other than 0 fails the test.
						Assert.True(host.WaitForExit(240000), "終了 did not end the program");
						Assert.Equal(0, host.ExitCode);
					}
					// The "??" keeps the bytes from the first start only. The file left by the
					// second start is compared with them after the loop.
					first = first ?? File.ReadAllBytes(pfx);
				}
				// after a failure it ends with the test's display
				tray.Kill();
			}
			// Equal bytes show that the second start loaded the existing pfx and did not write a
			// new one.
			Assert.Equal(first, File.ReadAllBytes(pfx));
		}

		[Fact]
		public void BootPageListsTheWhiteListAndItsWebSocket()
		{
			// The "#" line is a comment entry. The last line holds a quote, "<", "&" and a double
			// quote, so the page's escaping is tested.
			File.WriteAllLines(Path.Combine(program.PropDir, "EbWhiteList.txt"), new[] { "https://ebid.example.jp", "#https://comment.example", "https://x.example/'<b>&\"" });
			string page = program.Get("/boot");
			Assert.StartsWith("HTTP/1.1 200 OK", page);
			// The "#" entry is dropped, and ', <, >, & and " become &#39;, &lt;, &gt;, &amp; and
			// &quot; inside the quoted array literal.
			Assert.Contains("['https://ebid.example.jp','https://x.example/&#39;&lt;b&gt;&amp;&quot;']", page);
			int port = int.Parse(System.Text.RegularExpressions.Regex.Match(page, @"wss://localhost:(\d+)/").Groups[1].Value);
			Assert.True(ProgramFixture.Listens(port));

			Assert.StartsWith("HTTP/1.1 404 Not Found", program.Get("/other"));

			// A limit of 0 makes /boot answer 503. The finally block sets it back to 100 so that
			// later tests in the collection can still open sessions.
			Program.shareData.WebSocketLimit = 0;
			try
			{
				Assert.StartsWith("HTTP/1.1 503 Service Unavailable", program.Get("/boot"));
			}
			finally
			{
				Program.shareData.WebSocketLimit = 100;
			}
		}

		[Fact]
		public void SessionConnectsAndAnswersAnUnknownCommandWithError()
		{
			string codebase = "https://ebid.example.jp/session/";
			using (WsClient client = program.Open(codebase))
			{
				Assert.True(Directory.Exists(Path.Combine(program.CacheDir, HttpUtility.UrlEncode(codebase).Replace("%", "+"))));
				client.Request("EbNoSuchCommand", "Run");
				// The dialog for the unknown method is answered with OK before the error reply is
				// read.
				string dialog = ProgramFixture.Answer(ProgramFixture.WaitForm("電子入札補助アプリ"), System.Windows.Forms.DialogResult.OK);
				Assert.Contains("[Run]メソッドは存在しません。", dialog);
				Error error = WebSocketMessageBase.JsonDecode<Error>(client.Receive());
				Assert.Equal("10003", error.GetCode());
			}
		}

		[Fact]
		public void SessionRefusesAForeignOrigin()
		{
			string page = program.Get("/boot");
			int port = int.Parse(System.Text.RegularExpressions.Regex.Match(page, @"wss://localhost:(\d+)/").Groups[1].Value);
			// An origin that is not on the white list gets no message, and the connection closes
			// with code 403.
			using (var client = new WsClient(port, "https://evil.example", "https://evil.example/"))
			{
				Assert.Null(client.Receive());
				Assert.Equal(403, client.CloseCode);
			}
		}
	}
}

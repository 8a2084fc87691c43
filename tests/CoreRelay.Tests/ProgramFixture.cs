// Test helpers: install CoreRelay in a temporary folder laid out as start.sh lays it out, start it
// in this process as its Main does, and talk to it as the boot page and a person would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.relay.ui;
using Xunit;
using Program = jp.or.telredor.ebidfw.relay.CoreRelay;

namespace CoreRelay.Tests
{
	[CollectionDefinition("program")]
	public class ProgramCollection : ICollectionFixture<ProgramFixture>
	{
	}

	public class ProgramFixture
	{
		/// <summary>This test assembly where it was built, not where the runner may have copied it.</summary>
		public static readonly string TestAssembly = new Uri(typeof(ProgramFixture).Assembly.CodeBase).LocalPath;
		public static readonly string RepoRoot = FindRepoRoot();
		public readonly string Root;
		public readonly int SslPort;
		public string AppDir => Path.Combine(Root, "ProgramData", "ebid", "CoreRelay");
		public string PropDir => Path.Combine(AppDir, "prop");
		public string CacheDir => Path.Combine(AppDir, "cache");
		public string WrapperDir => Path.Combine(AppDir, "wrapper");
		public string CertDir => Path.Combine(Root, "User", "ebid", "CoreRelay", "cert");
		public string FileManagerLog => Path.Combine(Root, "file-manager.log");
		public string Origin => "https://localhost:" + SslPort;
		/// <summary>The trusted test CA and the card it issued, in the reader from the start.</summary>
		public readonly Card Ca;
		public readonly Card User;

		public ProgramFixture()
		{
			SslPort = FreePort();
			Root = Install(Path.Combine(Path.GetTempPath(), "corerelay-tests-" + Guid.NewGuid().ToString("N")), SslPort);
			Ca = Card.TrustedCa(WrapperDir, "CN=テスト認証局,O=Test CA,C=JP");
			User = Ca.IssueCard(WrapperDir, "CN=入札 太郎,O=テスト建設,C=JP");
			new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
			WaitUntil(() => Listens(SslPort), 180, "the HTTPS server did not start");
		}

		/// <summary>Lays out the install folders as start.sh does and points this process at them.</summary>
		public static string Install(string root, int sslPort)
		{
			string app = Path.Combine(root, "ProgramData", "ebid", "CoreRelay");
			foreach (string folder in new[] { "cache", "prop", "wrapper" })
			{
				Directory.CreateDirectory(Path.Combine(app, folder));
			}
			Directory.CreateDirectory(Path.Combine(root, "User"));
			foreach (string file in Directory.GetFiles(Path.Combine(RepoRoot, "prop")))
			{
				File.Copy(file, Path.Combine(app, "prop", Path.GetFileName(file)), true);
			}
			string properties = Path.Combine(app, "prop", "CoreRelay.properties");
			File.WriteAllText(properties, File.ReadAllText(properties).Replace("SSLPORT=50443", "SSLPORT=" + sslPort));
			File.Copy(Path.Combine(RepoRoot, "stubs", "CAWrapper", "bin", "Debug", "net48", "EbUsefulEncryptionWrapper.dll"), Path.Combine(app, "wrapper", "EbUsefulEncryptionWrapper.dll"), true);
			Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(root, "ProgramData"));
			Environment.SetEnvironmentVariable("USERPROFILE", Path.Combine(root, "User"));
			Environment.SetEnvironmentVariable("FILE_MANAGER_LOG", Path.Combine(root, "file-manager.log"));
			Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
			return root;
		}

		private static string FindRepoRoot()
		{
			string dir = Path.GetDirectoryName(TestAssembly);
			while (!File.Exists(Path.Combine(dir, "Security.sln")))
			{
				dir = Path.GetDirectoryName(dir);
			}
			return dir;
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static bool Listens(int port)
		{
			try
			{
				using (new TcpClient("127.0.0.1", port))
				{
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
			}
		}

		public static void WaitUntil(Func<bool> condition, int seconds, string failure)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, failure);
				Thread.Sleep(100);
			}
		}

		/// <summary>Sends one HTTPS GET to the program and answers the whole response.</summary>
		public string Get(string path)
		{
			using (var tcp = new TcpClient("127.0.0.1", SslPort))
			using (var ssl = new SslStream(tcp.GetStream(), false, (a, b, c, d) => true))
			{
				ssl.AuthenticateAsClient("localhost");
				byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: localhost\r\n\r\n");
				ssl.Write(request, 0, request.Length);
				return new StreamReader(ssl, Encoding.UTF8).ReadToEnd();
			}
		}

		/// <summary>Loads the boot page and opens its WebSocket as the page does.</summary>
		public WsClient Open(string codebase = "https://ebid.example.jp/app/")
		{
			string page = Get("/boot");
			int port = int.Parse(System.Text.RegularExpressions.Regex.Match(page, @"wss://localhost:(\d+)/").Groups[1].Value);
			var client = new WsClient(port, Origin, codebase);
			Connect connect = WebSocketMessageBase.JsonDecode<Connect>(client.Receive());
			Assert.Equal("connected", connect.GetStatus());
			return client;
		}

		/// <summary>The tray icon's menu, once the tray thread has built it.</summary>
		public static ToolStripItemCollection TrayMenu()
		{
			NotifyIcon icon = null;
			WaitUntil(() =>
			{
				object systemTray = typeof(Program).GetField("systemTray", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				object trayMenu = systemTray?.GetType().GetField("trayMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(systemTray);
				icon = (NotifyIcon)trayMenu?.GetType().GetField("notifyIcon1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(trayMenu);
				return icon?.ContextMenuStrip != null;
			}, 60, "the tray icon did not show");
			return icon.ContextMenuStrip.Items;
		}

		/// <summary>Opens a session and initializes it as a page does first (CreateProperties), with the given myApps lines.</summary>
		public WsClient Session(string codebase = "https://ebid.example.jp/app/", string myApps = "", string algorithm = "", string crls = "")
		{
			WsClient client = Open(codebase);
			StringValue ret = WebSocketMessageBase.JsonDecode<StringValue>(client.Call("EbInitializeCommand", "CreateProperties",
				Base64(crls), Base64(algorithm), Base64(myApps), "true", "true"));
			Assert.Equal("ok", ret.IsRet());
			return client;
		}

		public static T Decode<T>(string json)
		{
			return WebSocketMessageBase.JsonDecode<T>(json);
		}

		/// <summary>Answers the program's error message box with OK and gives its text (not the IC card window of the same title).</summary>
		public static string ErrorDialog()
		{
			return Answer(WaitForm(f => f.Text == "電子入札補助アプリ" && !(f is PleaseWaitForm)), DialogResult.OK);
		}

		/// <summary>Sends a request that the program refuses: its error box names the code, answered OK, and so does its Error answer.</summary>
		public static void Refused(WsClient client, string code, string classname, string method, params string[] args)
		{
			client.Request(classname, method, args);
			Assert.Contains(code, ErrorDialog());
			Assert.Equal(code, Decode<Error>(client.Receive()).GetCode());
		}

		/// <summary>The XML document of a Base64 answer, every signature in it checked.</summary>
		public static XmlDocument SignedDocument(string base64, int signatures = 1)
		{
			var document = new XmlDocument { PreserveWhitespace = true };
			document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
			XmlNodeList found = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			Assert.Equal(signatures, found.Count);
			foreach (XmlElement element in found)
			{
				var signed = new SignedXml(document);
				signed.LoadXml(element);
				Assert.True(signed.CheckSignature());
			}
			return document;
		}

		public static string Base64(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		/// <summary>Runs a tray menu item as a click on it would, on a thread with its own message loop.</summary>
		public static void ClickTrayItem(string text)
		{
			ToolStripItem item = TrayMenu().Cast<ToolStripItem>().Single(i => i.Text == text);
			var thread = new Thread(() =>
			{
				item.PerformClick();
				Application.Run();
			}) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		/// <summary>Waits for an open window that fits, as a person waits for it to show.</summary>
		public static Form WaitForm(Func<Form, bool> fits, int seconds = 60)
		{
			Form found = null;
			WaitUntil(() =>
			{
				try
				{
					found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && fits(f));
				}
				catch (InvalidOperationException)
				{
					// the list changed while it was read
				}
				return found != null;
			}, seconds, "no such window showed");
			return found;
		}

		public static Form WaitForm(string title, int seconds = 60)
		{
			return WaitForm(f => f.Text == title, seconds);
		}

		/// <summary>Answers a message box: its text, after the button given was pressed.</summary>
		public static string Answer(Form box, DialogResult button)
		{
			// Mono's message box draws its text itself, so the text is read from the box.
			FieldInfo field = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			string text = field == null ? box.Text : (string)field.GetValue(box);
			box.Invoke((Action)(() => box.DialogResult = button));
			return text;
		}

		public static void Type(Form form, string control, string text)
		{
			form.Invoke((Action)(() => form.Controls.Find(control, true)[0].Text = text));
		}

		public static void Press(Form form, string button)
		{
			form.BeginInvoke((Action)(() => ((Button)form.Controls.Find(button, true)[0]).PerformClick()));
		}
	}

	/// <summary>A WebSocket client over TLS, as a browser's boot page would open it.</summary>
	public class WsClient : IDisposable
	{
		private readonly TcpClient tcp;
		private readonly SslStream ssl;
		public int CloseCode = -1;

		public WsClient(int port, string origin, string codebase)
		{
			tcp = new TcpClient("127.0.0.1", port);
			// an answer that never comes fails the test instead of holding the run
			ssl = new SslStream(tcp.GetStream(), false, (a, b, c, d) => true) { ReadTimeout = 120000 };
			ssl.AuthenticateAsClient("localhost");
			string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
			byte[] request = Encoding.ASCII.GetBytes("GET /?codebase=" + Uri.EscapeDataString(codebase) + " HTTP/1.1\r\nHost: localhost:" + port +
				"\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\nOrigin: " + origin + "\r\n\r\n");
			ssl.Write(request, 0, request.Length);
			var header = new StringBuilder();
			while (!header.ToString().EndsWith("\r\n\r\n"))
			{
				header.Append((char)ReadBytes(1)[0]);
			}
			Assert.StartsWith("HTTP/1.1 101", header.ToString());
		}

		public void Send(string text)
		{
			byte[] payload = Encoding.UTF8.GetBytes(text);
			var frame = new MemoryStream();
			frame.WriteByte(0x81);
			if (payload.Length < 126)
			{
				frame.WriteByte((byte)(0x80 | payload.Length));
			}
			else
			{
				frame.WriteByte(0x80 | 127);
				byte[] length = BitConverter.GetBytes((long)payload.Length);
				Array.Reverse(length);
				frame.Write(length, 0, 8);
			}
			byte[] mask = { 1, 2, 3, 4 };
			frame.Write(mask, 0, 4);
			for (int i = 0; i < payload.Length; i++)
			{
				frame.WriteByte((byte)(payload[i] ^ mask[i % 4]));
			}
			ssl.Write(frame.ToArray(), 0, (int)frame.Length);
		}

		/// <summary>The next text message; null once the server closed, with CloseCode set.</summary>
		public string Receive()
		{
			while (true)
			{
				byte[] head = ReadBytes(2);
				int opcode = head[0] & 0x0f;
				long length = head[1] & 0x7f;
				if (length >= 126)
				{
					byte[] extended = ReadBytes(length == 126 ? 2 : 8);
					length = 0;
					foreach (byte b in extended)
					{
						length = (length << 8) | b;
					}
				}
				byte[] payload = ReadBytes((int)length);
				if (opcode == 8)
				{
					CloseCode = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : 0;
					return null;
				}
				if (opcode == 1)
				{
					return Encoding.UTF8.GetString(payload);
				}
			}
		}

		private byte[] ReadBytes(int count)
		{
			byte[] buffer = new byte[count];
			for (int read = 0; read < count;)
			{
				int n = ssl.Read(buffer, read, count - read);
				if (n <= 0)
				{
					throw new EndOfStreamException();
				}
				read += n;
			}
			return buffer;
		}

		/// <summary>Sends a request as the page does; the answer's JSON is read by the caller.</summary>
		public void Request(string classname, string method, params string[] args)
		{
			var request = new Request();
			request.SetClassname(classname);
			request.SetMethod(method);
			request.SetArgs(args);
			request.SetCallback("callback");
			Send(request.JsonEncode());
		}

		public string Call(string classname, string method, params string[] args)
		{
			Request(classname, method, args);
			return Receive();
		}

		public void Dispose()
		{
			ssl.Dispose();
			tcp.Close();
		}
	}
}

/*
 * Runs the document commands against the program that ProgramFixture started: signing, verifying
 * signed and stored documents, HTML views and the remote MOJ check. Each test opens a WebSocket
 * Session and sends requests. Helpers answer the PIN and verify dialogs as a person would while
 * the request waits, and then the JSON answer is decoded. A call that shows a verify dialog must
 * be sent with Request, then the dialog answered, then Receive called; Call would block before the
 * dialog could be answered. The static answered set is shared by every test in the collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using jp.or.telredor.ebidfw.relay.command.model;
using jp.or.telredor.ebidfw.relay.ui;
using Xunit;
using static CoreRelay.Tests.ProgramFixture;

namespace CoreRelay.Tests
{
	/// <summary>Documents: SignDocument, the verifications with their result dialog and the remote check, ShowHTML and stored documents.</summary>
	[Collection("program")]
	public class DocumentTests
	{
		private const string Sign = "EbDocumentSignCommand";
		private const string Html = "EbHTMLViewCommand";
		private const string Source = "<nyusatsu><kingaku>1000</kingaku></nyusatsu>";
		private static readonly string Document = Base64("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Source);
		private const string Xslt = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"html\" encoding=\"UTF-8\"/>"
			+ "<xsl:template match=\"/\"><html><body><p>金額 <xsl:value-of select=\"nyusatsu/kingaku\"/></p></body></html></xsl:template></xsl:stylesheet>";
		/// <summary>
		/// Holds every verify dialog already read, so that a later VerifyDialog waits for a new
		/// window and does not pick up one that is still open from an earlier request.
		/// </summary>
		private static readonly HashSet<Form> answered = new HashSet<Form>();
		private readonly ProgramFixture program;

		public DocumentTests(ProgramFixture program)
		{
			this.program = program;
		}

		/// <summary>Signs the document over wss; the PIN dialog is answered when asked for.</summary>
		private static string SignDocument(WsClient client, bool pin = true)
		{
			// The PIN answer runs on its own task, because Call blocks until the program answers.
			// The tests pass false for later signings in a session, where they expect no PIN
			// dialog.
			Task answer = pin ? Card.AnswerPin() : Task.CompletedTask;
			string signed = Decode<StringValue>(client.Call(Sign, "SignDocument", Document, "", "false")).IsRet();
			answer.Wait();
			return signed;
		}

		private static string Altered(string signed)
		{
			// Changes the amount in the signed text, for example <kingaku>1000</kingaku> becomes
			// <kingaku>9000</kingaku>, and keeps the signature as it was, so verification must
			// fail.
			return Base64(Encoding.UTF8.GetString(Convert.FromBase64String(signed)).Replace(">1000<", ">9000<"));
		}

		/// <summary>Answers the verify dialog of the request sent as a person reads it: each page's text (次 to the next), then 閉じる.</summary>
		private static List<string> VerifyDialog(Action<Form> look = null)
		{
			Form dialog = WaitForm(f => f is EbVerifyDialog && !answered.Contains(f));
			answered.Add(dialog);
			look?.Invoke(dialog);
			var pages = new List<string>();
			Func<string, Control> control = name => dialog.Controls.Find(name, true)[0];
			while (true)
			{
				// The dialog's controls are read through Invoke on its own UI thread. Each page is
				// added before btnNext is checked, so a one-page dialog gives a list of one.
				pages.Add((string)dialog.Invoke((Func<string>)(() => control("txtResult").Text)));
				if (!(bool)dialog.Invoke((Func<bool>)(() => control("btnNext").Enabled)))
				{
					break;
				}
				dialog.Invoke((Action)(() => ((Button)control("btnNext")).PerformClick()));
			}
			Press(dialog, "btnClose");
			return pages;
		}

		/// <summary>A stored-document file as EbLocalDocument reads it: the source, the signed document and the Base64 stylesheet.</summary>
		private string Store(string signed)
		{
			string xml = Encoding.UTF8.GetString(Convert.FromBase64String(signed));
			string path = Path.Combine(program.Root, Guid.NewGuid().ToString("N") + ".xml");
			// The signed document is nested inside LocalDocument after its XML declaration, which
			// is everything up to the first "?>", has been cut off. SignedXml holds the plain
			// Source.
			File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><LocalDocument><SignedXml>" + Source + "</SignedXml>"
				+ xml.Substring(xml.IndexOf("?>") + 2) + "<Base64Xslt>" + Base64(Xslt) + "</Base64Xslt></LocalDocument>");
			return path;
		}

		[Fact]
		public void SignDocumentSignsWithTheCardOrStoresSmallGoods()
		{
			using (WsClient client = program.Session())
			{
				// Called without the third argument, SignDocument is refused with 10005.
				Refused(client, "10005", Sign, "SignDocument", Document, "");

				// PreserveWhitespace keeps the text as it was signed, so CheckSignature sees the
				// same bytes.
				var signed = new XmlDocument { PreserveWhitespace = true };
				signed.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(SignDocument(client))));
				var signature = (XmlElement)signed.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
				// The Signature element is expected in the default namespace, with no ds: prefix.
				Assert.Equal("", signature.Prefix);
				var check = new SignedXml(signed);
				check.LoadXml(signature);
				Assert.True(check.CheckSignature());
				Assert.Equal("1000", signed.SelectSingleNode("/SignedDocument/Object/nyusatsu/kingaku").InnerText);

				// With "true" the answer is the document wrapped in SignedDocument/Object, and
				// this test checks only its text.
				string small = Decode<StringValue>(client.Call(Sign, "SignDocument", Document, "", "true")).IsRet();
				Assert.Contains("<SignedDocument><Object>" + Source + "</Object></SignedDocument>", Encoding.UTF8.GetString(Convert.FromBase64String(small)));
			}
		}

		[Fact]
		public void VerifyDocumentAndSimpleVerifyDocumentAnswerTrueOrAnErrorForAnAlteredDocument()
		{
			using (WsClient client = program.Session())
			{
				string signed = SignDocument(client);
				Assert.True(Decode<BooleanValue>(client.Call(Sign, "VerifyDocument", signed, "")).IsRet());
				Assert.True(Decode<BooleanValue>(client.Call(Sign, "SimpleVerifyDocument", signed, "", "R-1")).IsRet());

				foreach (string method in new[] { "VerifyDocument", "SimpleVerifyDocument" })
				{
					Refused(client, "10044", Sign, method, Altered(signed), "");
				}
			}
		}

		[Fact]
		public void VerifyDocument2ShowsEachSignaturesCertificateAndTheFailureOfAnAlteredDocument()
		{
			// These myApps lines set the verify dialog's size, which is checked as 700 by 500
			// below.
			using (WsClient client = program.Session(myApps: "EbVerifyDialog.WIDTH=700\nEbVerifyDialog.HEIGHT=500"))
			{
				Task pin = Card.AnswerPin();
				// SignOperator and then SignObserver on its result each ask for the PIN, which
				// gives two signatures and so two certificate pages.
				string once = Decode<StringValue>(client.Call("EbMultiSignedCommand", "SignOperator", Document, "", "", "true")).IsRet();
				pin.Wait();
				pin = Card.AnswerPin();
				string twice = Decode<StringValue>(client.Call("EbMultiSignedCommand", "SignObserver", once, "", "", "true")).IsRet();
				pin.Wait();

				System.Drawing.Size size = default;
				client.Request(Sign, "VerifyDocument2", twice, "");
				// The size is read through look while the dialog is still open.
				List<string> pages = VerifyDialog(f => size = f.Size);
				Assert.True(Decode<BooleanValue>(client.Receive()).IsRet());
				Assert.Equal(new System.Drawing.Size(700, 500), size);
				Assert.Equal(2, pages.Count);
				Assert.StartsWith("署名検証成功", pages[0]);
				Assert.Contains("[証明書(1/2)]", pages[0]);
				Assert.Contains("[証明書(2/2)]", pages[1]);
				foreach (string expected in new[] { "認証局会社名：Test CA", "組織名：テスト建設", "職名 or 個人名：入札 太郎", "有効期限：", "署名アルゴリズム：SHA256withRSA", "鍵長：2048 ビット" })
				{
					Assert.Contains(expected, pages[0]);
				}

				client.Request(Sign, "VerifyDocument2", Altered(twice), "");
				Assert.StartsWith("署名検証失敗", VerifyDialog()[0]);
				Assert.Equal("10044", Decode<Error>(client.Receive()).GetCode());
			}
		}

		[Fact]
		public void VerifyLocalDocumentAndSimpleVerifyLocalDocumentCheckTheStoredDocument()
		{
			using (WsClient client = program.Session())
			{
				string path = Store(SignDocument(client));
				foreach (string method in new[] { "VerifyLocalDocument", "SimpleVerifyLocalDocument" })
				{
					client.Request(Sign, method, path, "");
					Assert.StartsWith("署名検証成功", VerifyDialog()[0]);
					Assert.True(Decode<BooleanValue>(client.Receive()).IsRet());
				}

				// A stored document with an altered signature fails with 10026. A missing file is
				// refused with 10027, along with its error box.
				client.Request(Sign, "VerifyLocalDocument", Store(Altered(SignDocument(client, false))), "");
				Assert.StartsWith("署名検証失敗", VerifyDialog()[0]);
				Assert.Equal("10026", Decode<Error>(client.Receive()).GetCode());

				Refused(client, "10027", Sign, "VerifyLocalDocument", path + ".missing", "");
			}
		}

		[Fact]
		public void ShowHTMLAnswersTheHtmlWithTheKeysReplaced()
		{
			string html = "<html><body>@NAME@ 様 @DATE@</body></html>";
			using (WsClient client = program.Session())
			{
				// With no keys the HTML comes back unchanged. The second call splits the keys and
				// values on ",": @NAME@ becomes 入札 太郎 and @DATE@ becomes 令和6年4月1日.
				Assert.Equal(html, Decode<StringValue>(client.Call(Html, "ShowHTML", Base64(html), "")).IsRet());
				Assert.Equal("<html><body>入札 太郎 様 令和6年4月1日</body></html>",
					Decode<StringValue>(client.Call(Html, "ShowHTML", Base64(html), "@NAME@,@DATE@", "入札 太郎,令和6年4月1日", ",", "")).IsRet());
			}
		}

		[Fact]
		public void ShowLocalDocumentAnswersTheStoredDocumentAsHtmlAfterItsVerification()
		{
			using (WsClient client = program.Session())
			{
				string path = Store(SignDocument(client));
				// Every verify level, "0", "1" and "2", gives the HTML made by the stored
				// stylesheet.
				foreach (string verify in new[] { "0", "1", "2" })
				{
					Assert.Contains("<p>金額 1000</p>", Decode<StringValue>(client.Call(Html, "ShowLocalDocument", path, verify, "", "")).IsRet());
				}

				// An altered stored document is refused with 10031 when verified at level "1". A
				// missing file is refused with 10032.
				Refused(client, "10031", Html, "ShowLocalDocument", Store(Altered(SignDocument(client, false))), "1", "", "");

				Refused(client, "10032", Html, "ShowLocalDocument", path + ".missing", "0", "", "");
			}
		}

		[Fact]
		public void RemoteCheckLetsTheVerifyServletDecideForAMojCertificate()
		{
			int port = ProgramFixture.FreePort();
			HttpListener servlet = VerifyServlet.Servlet.Start(port);
			string card = Path.Combine(program.WrapperDir, "card.p12");
			// IssueCard overwrites card.p12, so the standard card is saved here and written back
			// in finally for the other tests.
			byte[] standardCard = File.ReadAllBytes(card);
			try
			{
				// The MOJ CA is made trusted through trust/ and issues a card that replaces the
				// one in the reader.
				Card moj = Card.TrustedCa(program.WrapperDir, "CN=MOJ,O=法務省,C=JP");
				moj.IssueCard(program.WrapperDir, "CN=登記 花子,O=テスト商事,C=JP");
				using (WsClient client = program.Session("http://127.0.0.1:" + port + "/ebid/", "RemoteVerifyMojCertificate=true\nVerifyServletName=verify"))
				{
					client.Request(Sign, "VerifyDocument2", SignDocument(client), "R-1");
					// The issuer shows as 法務省, from the O= part of the CA's name, and the servlet
					// accepts it because the issuer holds 法務省.
					Assert.Contains("認証局会社名：法務省", VerifyDialog()[0]);
					Assert.True(Decode<BooleanValue>(client.Receive()).IsRet());

					// the servlet refuses an expired certificate, which no local check looks at here
					moj.IssueCard(program.WrapperDir, "CN=登記 花子,O=テスト商事,C=JP", DateTime.UtcNow.AddHours(-1));
					client.Request(Sign, "VerifyDocument2", SignDocument(client, false), "R-2");
					string page = VerifyDialog()[0];
					Assert.StartsWith("署名検証失敗", page);
					Assert.Contains("証明書の有効期間外です。", page);
					Assert.Equal("10044", Decode<Error>(client.Receive()).GetCode());
				}

				// a server that drops the connection without an answer: the page tells the network error
				var dropping = new TcpListener(IPAddress.Loopback, 0);
				dropping.Start();
				Task.Run(() =>
				{
					using (TcpClient connection = dropping.AcceptTcpClient())
					{
						var request = new StreamReader(connection.GetStream(), Encoding.ASCII);
						int length = 0;
						// Reads the header lines up to the blank one and keeps Content-Length.
						// Substring(15) skips "Content-Length:", and int.Parse allows the leading
						// space.
						for (string line = request.ReadLine(); !string.IsNullOrEmpty(line); line = request.ReadLine())
						{
							length = line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) ? int.Parse(line.Substring(15)) : length;
						}
						char[] body = new char[length];
						// Reads the whole form body. The using block then closes the connection
						// without writing any response.
						for (int read = 0; read < length;)
						{
							read += request.Read(body, read, length - read);
						}
					}
				});
				// The listener was bound to port 0, so its real port is read from LocalEndpoint.
				using (WsClient client = program.Session("http://127.0.0.1:" + ((IPEndPoint)dropping.LocalEndpoint).Port + "/ebid/", "RemoteVerifyMojCertificate=true\nVerifyServletName=verify"))
				{
					client.Request(Sign, "VerifyDocument2", SignDocument(client), "R-3");
					// (Mono's own null reference message has no full stop)
					Assert.DoesNotContain(new NullReferenceException().Message.TrimEnd('.'), VerifyDialog()[0]);
					Assert.Equal("10044", Decode<Error>(client.Receive()).GetCode());
				}
				dropping.Stop();
			}
			finally
			{
				// Runs even when an assertion fails, so the standard card comes back and the
				// servlet stops.
				File.WriteAllBytes(card, standardCard);
				servlet.Stop();
			}
		}
	}
}

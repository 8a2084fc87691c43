/*
 * Calls EbUtilsCommand methods over a session: era date conversion both ways, detecting a changed
 * IC card, zipped uploads with or without signatures, LargeSign, ShowLocalDocument, the open-file
 * dialog and FileCopy. FileList creates the files that uploads need, and UploadedZip unpacks an
 * upload's answer into a ZipArchive. Calls that sign answer the PIN dialog with Card.AnswerPin, as
 * in SigningTests, and Refused checks error codes. The IC card test rewrites card.p12 and restores
 * its bytes in a finally block so later tests see the original card.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using jp.or.telredor.ebidfw.relay.command.model;
using Xunit;
using static CoreRelay.Tests.ProgramFixture;

namespace CoreRelay.Tests
{
	/// <summary>EbUtilsCommand: dates, IC card change, uploads, large signature, document, file dialog and copy.</summary>
	[Collection("program")]
	public class UtilsTests
	{
		private readonly ProgramFixture program;

		public UtilsTests(ProgramFixture program)
		{
			this.program = program;
		}

		/// <summary>Files as the page names them: Windows paths joined with '/'.</summary>
		private string FileList(params string[] names)
		{
			// Each call gets its own GUID-named folder, so equal file names from different tests
			// do not collide.
			string folder = Path.Combine(program.Root, "files-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			foreach (string name in names)
			{
				File.WriteAllText(Path.Combine(folder, name), "内容 " + name);
			}
			// Each '/' in a path becomes '\', and the paths are joined with '/'. For example,
			// "/r/files-x/見積書.txt" and "/r/files-x/図面.pdf" become
			// "\r\files-x\見積書.txt/\r\files-x\図面.pdf".
			return string.Join("/", names.Select(n => Path.Combine(folder, n).Replace('/', '\\')));
		}

		[Fact]
		public void DatesConvertBothWays()
		{
			using (WsClient client = program.Open())
			{
				// 2026 falls in Reiwa 8 (2026 − 2018). The reverse conversion writes minutes
				// without zero padding, so "9:05" comes back as "9:5".
				Assert.Equal("令和8年12月13日（日） 9時5分", Decode<StringValue>(client.Call("EbUtilsCommand", "Seireki2wareki", "2026/12/13 9:05", "")).IsRet());
				Assert.Equal("2026/12/13 9:5", Decode<StringValue>(client.Call("EbUtilsCommand", "Wareki2seireki", "令和8年12月13日（日） 9時5分", "")).IsRet());
				// A third argument is a format string. "ggge年" gives only the era and the year.
				Assert.Equal("令和8年", Decode<StringValue>(client.Call("EbUtilsCommand", "Seireki2wareki", "2026/12/13 9:05", "ggge年", "")).IsRet());
				// Text that is not a date gives an empty string, not an error.
				Assert.Equal("", Decode<StringValue>(client.Call("EbUtilsCommand", "Seireki2wareki", "日付ではない", "")).IsRet());
				// The second argument is missing, so the call is refused with 10005.
				Refused(client, "10005", "EbUtilsCommand", "Wareki2seireki", "2026/12/13 9:05");
			}
		}

		/// <summary>
		/// The cases are the first day of Reiwa and the last days of Heisei, Showa and Meiji.
		/// </summary>
		[Theory]
		[InlineData("2019/05/01 0:00", "令和1年5月1日（水） 0時0分")]
		[InlineData("2019/04/30 23:59", "平成31年4月30日（火） 23時59分")]
		[InlineData("1989/01/07 23:59", "昭和64年1月7日（土） 23時59分")]
		[InlineData("1912/07/29 0:00", "明治45年7月29日（月） 0時0分")]
		public void ErasChangeOnTheirFirstDay(string seireki, string wareki)
		{
			using (WsClient client = program.Open())
			{
				Assert.Equal(wareki, Decode<StringValue>(client.Call("EbUtilsCommand", "Seireki2wareki", seireki, "")).IsRet());
				// Both sides are parsed before comparing, because the returned minutes are not
				// padded ("0:0").
				Assert.Equal(DateTime.Parse(seireki), DateTime.Parse(Decode<StringValue>(client.Call("EbUtilsCommand", "Wareki2seireki", wareki, "")).IsRet()));
			}
		}

		[Fact]
		public void IsIcCardChangedSeesAnotherCard()
		{
			string reader = Path.Combine(program.WrapperDir, "card.p12");
			byte[] card = File.ReadAllBytes(reader);
			using (WsClient client = program.Session())
			{
				// Before any card has been read in the session, the answer is true.
				Assert.True(Decode<BooleanValue>(client.Call("EbUtilsCommand", "IsIcCardChanged", "")).IsRet());
				Task pin = Card.AnswerPin();
				client.Call("EbRandomKeySignCommand", "GetCert", "");
				pin.Wait();
				// After GetCert has read the card, the same card counts as unchanged.
				Assert.False(Decode<BooleanValue>(client.Call("EbUtilsCommand", "IsIcCardChanged", "")).IsRet());
				try
				{
					program.Ca.IssueCard(program.WrapperDir, "CN=別の 人,O=テスト建設,C=JP");
					Assert.True(Decode<BooleanValue>(client.Call("EbUtilsCommand", "IsIcCardChanged", "")).IsRet());
				}
				finally
				{
					// card.p12 is written back from the bytes read at the start.
					File.WriteAllBytes(reader, card);
				}
			}
		}

		[Fact]
		public void UploadFilesZipsTheFilesSignedOrNot()
		{
			string files = FileList("見積書.txt", "図面.pdf");
			using (WsClient client = program.Session())
			{
				// The unsigned zip holds the files' contents in the order they were named.
				ZipArchive plain = UploadedZip(Decode<StringValue>(client.Call("EbUtilsCommand", "UploadFilesNoSign", files, "")).IsRet());
				Assert.Equal(new[] { "内容 見積書.txt", "内容 図面.pdf" }, plain.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));

				Task pin = Card.AnswerPin();
				ZipArchive signed = UploadedZip(Decode<StringValue>(client.Call("EbUtilsCommand", "UploadFiles", files, "")).IsRet());
				pin.Wait();
				// In the signed zip, each file is an XML document carrying its own signature.
				Assert.Equal(2, signed.Entries.Count);
				foreach (ZipArchiveEntry entry in signed.Entries)
				{
					// PreserveWhitespace keeps the document byte for byte as signed. Reformatting
					// it would change the digest.
					var document = new XmlDocument { PreserveWhitespace = true };
					document.Load(entry.Open());
					var signature = new SignedXml(document);
					signature.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
					// CheckSignature() with no key checks against the key carried in the
					// signature's KeyInfo.
					Assert.True(signature.CheckSignature());
				}

				// Naming a file that does not exist is refused with 10020.
				Refused(client, "10020", "EbUtilsCommand", "UploadFilesNoSign", files.Replace("図面.pdf", "無い.pdf"), "");
			}
		}

		private static ZipArchive UploadedZip(string ret)
		{
			string envelope = Encoding.UTF8.GetString(Convert.FromBase64String(ret));
			Assert.StartsWith("<eBidUploadFiles>", envelope);
			// The tags take 17 + 18 = 35 characters. For a 45-character envelope, this keeps the
			// 10 Base64 characters starting at index 17.
			string zip = envelope.Substring("<eBidUploadFiles>".Length, envelope.Length - "<eBidUploadFiles></eBidUploadFiles>".Length);
			return new ZipArchive(new MemoryStream(Convert.FromBase64String(zip)));
		}

		[Fact]
		public void LargeSignSignsTheDocument()
		{
			using (WsClient client = program.Session())
			{
				Task pin = Card.AnswerPin();
				StringValue ret = Decode<StringValue>(client.Call("EbUtilsCommand", "LargeSign", ProgramFixture.Base64("<doc>大きな文書</doc>"), ""));
				pin.Wait();
				// The returned value is Base64 of UTF-8 text that still contains the signed
				// content.
				Assert.Contains("大きな文書", Encoding.UTF8.GetString(Convert.FromBase64String(ret.IsRet())));
			}
		}

		[Fact]
		public void ShowLocalDocumentHandsTheDocumentToTheShowApplication()
		{
			string document = Path.Combine(program.Root, "document.html");
			File.WriteAllText(document, "<html></html>");
			using (WsClient client = program.Session())
			{
				Assert.True(Decode<BooleanValue>(client.Call("EbUtilsCommand", "ShowLocalDocument", document)).IsRet());
			}
			// The document's path must show up in FileManagerLog. The test waits up to 30 for it.
			ProgramFixture.WaitUntil(() => File.Exists(program.FileManagerLog) && File.ReadAllText(program.FileManagerLog).Contains(document), 30, "the document was not shown");
		}

		[Fact]
		public void OpenFileDialogAnswersTheChosenFileOrNothing()
		{
			string file = Path.Combine(program.Root, "chosen.txt");
			File.WriteAllText(file, "12345");
			using (WsClient client = program.Session())
			{
				client.Request("EbUtilsCommand", "OpenFileDialog");
				Form dialog = ProgramFixture.WaitForm("ファイルを選択");
				dialog.Invoke((Action)(() =>
				{
					// The exact-type check excludes ComboBox subclasses, leaving the empty
					// file-name box.
					dialog.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = file;
					dialog.Controls.OfType<Button>().Single(b => b.Text == "Open").PerformClick();
				}));
				// The answer is "path|size". "12345" is 5 bytes, so it ends in "|5".
				Assert.Equal(file + "|5", Decode<StringValue>(client.Receive()).IsRet());

				client.Request("EbUtilsCommand", "OpenFileDialog");
				dialog = ProgramFixture.WaitForm("ファイルを選択");
				dialog.BeginInvoke((Action)(() => dialog.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick()));
				// Cancelling leaves the path empty, so the answer starts with "|".
				Assert.StartsWith("|", Decode<StringValue>(client.Receive()).IsRet());
			}
		}

		[Fact]
		public void FileCopyWritesIntoTheLargeFileFolderOnly()
		{
			using (WsClient client = program.Session())
			{
				// FileCopy writes the Base64-decoded content and returns the path it wrote.
				string path = Decode<StringValue>(client.Call("EbUtilsCommand", "FileCopy", "入札書.xml", ProgramFixture.Base64("<a/>"))).IsRet();
				Assert.Equal("<a/>", File.ReadAllText(path));
				string second = Decode<StringValue>(client.Call("EbUtilsCommand", "FileCopy", "second.xml", ProgramFixture.Base64("<b/>"))).IsRet();
				// A second copy removes the first file, so the folder holds one copied file at a
				// time.
				Assert.False(File.Exists(path));
				Assert.True(File.Exists(second));

				// A name that climbs out of the folder with ".." is refused with 19999.
				Refused(client, "19999", "EbUtilsCommand", "FileCopy", "../outside.xml", ProgramFixture.Base64("<c/>"));
			}
		}
	}
}

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using jp.or.telredor.ebidfw.relay.command.model;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using static CoreRelay.Tests.ProgramFixture;

namespace CoreRelay.Tests
{
	/// <summary>Attachments, bid and application documents, planned prices.</summary>
	[Collection("program")]
	public class AttachmentTests : IDisposable
	{
		/// <summary>
		/// The DATA elements start empty; once the bid part is decrypted, BIDPRICE holds the price
		/// passed in (e.g. 1000000) and BIDAMOUNT holds the quantity (e.g. 15).
		/// </summary>
		private const string Frame = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><DOCUMENT><BIDPRICE><DATA></DATA></BIDPRICE><BIDAMOUNT><DATA></DATA></BIDAMOUNT></DOCUMENT>";
		/// <summary>
		/// This part stays unencrypted: its KOUJI text is read straight from the document part
		/// without opening anything.
		/// </summary>
		private const string Plain = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><PLAIN><KOUJI>道路工事</KOUJI></PLAIN>";
		/// <summary>
		/// The bid's commands print more lines than the console box shows, so the box scrolls; under Mono's
		/// X11 driver the console's thread then waits in ScrollWindow for an X event that the tray's or the IC
		/// card window's thread takes first, and hangs (seen in nearly every test run here, in one run of two
		/// by hand over wss). So these tests are skipped under Mono; the commands themselves are unchanged.
		/// </summary>
		private const string MonoConsoleHang = "Mono's X11 driver hangs the console when it scrolls";
		private readonly ProgramFixture program;
		/// <summary>
		/// Each test instance gets its own directory, so files with the same name in different
		/// tests never meet.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "attach-" + Guid.NewGuid().ToString("N"));

		public AttachmentTests(ProgramFixture program)
		{
			this.program = program;
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			// The delete is recursive, so it also removes every file that File wrote.
			Directory.Delete(dir, true);
		}

		/// <summary>Writes an attachment file and answers its path as the page sends it (Windows style).</summary>
		private string File(string name, string content)
		{
			System.IO.File.WriteAllText(Path.Combine(dir, name), content);
			// Only the returned path uses backslashes; the file itself is written under the native
			// path, so the command has to accept both separators.
			return Path.Combine(dir, name).Replace('/', '\\');
		}

		private static string Key(AsymmetricCipherKeyPair keys)
		{
			// The key goes over as Base64 of the DER SubjectPublicKeyInfo, which is the form the
			// commands take as a key argument.
			return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keys.Public).GetEncoded());
		}

		private static XmlElement First(XmlNode node, string name)
		{
			// Only the first match in document order counts, by qualified name at any depth. When
			// no element has the name, this answers null and the caller then fails on it.
			return (XmlElement)(node is XmlDocument document ? document.GetElementsByTagName(name) : ((XmlElement)node).GetElementsByTagName(name))[0];
		}

		/// <summary>Opens the EncryptedData inside a part with the private key and the EncryptedKey inside a key part.</summary>
		private static byte[] Open(XmlElement dataPart, XmlElement keyPart, AsymmetricCipherKeyPair keys)
		{
			var encryptedKey = new EncryptedKey();
			encryptedKey.LoadXml(First(keyPart, "EncryptedKey"));
			var encryptedData = new EncryptedData();
			encryptedData.LoadXml(First(dataPart, "EncryptedData"));
			using (RSA rsa = DotNetUtilities.ToRSA((RsaPrivateCrtKeyParameters)keys.Private))
			using (Aes aes = Aes.Create())
			{
				// The true flag unwraps with RSA-OAEP, so the command must wrap the symmetric key
				// with OAEP or this throws.
				aes.Key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, rsa, true);
				// The IV is taken from the start of the cipher value, as XML Encryption lays it
				// out.
				return new EncryptedXml().DecryptData(encryptedData, aes);
			}
		}

		private static XmlDocument Xml(byte[] bytes)
		{
			var document = new XmlDocument();
			// GetString keeps a UTF-8 byte order mark as U+FEFF, and LoadXml rejects it before the
			// declaration.
			document.LoadXml(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
			return document;
		}

		/// <summary>The content of a zip entry, a signed Attach-file document, as it went in.</summary>
		private static string Unzip(byte[] zip, string name)
		{
			using (var archive = new ZipArchive(new MemoryStream(zip)))
			using (var reader = new StreamReader(archive.GetEntry(name).Open()))
			{
				XmlDocument attach = Xml(Encoding.UTF8.GetBytes(reader.ReadToEnd()));
				// Attach-file holds the file's bytes as Base64, and they are read back as UTF-8
				// text.
				return Encoding.UTF8.GetString(Convert.FromBase64String(First(attach, "Attach-file").InnerText));
			}
		}

		private static string Sha256Hex(string content)
		{
			using (SHA256 sha = SHA256.Create())
			{
				// This gives upper-case hex without dashes, e.g. "AB-CD" becomes "ABCD"; callers
				// compare it ignoring case.
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
			}
		}

		[Fact]
		public void ZipCommandAnswersTheSizeAfterAndBeforeZipping()
		{
			string a = File("a.txt", new string('a', 5000)), b = File("b.csv", "1,2,3");
			using (WsClient client = program.Session())
			{
				// CheckSize answers the zipped size. Five thousand repeated 'a' compress to well
				// under 1000 bytes.
				long zipped = long.Parse(Decode<StringValue>(client.Call("EbZipCommand", "CheckSize", a + "/" + b, "cb")).IsRet());
				Assert.InRange(zipped, 1, 1000);
				// Several paths are joined with '/', and the original size is their sum: 5000 + 5
				// = 5005.
				Assert.Equal("5005", Decode<StringValue>(client.Call("EbZipCommand", "CheckOriginalSize", a + "/" + b, "cb")).IsRet());
				Assert.Equal("5", Decode<StringValue>(client.Call("EbZipCommand", "CheckLargeSize", b, "cb")).IsRet());
			}
		}

		[Fact]
		public void FileListChecksAnswerTheirErrorCodes()
		{
			string a = File("a.txt", "a"), empty = File("empty.txt", "");
			// Each case pairs an input with the code its error dialog shows. In order: empty list,
			// the same name differing only in case, an empty file, no extension, a missing file,
			// and '&' in the name.
			var cases = new[]
			{
				new[] { "", "10016" },
				new[] { a + "/" + a.Replace("a.txt", "A.TXT"), "10017" },
				new[] { empty, "10018" },
				new[] { File("noext", "x"), "10019" },
				new[] { a.Replace("a.txt", "missing.txt"), "10020" },
				new[] { File("a&b.txt", "x"), "10049" },
			};
			using (WsClient client = program.Session())
			{
				foreach (string method in new[] { "CheckSize", "CheckOriginalSize" })
				{
					foreach (string[] c in cases)
					{
						// Request, not Call: the error dialog is read first, and the reply (-1) is
						// received after it.
						client.Request("EbZipCommand", method, c[0], "cb");
						// The dialog text carries the code as "-NNNNN]".
						Assert.Contains("-" + c[1] + "]", ErrorDialog());
						Assert.Equal("-1", Decode<StringValue>(client.Receive()).IsRet());
					}
				}
			}
		}

		[Fact]
		public void NyusatsusyoChecksDigitLimitsAndFileSizes()
		{
			string a = File("a.txt", new string('a', 3000)), b = File("b.txt", "bb");
			using (WsClient client = program.Session())
			{
				foreach (string method in new[] { "CheckNyusatsuKingaku", "CheckNyusatsuSuryo" })
				{
					// Twelve digits are accepted ("0"); thirteen digits or any non-digit are
					// refused ("-1").
					Assert.Equal("0", Decode<StringValue>(client.Call("EbNyusatsusyoCommand", method, "123456789012", "cb")).IsRet());
					Assert.Equal("-1", Decode<StringValue>(client.Call("EbNyusatsusyoCommand", method, "1234567890123", "cb")).IsRet());
					Assert.Equal("-1", Decode<StringValue>(client.Call("EbNyusatsusyoCommand", method, "12a", "cb")).IsRet());
				}
				Assert.InRange(long.Parse(Decode<StringValue>(client.Call("EbNyusatsusyoCommand", "CheckSize2", a, b, "cb")).IsRet()), 1, 1000);
				// The two files count separately and add up: 3000 + 2 = 3002.
				Assert.Equal("3002", Decode<StringValue>(client.Call("EbNyusatsusyoCommand", "CheckOriginalSize2", a, b, "cb")).IsRet());
				// An empty first path is left out, leaving only b's 2 bytes.
				Assert.Equal("2", Decode<StringValue>(client.Call("EbNyusatsusyoCommand", "CheckOriginalSize2", "", b, "cb")).IsRet());
			}
		}

		[Fact(Skip = MonoConsoleHang)]
		public void NyusatsusyoAttachEncryptsAndSignsTheBid()
		{
			AsymmetricCipherKeyPair bidKeys = Card.NewKeys(), detailKeys = Card.NewKeys();
			string detail = File("utiwake.txt", "内訳書");
			using (WsClient client = program.Session())
			{
				// PIN answering starts before the blocking Call, because the command asks for the
				// PIN before it replies. Wait then brings any failure of the answering task to
				// light.
				Task pin = Card.AnswerPin();
				StringValue bid = Decode<StringValue>(client.Call("EbNyusatsusyoCommand", "Attach", detail, Base64(Frame), Base64(Plain), Key(bidKeys), Key(detailKeys), "1000000", "cb", "false"));
				pin.Wait();
				XmlDocument document = SignedDocument(bid.IsRet(), 4);
				XmlElement part = First(document, "eBidDocumentPart");
				XmlDocument price = Xml(Open(part, First(document, "eBidSymmKeyPart"), bidKeys));
				Assert.Equal("1000000", price.GetElementsByTagName("BIDPRICE")[0].InnerText);
				// The hash in the reply is over the encrypted price bytes, not the plain price.
				byte[] cipher = Convert.FromBase64String(First(First(part, "EncryptedData"), "CipherValue").InnerText);
				using (SHA256 sha = SHA256.Create())
				{
					Assert.Equal(Convert.ToBase64String(sha.ComputeHash(cipher)), bid.GetArgs().Last());
				}
				Assert.Equal("道路工事", First(part, "KOUJI").InnerText);
				// The detail sits under its own key pair and key part, and its plaintext is a zip.
				byte[] zip = Open(First(document, "eBidDetailPart"), First(document, "eBidDetailSymmKeyPart"), detailKeys);
				Assert.Equal("内訳書", Unzip(zip, "utiwake.txt"));

				// a price over its digit limit is refused before anything is made
				Refused(client, "10015", "EbNyusatsusyoCommand", "Attach", detail, Base64(Frame), Base64(Plain), Key(bidKeys), Key(detailKeys), "1234567890123", "cb", "false");
			}
		}

		[Fact(Skip = MonoConsoleHang)]
		public void NyusatsusyoAttach2PutsTheQuantityAndTheProposalUnderTheBidsKey()
		{
			AsymmetricCipherKeyPair bidKeys = Card.NewKeys(), detailKeys = Card.NewKeys();
			string detail = File("utiwake.txt", "内訳書"), tei = File("teian.txt", "提案値");
			using (WsClient client = program.Session())
			{
				Task pin = Card.AnswerPin();
				StringValue bid = Decode<StringValue>(client.Call("EbNyusatsusyoCommand", "Attach2", detail, tei, Base64(Frame), Base64(Plain), Key(bidKeys), Key(detailKeys), "2000", "15", "cb", "false"));
				pin.Wait();
				XmlDocument document = SignedDocument(bid.IsRet(), 4);
				XmlElement part = First(document, "eBidDocumentPart");
				// The quantity and the proposal zip below both open with the bid's key part and
				// the bid's keys.
				Assert.Equal("15", Xml(Open(part, First(document, "eBidSymmKeyPart"), bidKeys)).GetElementsByTagName("BIDAMOUNT")[0].InnerText);
				Assert.Equal("提案値", Unzip(Open(First(part, "eBidAssesmentEncryptedDocument"), First(document, "eBidSymmKeyPart"), bidKeys), "teian.txt"));
			}
		}

		[Fact(Skip = MonoConsoleHang)]
		public void NyusatsusyoAttachLargeKeepsTheLargeFileOutAndItsHashIn()
		{
			AsymmetricCipherKeyPair bidKeys = Card.NewKeys(), detailKeys = Card.NewKeys();
			string detail = File("utiwake.txt", "内訳書"), tei = File("teian.txt", "提案値"), large = File("large.dat", "大容量");
			using (WsClient client = program.Session())
			{
				foreach (string[] args in new[]
				{
					new[] { "AttachLarge", detail, large, Base64(Frame), Base64(Plain), Key(bidKeys), Key(detailKeys), "3000", "cb", "false" },
					new[] { "AttachLarge2", detail, tei, large, Base64(Frame), Base64(Plain), Key(bidKeys), Key(detailKeys), "4000", "cb", "false" },
				})
				{
					// Only the first method in the loop has a PIN dialog answered; AttachLarge2
					// runs with none answered.
					Task pin = args[0] == "AttachLarge" ? Card.AnswerPin() : Task.CompletedTask;
					// args[0] is the method name, and the rest are its arguments.
					StringValue bid = Decode<StringValue>(client.Call("EbNyusatsusyoCommand", args[0], args.Skip(1).ToArray()));
					pin.Wait();
					XmlDocument document = SignedDocument(bid.IsRet(), 4);
					// The large file itself is absent from the document; only the SHA-256 hex of
					// its content is there, compared ignoring case.
					Assert.Equal(Sha256Hex("大容量"), First(First(document, "eBidDetailPart"), "eBidUnencryptedFingerPrint").InnerText, true);
					// args[Length - 3] is the price ("3000" or "4000"), which sits before "cb" and
					// "false".
					Assert.Equal(args[args.Length - 3], Xml(Open(First(document, "eBidDocumentPart"), First(document, "eBidSymmKeyPart"), bidKeys)).GetElementsByTagName("BIDPRICE")[0].InnerText);
				}
			}
		}

		[Fact]
		public void ShinseisyoAttachEncryptsAndSignsTheApplication()
		{
			AsymmetricCipherKeyPair keys = Card.NewKeys();
			string a = File("shinsei.txt", "申請書添付"), ve = File("ve.txt", "VE提案"), large = File("large.dat", "大容量");
			string application = Base64("<?xml version=\"1.0\" encoding=\"UTF-8\"?><DOCUMENT><NAME>申請</NAME></DOCUMENT>");
			using (WsClient client = program.Session())
			{
				Task pin = Card.AnswerPin();
				StringValue result = Decode<StringValue>(client.Call("EbShinseisyoCommand", "Attach", a, ve, application, Key(keys), "cb", "false"));
				pin.Wait();
				XmlDocument document = SignedDocument(result.IsRet(), 3);
				Assert.Equal("申請", First(document, "NAME").InnerText);
				// This one key part opens both appendices.
				XmlElement symmKey = First(document, "eBidSymmKeyPart");
				Assert.Equal("申請書添付", Unzip(Open(First(document, "eBidApplyAppedix"), symmKey, keys), "shinsei.txt"));
				Assert.Equal("VE提案", Unzip(Open(First(document, "eBidApplyAppedix2"), symmKey, keys), "ve.txt"));

				document = SignedDocument(Decode<StringValue>(client.Call("EbShinseisyoCommand", "AttachLarge", a, large, application, Key(keys), "cb", "false")).IsRet(), 3);
				// Here the name starts "ebid", not "eBid" as in the bid document, and
				// GetElementsByTagName is case-sensitive.
				Assert.Equal(Sha256Hex("大容量"), First(document, "ebidUnencryptedFingerPrint").InnerText, true);

				// without attachments the application is refused unless myApps omits them
				Refused(client, "10022", "EbShinseisyoCommand", "Attach", "", application, Key(keys), "cb", "false");
			}
			// With this option, AttachLarge accepts an empty attachment list.
			using (WsClient client = program.Session(myApps: "OmitShinseisyoAttachLarge=true"))
			{
				Task pin = Card.AnswerPin();
				StringValue result = Decode<StringValue>(client.Call("EbShinseisyoCommand", "AttachLarge", "", large, application, Key(keys), "cb", "false"));
				pin.Wait();
				// With no attachments there are two parts and no key part at all.
				XmlDocument document = SignedDocument(result.IsRet(), 2);
				Assert.Empty(document.GetElementsByTagName("eBidSymmKeyPart"));
			}
		}

		[Fact]
		public void PlannedPriceRoundTripsThroughTheCard()
		{
			// The prices are encrypted to the user's own card certificate, so the card can decrypt
			// them again.
			string cardKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(program.User.Certificate.GetPublicKey()).GetEncoded());
			using (WsClient client = program.Session())
			{
				foreach (string method in new[] { "CheckYoteiKakaku", "CheckChosaKijunKakaku" })
				{
					Assert.Equal("0", Decode<StringValue>(client.Call("EbPlannedPriceCommand", method, "123456789012", "cb")).IsRet());
					Assert.Equal("-1", Decode<StringValue>(client.Call("EbPlannedPriceCommand", method, "1234567890123", "cb")).IsRet());
				}
				// Empty prices answer an empty string, with no PIN answered.
				Assert.Equal("", Decode<StringValue>(client.Call("EbPlannedPriceCommand", "EncryptPrice", cardKey, "", "", "", "cb")).IsRet());
				Assert.Equal("", Decode<StringValue>(client.Call("EbPlannedPriceCommand", "DecryptPrice", "", "", "cb")).IsRet());

				Task pin = Card.AnswerPin();
				string encrypted = Decode<StringValue>(client.Call("EbPlannedPriceCommand", "EncryptPrice", cardKey, "1000000", "900000", "1", "85", "cb")).IsRet();
				pin.Wait();
				XmlDocument document = SignedDocument(encrypted, 2);
				// The wrapped key's CipherValue goes to DecryptPrice as its own argument, next to
				// the whole document.
				string encKey = First(First(document, "EncryptedKey"), "CipherValue").InnerText;
				Assert.Equal("1000000,900000,1,85", Decode<StringValue>(client.Call("EbPlannedPriceCommand", "DecryptPrice", encKey, encrypted, "cb")).IsRet());

				// The answer always has four fields: a value left off the end comes back empty,
				// giving "500,,2,".
				encrypted = Decode<StringValue>(client.Call("EbPlannedPriceCommand", "EncryptPrice", cardKey, "500", "", "2", "cb")).IsRet();
				encKey = First(First(SignedDocument(encrypted, 2), "EncryptedKey"), "CipherValue").InnerText;
				Assert.Equal("500,,2,", Decode<StringValue>(client.Call("EbPlannedPriceCommand", "DecryptPrice", encKey, encrypted, "cb")).IsRet());

				// a planned price the page leaves out (null) leaves only its field empty
				encrypted = Decode<StringValue>(client.Call("EbPlannedPriceCommand", "EncryptPrice", cardKey, null, "900000", "1", "cb")).IsRet();
				encKey = First(First(SignedDocument(encrypted, 2), "EncryptedKey"), "CipherValue").InnerText;
				Assert.Equal(",900000,1,", Decode<StringValue>(client.Call("EbPlannedPriceCommand", "DecryptPrice", encKey, encrypted, "cb")).IsRet());
			}
		}
	}
}

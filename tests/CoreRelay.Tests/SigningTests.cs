/*
 * Exercises the signing commands over a session. CreateProperties writes property files into the
 * site's cache folder. Random-key, login-name and operator/observer signatures each return a
 * document that SignedDocument parses. Each PIN dialog is answered by a Card.AnswerPin task that
 * is started before the call that raises it and waited on after the reply. The PIN and the name
 * typed in the dialog stay with the session, so later calls can sign without a dialog. Refused
 * checks the error code that comes back for a call.
 */
using System;
using System.IO;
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
	/// <summary>CreateProperties and the card's signatures: random key, login name, multi signatures, certificates.</summary>
	[Collection("program")]
	public class SigningTests
	{
		private readonly ProgramFixture program;

		public SigningTests(ProgramFixture program)
		{
			this.program = program;
		}

		[Fact]
		public void CreatePropertiesSavesThePropertyFiles()
		{
			string codebase = "https://ebid.example.jp/init/";
			// The first and third strings end up as myApps.properties and crls.properties.
			// algorithm.properties only has to exist.
			using (WsClient client = program.Session(codebase, "DIALOG_FLAG=false", "", "crl1=none.crl"))
			{
				// Same folder naming as the cache: the URL-encoded codebase with "%" replaced by
				// "+".
				string folder = Path.Combine(program.CacheDir, System.Web.HttpUtility.UrlEncode(codebase).Replace("%", "+"));
				Assert.Equal("DIALOG_FLAG=false", File.ReadAllText(Path.Combine(folder, "myApps.properties")));
				Assert.Equal("crl1=none.crl", File.ReadAllText(Path.Combine(folder, "crls.properties")));
				Assert.True(File.Exists(Path.Combine(folder, "algorithm.properties")));

				// A second CreateProperties in the same session is refused with 19999.
				Refused(client, "19999", "EbInitializeCommand", "CreateProperties", "", "");
			}
		}

		[Fact]
		public void SignRandomKeyAsksThePinOnceThenSignsWithTheCachedPin()
		{
			using (WsClient client = program.Session())
			{
				Task pin = Card.AnswerPin();
				// The returned value is a signed XML document. It carries the random key that was
				// passed in and a non-empty public key.
				StringValue first = Decode<StringValue>(client.Call("EbRandomKeySignCommand", "SignRandomKey", "", "R-0001", "", "false", "false", "true"));
				pin.Wait();
				XmlDocument document = SignedDocument(first.IsRet());
				Assert.Equal("R-0001", document.GetElementsByTagName("randomKey")[0].InnerText);
				Assert.NotEmpty(document.GetElementsByTagName("publicKey")[0].InnerText);

				// the PIN is cached: no dialog this time, and the name typed before is in the document
				StringValue second = Decode<StringValue>(client.Call("EbRandomKeySignCommand", "SignRandomKey", "", "R-0002", "", "false", "false", "true"));
				document = SignedDocument(second.IsRet());
				Assert.Equal("R-0002", document.GetElementsByTagName("randomKey")[0].InnerText);
				// No name was passed to the first AnswerPin, so this name comes from its default
				// and shows that the dialog's name was kept.
				Assert.Equal("入札 太郎", document.GetElementsByTagName("loginName")[0].InnerText);
			}
		}

		[Fact]
		public void SignRandomKeyRefusesAWrongPinAndAnswersCancel()
		{
			using (WsClient client = program.Session())
			{
				Task answers = Task.Run(() =>
				{
					// All three dialogs come one after another during the same call: a wrong PIN,
					// the error message, then a cancelled retry. That is why one task answers them
					// in order.
					Card.AnswerPin("9999").Wait();
					ErrorDialog();
					Card.AnswerPin(cancel: true).Wait();
				});
				Error error = Decode<Error>(client.Call("EbRandomKeySignCommand", "SignRandomKey", "", "R-0003", "", "false", "false", "true"));
				answers.Wait();
				// Cancelling the retry ends the call with STATUS_CANCEL_PIN and code 10050, not
				// with a signature.
				Assert.Equal(Error.STATUS_CANCEL_PIN, error.GetStatus());
				Assert.Equal("10050", error.GetCode());

				// This call has one argument fewer than the call above and is refused with 10005.
				Refused(client, "10005", "EbRandomKeySignCommand", "SignRandomKey", "", "R-0004", "", "false", "false");
			}
		}

		[Fact]
		public void AlgorithmPolicyRefusesATooShortLocalKey()
		{
			// The first call, which asks for the PIN, still signs under this policy.
			using (WsClient client = program.Session(algorithm: "keyLength.RSA.4096=,"))
			{
				Task pin = Card.AnswerPin();
				client.Call("EbRandomKeySignCommand", "SignRandomKey", "", "R-0005", "", "false", "false", "true");
				pin.Wait();
				// the second signature is made with the local key, which the policy refuses
				Refused(client, "19999", "EbRandomKeySignCommand", "SignRandomKey", "", "R-0006", "", "false", "false", "true");
			}
		}

		[Fact]
		public void GetCertAnswersTheCardsCertificateAndGetNewCertAsksThePinAgain()
		{
			// The expected value is the Base64 of the card certificate's encoded bytes.
			string expected = Convert.ToBase64String(program.User.Certificate.GetEncoded());
			using (WsClient client = program.Session())
			{
				Task pin = Card.AnswerPin();
				Assert.Equal(expected, Decode<StringValue>(client.Call("EbRandomKeySignCommand", "GetCert", "")).IsRet());
				pin.Wait();
				pin = Card.AnswerPin();
				// GetNewCert shows the PIN dialog again even though GetCert has just read the
				// card.
				Assert.Equal(expected, Decode<StringValue>(client.Call("EbRandomKeySignCommand", "GetNewCert", "")).IsRet());
				// A true result shows that the second dialog appeared and was answered within a
				// second of the reply.
				Assert.True(pin.Wait(1000));
			}
		}

		[Fact]
		public void SignLoginNameSignsTheDialogsNameOrTheNameGiven()
		{
			using (WsClient client = program.Session())
			{
				// Before any PIN has been entered, a login-name signature is refused with 10025,
				// even when a name is given. The same call succeeds later in this test.
				Refused(client, "10025", "EbLoginNameSignCommand", "SignLoginName", "入札 次郎", "");

				Task pin = Card.AnswerPin(name: "入札 太郎");
				// InputPinNo alone caches the PIN and the typed name, which the next call then
				// signs.
				client.Call("EbMultiSignedCommand", "InputPinNo");
				pin.Wait();
				StringValue fromDialog = Decode<StringValue>(client.Call("EbLoginNameSignCommand", "SignLoginName", ""));
				Assert.Equal("入札 太郎", SignedDocument(fromDialog.IsRet()).GetElementsByTagName("loginName")[0].InnerText);
				StringValue given = Decode<StringValue>(client.Call("EbLoginNameSignCommand", "SignLoginName", "入札 次郎", ""));
				Assert.Equal("入札 次郎", SignedDocument(given.IsRet()).GetElementsByTagName("loginName")[0].InnerText);
			}
		}

		[Fact]
		public void SignOperatorAndObserverKeepBothSignatures()
		{
			string document = ProgramFixture.Base64("<?xml version=\"1.0\" encoding=\"UTF-8\"?><kaifu><kingaku>1000</kingaku></kaifu>");
			using (WsClient client = program.Session())
			{
				Task pin = Card.AnswerPin(name: "執行 一郎");
				StringValue operatorSigned = Decode<StringValue>(client.Call("EbMultiSignedCommand", "SignOperator", document, "", "", "true"));
				pin.Wait();
				SignedDocument(operatorSigned.IsRet());
				// The third element of the returned args is the name typed in the dialog.
				Assert.Equal("執行 一郎", operatorSigned.GetArgs()[2]);

				pin = Card.AnswerPin(name: "立会 二郎");
				// The observer signs the operator's signed output, so the result still contains
				// the original amount 1000 under both signatures.
				StringValue observerSigned = Decode<StringValue>(client.Call("EbMultiSignedCommand", "SignObserver", operatorSigned.IsRet(), "", "", "true"));
				pin.Wait();
				Assert.Contains("1000", SignedDocument(observerSigned.IsRet(), 2).OuterXml);
				Assert.Equal("立会 二郎", observerSigned.GetArgs()[2]);

				// "false" keeps the cached PIN: no dialog
				StringValue regist = Decode<StringValue>(client.Call("EbMultiSignedCommand", "SignRegist", document, "", "", "false"));
				// SignRegist returns the document it was given, unchanged.
				Assert.Equal(document, regist.IsRet());
			}
		}

		[Fact]
		public void InputPinNoAnswersTheNameOrCancel()
		{
			using (WsClient client = program.Session())
			{
				Task pin = Card.AnswerPin(name: "入力 三郎");
				// InputPinNo answers with the name typed in the dialog.
				Assert.Equal("入力 三郎", Decode<StringValue>(client.Call("EbMultiSignedCommand", "InputPinNo")).IsRet());
				pin.Wait();
				pin = Card.AnswerPin(cancel: true);
				Assert.Equal(Error.STATUS_CANCEL_PIN, Decode<Error>(client.Call("EbMultiSignedCommand", "InputPinNo")).GetStatus());
				pin.Wait();
			}
		}
	}
}

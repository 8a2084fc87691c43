// Test helper: makes the IC cards of the CA wrapper stand-in: a test CA (trusted through the
// wrapper folder's trust/) and PKCS#12 card files whose password is the PIN.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using jp.or.telredor.ebidfw.relay.ui;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CoreRelay.Tests
{
	public class Card
	{
		public const string Pin = "1234";
		private static readonly SecureRandom random = new SecureRandom();
		private static int serial = 1;
		public readonly AsymmetricCipherKeyPair Keys;
		public readonly X509Certificate Certificate;

		private Card(AsymmetricCipherKeyPair keys, X509Certificate certificate)
		{
			Keys = keys;
			Certificate = certificate;
		}

		public static AsymmetricCipherKeyPair NewKeys()
		{
			var generator = new RsaKeyPairGenerator();
			generator.Init(new KeyGenerationParameters(random, 2048));
			return generator.GenerateKeyPair();
		}

		/// <summary>A CA whose certificate is put in the wrapper folder's trust/.</summary>
		public static Card TrustedCa(string wrapperDir, string name)
		{
			AsymmetricCipherKeyPair keys = NewKeys();
			X509Certificate cert = Issue(name, keys.Public, name, keys.Private, DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddYears(5));
			Directory.CreateDirectory(Path.Combine(wrapperDir, "trust"));
			File.WriteAllBytes(Path.Combine(wrapperDir, "trust", Guid.NewGuid().ToString("N") + ".cer"), cert.GetEncoded());
			return new Card(keys, cert);
		}

		/// <summary>Issues a card to the subject and puts it in the reader (card.p12 of the wrapper folder).</summary>
		public Card IssueCard(string wrapperDir, string subject, DateTime? notAfter = null)
		{
			AsymmetricCipherKeyPair keys = NewKeys();
			X509Certificate cert = Issue(subject, keys.Public, Certificate.SubjectDN.ToString(), Keys.Private, DateTime.UtcNow.AddDays(-1), notAfter ?? DateTime.UtcNow.AddYears(1));
			var store = new Pkcs12StoreBuilder().Build();
			store.SetKeyEntry("card", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert), new X509CertificateEntry(Certificate) });
			using (var file = File.Create(Path.Combine(wrapperDir, "card.p12")))
			{
				store.Save(file, Pin.ToCharArray(), random);
			}
			return new Card(keys, cert);
		}

		private static X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, string issuer, AsymmetricKeyParameter signer, DateTime notBefore, DateTime notAfter)
		{
			var generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(BigInteger.ValueOf(Interlocked.Increment(ref serial)));
			generator.SetIssuerDN(new X509Name(issuer));
			generator.SetSubjectDN(new X509Name(subject));
			generator.SetNotBefore(notBefore);
			generator.SetNotAfter(notAfter);
			generator.SetPublicKey(publicKey);
			return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer));
		}

		/// <summary>Answers the next PIN dialog as a person would: types the PIN and the name, then OK (or Cancel).</summary>
		public static Task AnswerPin(string pin = Pin, string name = "入札 太郎", bool cancel = false)
		{
			return Task.Run(() =>
			{
				Form dialog = ProgramFixture.WaitForm(f => f is PinInputForm);
				if (cancel)
				{
					ProgramFixture.Press(dialog, "cancelButton");
					return;
				}
				ProgramFixture.Type(dialog, "pinBox", pin);
				ProgramFixture.Type(dialog, "tantoBox", name);
				ProgramFixture.Press(dialog, "oKButton");
			});
		}
	}
}

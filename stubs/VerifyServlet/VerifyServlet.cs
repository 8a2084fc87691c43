// A stand-in for the e-bidding server's verify servlet, that EbDocumentVerifier calls through
// EbServletCaller for a MOJ certificate when RemoteVerifyMojCertificate is on.
// It listens on http://127.0.0.1:PORT/ (PORT the first argument; any path is the servlet) and
// answers each POST of the form field xmlData (Base64 of <verifyData><randomKey/><X509Certificate/></verifyData>)
// with <verifyResult><result>true|false</result><message>…</message></verifyResult> (UTF-8).
// The decision, plainly: result is true when the certificate is within its validity period now and
// its issuer name holds "法務省" or "MOJ"; otherwise false, with the reason in message.
// A request it cannot read answers HTTP 400.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace VerifyServlet
{
	public static class Servlet
	{
		public static void Main(string[] args)
		{
			Start(int.Parse(args[0]));
			Console.WriteLine("verify servlet on http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>Starts listening on 127.0.0.1:port; Stop() on the listener ends it.</summary>
		public static HttpListener Start(int port)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					try
					{
						Answer(listener.GetContext());
					}
					catch (Exception)
					{
						// the listener was stopped, or the caller went away
					}
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		private static void Answer(HttpListenerContext context)
		{
			string reply;
			try
			{
				string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
				string xml = Encoding.UTF8.GetString(Convert.FromBase64String(HttpUtility.ParseQueryString(body)["xmlData"]));
				var request = new XmlDocument { XmlResolver = null };
				request.LoadXml(xml);
				var certificate = new X509Certificate2(Convert.FromBase64String(request.GetElementsByTagName("X509Certificate")[0].InnerText));
				reply = Verify(certificate);
			}
			catch (Exception)
			{
				context.Response.StatusCode = 400;
				context.Response.Close();
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(reply);
			context.Response.ContentType = "text/xml; charset=UTF-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		/// <summary>The answer for the certificate: valid now and issued by MOJ (法務省).</summary>
		public static string Verify(X509Certificate2 certificate)
		{
			bool result = false;
			string message;
			DateTime now = DateTime.Now;
			if (now < certificate.NotBefore || now > certificate.NotAfter)
			{
				message = "証明書の有効期間外です。";
			}
			else if (certificate.Issuer.IndexOf("法務省") < 0 && certificate.Issuer.IndexOf("MOJ", StringComparison.OrdinalIgnoreCase) < 0)
			{
				message = "法務省の発行した証明書ではありません。";
			}
			else
			{
				result = true;
				message = "証明書は有効です。";
			}
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><verifyResult><result>" + (result ? "true" : "false")
				+ "</result><message>" + System.Security.SecurityElement.Escape(message) + "</message></verifyResult>";
		}
	}
}

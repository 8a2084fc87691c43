/*
 * Serves the HTTPS boot endpoint. Listen accepts TCP clients in a loop and passes each to Receive
 * on the thread pool, which completes a TLS handshake, reads the request head and answers it. A
 * "GET /boot " request starts a WebSocketSecureServer on its own thread with a fresh ShareData and
 * command table, then returns the boot page pointing at the server's port. Other requests get 404,
 * and a full store or a failed start gets 503.
 */
using jp.or.telredor.ebidfw.relay.ui;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using jp.or.telredor.ebidfw.relay;

namespace jp.or.telredor.ebidfw.relay
{
	class SecureServer
	{
		private const int MaxRequestLength = 65536;
		private readonly TcpListener listener;
    private ShareData shareData;
		public SecureServer(ShareData shareData)
		{
			// An empty white list is created so that MakeHTML can always read the file.
			if (!File.Exists(ShareData.PropDir + "EbWhiteList.txt"))
			{
				using (File.Create(ShareData.PropDir + "EbWhiteList.txt"))
				{
				}
			}
      this.shareData = shareData;
      listener = new TcpListener(shareData.IPv6Bind ? IPAddress.IPv6Any : IPAddress.Any, shareData.SslPort);
    }

		public async Task Listen()
		{
			CoreRelay.logger.Info("SSL Server Start");
			listener.Start();
			while (true)
			{
				CoreRelay.logger.Debug("before AcceptTcpClientAsync");
				TcpClient client = await listener.AcceptTcpClientAsync();
				CoreRelay.logger.Debug("after AcceptTcpClientAsync");
				CoreRelay.logger.Debug("before Task.Run");
        // The handler task is not awaited, so the loop goes back to accepting while earlier
        // clients are still being served.
        Task.Run(() => Receive(client)).ContinueWith(t =>
        {
          CoreRelay.logger.Debug("ContinueWith logic start");
          if (t.Exception != null)
          {
            CoreRelay.logger.Error(t.Exception.Message, t.Exception);
            // Only an exception whose message begins with this text is rethrown from the
            // continuation; other exceptions are only logged.
            if(t.Exception.Message.StartsWith("通常、各ソケット アドレスに対してプロトコル、ネットワーク アドレス、またはポートのどれか"))
            {
              throw t.Exception;
            }
          }
          CoreRelay.logger.Debug("ContinueWith logic end");
        });


				CoreRelay.logger.Debug("after Task.Run");
			}
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Receive(TcpClient client)
		{
			WebSocketSecureServer wss = null;
			try
			{
				using (client)
				{
					using (SslStream sslStream = new SslStream(client.GetStream()))
					{
            string request;
            // The certificate file is opened with the stored password for every connection and
            // disposed once the handshake is done.
            using (X509Certificate2 cert = new X509Certificate2(ShareData.CertDir + "CoreRelay.pfx", shareData.WebPassWord))
            {

              sslStream.AuthenticateAsServer(cert);

            }
            request = ReadRequest(sslStream);
            CoreRelay.logger.Debug($"受信:{request}");
						// An empty request means the client sent nothing before closing, or the
						// read failed.
						if (request.Length == 0)
						{
							sslStream.Close();
							return;
						}
            
            // Because of the trailing space, "GET /booted" does not match and gets 404.
            if (request.Contains("GET /boot "))
						{
							if (CoreRelay.webSocketStoreTask.isWebSocketLimit())
							{
								CoreRelay.logger.Info($"WebSocket起動上限を越えました。(起動数：{ CoreRelay.webSocketStoreTask.getWebSocketCount() })");
								var bodyBuffer = CreateErrorBody("503");
								var headerBuffer = CreateResponseHeader(bodyBuffer, "503 Service Unavailable");
								sslStream.Write(headerBuffer, 0, headerBuffer.Length);
								sslStream.Write(bodyBuffer, 0, bodyBuffer.Length);
								sslStream.Close();
								return;
							}
							ShareData websocketData = CreateWebSocketShareData(shareData);
							try
							{
								wss = new WebSocketSecureServer();

								Thread WebSocketSecureServerThread = new Thread(new ParameterizedThreadStart(wss.Execute));
								WebSocketSecureServerThread.Start(websocketData);
								// Polls every 100 ms until the server thread reports Running or
								// another status.
								while (wss.GetStatus() == WebSocketSecureServer.Starting)
								{
									Thread.Sleep(100);
								}
								if (wss.GetStatus() == WebSocketSecureServer.Running)
								{
									websocketData.Port = wss.GetSelectedPort();
									var bodyBuffer = Encoding.UTF8.GetBytes(MakeHTML(ShareData.PropDir + "EbWhiteList.txt", wss.GetSelectedPort().ToString()));
									var headerBuffer = CreateResponseHeader(bodyBuffer, "200 OK");
									sslStream.Write(headerBuffer, 0, headerBuffer.Length);
									sslStream.Write(bodyBuffer, 0, bodyBuffer.Length);
									sslStream.Close();
									// The server is registered with the store only after the
									// response has been written.
									CoreRelay.webSocketStoreTask.SetWebSocketList(wss, wss.GetSelectedPort());
								}
								else
								{
									WebSocketSecureServerThread.Join();
									var bodyBuffer = CreateErrorBody("503");
									var headerBuffer = CreateResponseHeader(bodyBuffer, "503 Service Unavailable");
									sslStream.Write(headerBuffer, 0, headerBuffer.Length);
									sslStream.Write(bodyBuffer, 0, bodyBuffer.Length);
									sslStream.Close();
								}
							}
							catch
							{
								// A non-IO failure closes a started server and is rethrown, so it
								// reaches the logging continuation in Listen. IO failures are
								// logged below instead.
								if (wss != null)
								{
									wss.Close();
								}
								throw;
							}

						}
						else
						{
              var bodyBuffer = CreateErrorBody("404");
              var headerBuffer = CreateResponseHeader(bodyBuffer, "404 Not Found");
              sslStream.Write(headerBuffer, 0, headerBuffer.Length);
              sslStream.Write(bodyBuffer, 0, bodyBuffer.Length);
              sslStream.Close();
            }
					}
				}
			}
			catch (IOException ex)
			{
				CoreRelay.logger.Error(ex.Message, ex);
			}
		}

		private byte[] CreateErrorBody(string code)
		{
			CoreRelay.logger.Debug(code);
			// For "404" the body is
			// "<html><head><title>404</title></head><body>404</body></html>\n", which is 61 bytes.
			string htmlStr = string.Format("<html><head><title>{0}</title></head><body>{0}</body></html>\n", code);
			return Encoding.UTF8.GetBytes(htmlStr);
		}

		private byte[] CreateResponseHeader(byte[] bodyBuffer, string code)
		{
			// Content-length takes the body's UTF-8 byte count, so bodies are encoded before
			// headers are built. Header lines end in a bare \n, and a blank line closes the block.
			string headerStr = string.Format("HTTP/1.1 {0}" +
				"\nAccept-Ranges: bytes" +
				"\nConnection: Keep-Alive" +
				"\nContent-length: {1}" +
				"\nContent-type: text/html; charset=UTF-8" +
				"\nKeep-Alive: timeout=5, max=99" +
				"\nServer: Apache/2.4.33(Win64) OpenSSL/1.1.0h" +
				"\nPragma: no-chache" +
				"\nCache-Control: no-chache ;must-revalidate" +
				"\nExpires: Mon, 1 Jan 1990 01:01:01 GMT" +
				"\n\n", code, bodyBuffer.Length);
			return Encoding.UTF8.GetBytes(headerStr);
		}
    
    private ShareData CreateWebSocketShareData(ShareData shareData)
    {
      ShareData ret = new ShareData();
      CommandProp cp = new CommandProp();
      // Building a new dictionary here gives each WebSocket session its own command objects, each
      // initialised with this new ShareData.
      ret.Commanddic = cp.GetCommandDictionary(ret);
      ret.Ret = shareData.Ret;
      ret.Prop = shareData.Prop;
      ret.WebPassWord = shareData.WebPassWord;
      ret.IPv6Bind = shareData.IPv6Bind;
			ret.LargeFileTmpDirectory = shareData.LargeFileTmpDirectory;
			ret.SslPort = shareData.SslPort;
      return ret;
    }

		private string ReadRequest(Stream sslStream)
		{
			byte[] buf = new byte[2048];
			StringBuilder sb = new StringBuilder();
			int bytesRead = -1;
			do
			{

				try
				{
					bytesRead = sslStream.Read(buf, 0, buf.Length);
				}
				catch (IOException ex)
				{
					CoreRelay.logger.Debug(ex);
					bytesRead = 0;
				}
				var decoder = Encoding.UTF8.GetDecoder();
				var chars = new char[decoder.GetCharCount(buf, 0, bytesRead)];
				decoder.GetChars(buf, 0, bytesRead, chars, 0);
				sb.Append(chars);

				// Reading stops at a blank line (CRLF CRLF or LF LF), at end of stream, after a
				// read error, or once 65536 characters are collected. The limit is checked after
				// appending, so the result can exceed it by up to one chunk.
				if (sb.ToString().EndsWith("\r\n\r\n") || sb.ToString().EndsWith("\n\n") || bytesRead == 0)
				{
					break;
				}

				if (sb.Length >= MaxRequestLength)
				{
					break;
				}

			} while (true);
			return sb.ToString();
		}
		private string MakeHTML(string whiteListPath, string port)
		{
			string boot_html = global::CoreRelay.Properties.Resources.boot;
			string[] white_list = File.ReadAllLines(whiteListPath);
			string ws_url = "wss://localhost:" + port + "/";
			ws_url = boot_html.Replace("%ws_url%", Sanitaize(ws_url));

			var sb = new StringBuilder();
			foreach(string url in white_list)
			{
				if(!url.StartsWith("#"))
				{
					string white_url = Sanitaize(url);
					sb.Append("'" + white_url + "',");
				}
			}
			string s = sb.ToString();
			if(s.Length > 0)
			{
				s = s.Substring(0, s.Length - 1);
			}
			return ws_url.Replace("%white_list%", s);

		}

    private string Sanitaize(string plain_text)
    {
      //HTMLのspceialchars。"と'はしておかないとXSSされる可能性があるので
      //http://jvndb.jvn.jp/ja/contents/2019/JVNDB-2019-006069.htmlの文字参照2部分が対策で必要
      plain_text = plain_text.Replace("&", "&amp;");
      // Runs after the & replacement so that these new entities are not escaped again; for
      // example, "a<'b" becomes "a&lt;&#39;b".
      plain_text = plain_text.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
      return plain_text;
    }
  }
}

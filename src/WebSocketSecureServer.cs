/*
 * Runs one local-only secure WebSocket relay endpoint on a port the system picks, and blocks the
 * calling thread until that endpoint is told to stop. Execute sends Fleck's logging to log4net,
 * starts a TLS listener, and attaches per-connection callbacks that all share one ShareData. When
 * a connection opens, it records the client's codebase and replies with a connect message. Each
 * text message is decoded into ShareData.Req, run through CommandExecutor and answered with
 * ShareData.Ret. Status moves from Starting to Running after a successful Start, or to Error on
 * failure; a socket close or Close() sets Stop, and Execute then leaves its polling loop and
 * removes this instance from the shared store.
 */
using Fleck;
using jp.or.telredor.ebidfw.relay.command.model;
using log4net;
using System;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Web;

namespace jp.or.telredor.ebidfw.relay
{
    public class WebSocketSecureServer
    {
        /// <summary>
        /// Status codes returned by GetStatus; Execute waits only while the value is Running, so
        /// storing any other value ends the wait.
        /// </summary>
        internal static readonly int Stop = 0;
        internal static readonly int Starting = 1;
        internal static readonly int Running = 2;
        internal static readonly int Error = 3;
        /// <summary>
        /// Written by Execute, the Fleck close callback and Close, and read by GetStatus, so it is
        /// touched from several threads.
        /// </summary>
        private int Status = Starting;
        /// <summary>
        /// Read back from the listener after Start, because port 0 lets the system choose; it stays
        /// zero when Start fails.
        /// </summary>
        private int SelectedPort;

        public WebSocketSecureServer()
        {
        }

        /// <summary>
        /// The parameter is typed object so the method can serve as a thread start routine;
        /// anything other than a ShareData fails the cast before a listener exists.
        /// </summary>
        internal void Execute(object shareDataObjects)
        {
            ShareData shareData = (ShareData)shareDataObjects;
            ILog logger = LogManager.GetLogger(typeof(FleckLog));
            // LogAction is a static Fleck hook, so each call replaces the mapping for every Fleck
            // server in the process; any level other than Debug, Error or Warn is logged as Info.
            FleckLog.LogAction = (level, message, ex) =>
            {
                switch (level)
                {
                    case LogLevel.Debug:
                        logger.Debug(message, ex);
                        break;
                    case LogLevel.Error:
                        logger.Error(message, ex);
                        break;
                    case LogLevel.Warn:
                        logger.Warn(message, ex);
                        break;
                    default:
                        logger.Info(message, ex);
                        break;
                }
            };
            try
            {
                // Binds the any-address of IPv6 or IPv4, depending on IPv6Bind; port 0 makes the
                // system assign a free port, which is later stored in SelectedPort.
                WebSocketServer webSocketServer = new WebSocketServer(shareData.IPv6Bind
                                                                          ? "wss://[0000:0000:0000:0000:0000:0000:0000:0000]:0"
                                                                          : "wss://0.0.0.0:0"); // 0指定で動的にポートが指定される
                // The PFX under CertDir is opened with WebPassWord; a missing file or a wrong
                // password throws into the catch below, which sets Error.
                webSocketServer.Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(ShareData.CertDir + "CoreRelay.pfx", shareData.WebPassWord);
                // サポートしない暗号化方式は削除しておく
                webSocketServer.EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                // Fleck runs this handler for each accepted connection. The callbacks are attached
                // first, so that the HandshakeException thrown by the client IP or Origin check
                // below reaches OnError.
                webSocketServer.Start(delegate (IWebSocketConnection socket)
                {
                    socket.OnOpen = delegate
                    {
                        // The dummy host exists only so the request path parses as an absolute Uri
                        // and its query string can be read.
                        Uri uri = new Uri("http://dummy" + socket.ConnectionInfo.Path);
                        // The codebase value is URL-encoded and then each '%' becomes '+', which
                        // gives a directory-safe name; for example "a/b" becomes "a%2fb" and then
                        // "a+2fb".
                        shareData.CodeBase = HttpUtility.UrlEncode(HttpUtility.ParseQueryString(uri.Query).Get("codebase"));  //WS指定のしかたが違う為加工する
                        shareData.CodeBase = string.Copy(shareData.CodeBase.Replace("%", "+"));
                        // Also cached per thread for code that reads CacheCodeBase.
                        jp.or.telredor.ebidfw.common.utility.environment.ThreadStaticDataAccess.CacheCodeBase = string.Copy(shareData.CodeBase);
                        // Each distinct codebase gets its own cache directory under PropCacheDir,
                        // created on first use.
                        if (!System.IO.Directory.Exists(shareData.PropCacheDir + "\\" + shareData.CodeBase))
                        {
                            System.IO.Directory.CreateDirectory(shareData.PropCacheDir + "\\" + shareData.CodeBase); //コードベースが異なる場合に作る
                        }
                        Connect response = new Connect("connected", ShareData.VersionInfo);
                        socket.Send(response.JsonEncode());
                        CoreRelay.logger.Debug("WSS OPEN PORT=" + shareData.Port);
                    };
                    socket.OnClose = delegate
                    {
                        // Setting Stop ends Execute's loop, so closing any connection of this
                        // server ends the wait and unregisters the server.
                        GC.Collect();
                        Status = Stop;
                        CoreRelay.logger.Debug("WSS CLOSE PORT=" + shareData.Port);
                    };
                    socket.OnMessage = delegate (string message)
                    {
                        // Request
                        try
                        {
                            // Request and reply both pass through the shared ShareData; the reply
                            // sent is whatever Ret holds after Execute returns.
                            shareData.Req = WebSocketMessageBase.JsonDecode<Request>(message);
                            // Execute
                            CommandExecutor commandExecutor = new CommandExecutor();
                            commandExecutor.Execute(shareData);
                        }
                        catch (Exception ex)
                        {
                            // Unknonwn error
                            Error responseUnknownErr = new Error();
                            // A decode or execution failure is answered with an Error message
                            // carrying an empty code, so the client still gets a reply.
                            responseUnknownErr.SetCode("");
                            shareData.Ret = responseUnknownErr;
                            CoreRelay.logger.Error(ex.Message, ex);
                        }
                        // Response
                        socket.Send(shareData.Ret.JsonEncode());
                        CoreRelay.logger.Debug("SEND JSON DATA = " + shareData.Ret.JsonEncodeLogSafe());
                    };
                    socket.OnError = delegate (Exception e)
                    {
                        // Fleckが例外をハンドリング出来るようにexceptionを処理するのを実装しなければならないから

                        if (e is HandshakeException)
                        {
                            // These strings must match the messages thrown at the end of the
                            // connection handler exactly; any other error is left to Fleck.
                            if (e.Message == "invalid connection. client ip is local only." || e.Message == "A bad connection was detected.")
                            {
                                if (socket is WebSocketConnection webSocketConnection)
                                {
                                    // A close frame with status 403 is sent first; the raw socket
                                    // is closed and disposed once that send completes or fails.
                                    var responseBytes = webSocketConnection.Handler.FrameClose((short)HttpStatusCode.Forbidden);
                                    webSocketConnection.Socket.Send(responseBytes, () =>
                                    {
                                        webSocketConnection.Socket.Close();
                                        webSocketConnection.Socket.Dispose();
                                    }, err =>
                                    {
                                        FleckLog.Error(err.Message, err);
                                        webSocketConnection.Socket.Close();
                                        webSocketConnection.Socket.Dispose();
                                    });
                                }
                            }
                        }
                    };


                    // Only IPv4 or IPv6 loopback clients are accepted.
                    if (socket.ConnectionInfo.ClientIpAddress != "127.0.0.1" && socket.ConnectionInfo.ClientIpAddress != "::1")
                    {
                        CoreRelay.logger.Error("接続できるのはlocalhostのみです。IP=" + socket.ConnectionInfo.ClientIpAddress);
                        Console.WriteLine("接続できるのはlocalhostのみです。IP=" + socket.ConnectionInfo.ClientIpAddress);
                        throw new HandshakeException("invalid connection. client ip is local only.");
                    }

                    if (("https://localhost:" + shareData.SslPort).CompareTo(socket.ConnectionInfo.Origin) != 0)
                    {
                        System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("://");
                        // Replaces the first "://" so the logged origin reads as "(scheme)rest",
                        // for example "(https)host:8443".
                        string origin = "(" + regex.Replace(socket.ConnectionInfo.Origin, ")", 1);
                        CoreRelay.logger.Error("localhost以外からの接続を検出しました。 origin=" + origin + "、IP=" + socket.ConnectionInfo.ClientIpAddress);
                        Console.WriteLine("localhost以外からの接続を検出しました。 origin = " + origin + "、IP = " + socket.ConnectionInfo.ClientIpAddress);
                        throw new HandshakeException("A bad connection was detected.");
                    }
                });
                // Reached only when the certificate loads and Start succeeds.
                Status = Running;
                SelectedPort = webSocketServer.Port;
            }
            catch (Exception e)
            {
                Status = Error;
                CoreRelay.logger.Error("予期しないエラーが発生しました。", e);
                // Returns without entering the wait loop and without touching the store list.
                return;
            }

            do
            {
                // Polls every 100 ms; because it is a do-while, it sleeps at least once even if
                // Status has already changed.
                Thread.Sleep(100);
            } while (Status == Running);

            //WSSサーバにCloseのフラグが立ったら、サーバを終了しプロセスを終了させる
            CoreRelay.logger.Info("ソケットのクローズを検知したためWSSサーバを停止します。");

            // The entry is removed by matching this instance together with SelectedPort.
            CoreRelay.logger.Debug("切断イベントを検出　ソケット番号:" + SelectedPort);
            //ソケットの閉塞に合わせてstaticなWsListから対象を削除する
            CoreRelay.webSocketStoreTask.RemoveWebSocketList(this, SelectedPort);
        }

        public int GetSelectedPort()
        {
            return SelectedPort;
        }

        public int GetStatus()
        {
            return Status;
        }

        /// <summary>
        /// Sets Stop so Execute leaves its loop and unregisters this instance.
        /// </summary>
        public void Close()
        {
            Status = Stop;
        }
    }
}

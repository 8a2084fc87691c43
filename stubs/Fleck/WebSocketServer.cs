// Stand-in for the Fleck WebSocket server library, written for this project.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Fleck
{
    /// <summary>
    /// Listens on "ws://address:port" or "wss://address:port" (address is an IP literal, IPv6
    /// in brackets; port 0 lets the OS choose). Every accepted client gets its own background
    /// thread for the TLS handshake, the HTTP upgrade and then its frames.
    /// </summary>
    public class WebSocketServer
    {
        private const int HandshakeTimeoutMilliseconds = 10000;
        private readonly bool secure;
        private readonly IPAddress address;
        private readonly int requestedPort;
        private TcpListener listener;

        public WebSocketServer(string location)
        {
            ParseLocation(location, out secure, out address, out requestedPort);
            Port = requestedPort;
        }

        /// <summary>Server certificate, with private key; required for wss.</summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// The default here is TLS 1.0, 1.1 and 1.2. In Fleck this property starts as None, and for
        /// a wss location Start puts TLS 1.0 alone in its place.
        /// </summary>
        public SslProtocols EnabledSslProtocols { get; set; } = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

        /// <summary>The port from the location; after Start, the port actually bound.</summary>
        public int Port { get; private set; }

        /// <summary>
        /// Binds and listens (throwing if that fails), then accepts clients in the background.
        /// For each client the 101 response is sent first and config is called next; if config
        /// throws, the connection gets OnError instead of OnOpen and no frames are read.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            // This stub throws when a wss location has no certificate. Fleck instead logs an error
            // and returns from Start without listening.
            if (secure && Certificate == null)
            {
                throw new InvalidOperationException("A certificate is required for a wss location.");
            }
            if (listener != null)
            {
                throw new InvalidOperationException("The server is already started.");
            }

            var started = new TcpListener(address, requestedPort);
            started.Start();
            listener = started;
            Port = ((IPEndPoint)started.LocalEndpoint).Port;
            FleckLog.Info("Server started at " + address + " port " + Port + (secure ? " (wss)." : " (ws)."));
            StartThread(() => AcceptClients(started, config), "Fleck accept " + Port);
        }

        private void AcceptClients(TcpListener acceptor, Action<IWebSocketConnection> config)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = acceptor.AcceptTcpClient();
                }
                catch (SocketException ex)
                {
                    FleckLog.Warn("Accepting a client failed.", ex);
                    Thread.Sleep(100);
                    continue;
                }
                catch (Exception ex)
                {
                    FleckLog.Error("The listener stopped accepting clients.", ex);
                    return;
                }
                // Each client gets its own thread here, with blocking reads and writes. Fleck
                // serves clients through asynchronous socket operations, without a thread for each
                // client.
                StartThread(() => ServeClient(client, config), "Fleck client");
            }
        }

        private void ServeClient(TcpClient client, Action<IWebSocketConnection> config)
        {
            string clientIp = "(unknown)";
            Stream stream = null;
            try
            {
                IPAddress remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                clientIp = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
                client.ReceiveTimeout = HandshakeTimeoutMilliseconds;
                stream = client.GetStream();
                if (secure)
                {
                    var ssl = new SslStream(stream, false);
                    stream = ssl;
                    ssl.AuthenticateAsServer(Certificate, false, EnabledSslProtocols, false);
                }

                HandshakeRequest request = HandshakeRequest.Read(stream);
                if (request == null || !request.IsWebSocketUpgrade)
                {
                    FleckLog.Warn("Invalid WebSocket upgrade request from " + clientIp + ".");
                    byte[] refusal = HandshakeRequest.BuildBadRequestResponse();
                    stream.Write(refusal, 0, refusal.Length);
                    stream.Dispose();
                    client.Close();
                    return;
                }

                client.ReceiveTimeout = 0;
                var socket = new ClientSocket(client, stream);
                var connection = new WebSocketConnection(socket, new WebSocketConnectionInfo(request.Path, clientIp, request["Origin"]));
                // The 101 response goes out before config runs. Fleck calls config first, sends
                // the handshake response afterwards, and then calls OnOpen.
                socket.Write(request.BuildAcceptResponse());
                FleckLog.Debug("Client connected from " + clientIp + ", path " + request.Path + ".");
                connection.Run(config);
            }
            catch (Exception ex)
            {
                FleckLog.Warn("Handshake with " + clientIp + " failed.", ex);
                stream?.Dispose();
                client.Close();
            }
        }

        private static void StartThread(ThreadStart body, string name)
        {
            new Thread(body) { IsBackground = true, Name = name }.Start();
        }

        private static void ParseLocation(string location, out bool secure, out IPAddress address, out int port)
        {
            int schemeEnd = location?.IndexOf("://", StringComparison.Ordinal) ?? -1;
            string scheme = schemeEnd < 0 ? null : location.Substring(0, schemeEnd).ToLowerInvariant();
            if (scheme != "ws" && scheme != "wss")
            {
                throw new FormatException("Location must look like ws://address:port or wss://address:port: " + location);
            }
            secure = scheme == "wss";

            string hostAndPort = location.Substring(schemeEnd + 3).TrimEnd('/');
            int colon = hostAndPort.LastIndexOf(':');
            if (colon < 0 || colon < hostAndPort.LastIndexOf(']'))
            {
                throw new FormatException("Location has no port: " + location);
            }
            address = IPAddress.Parse(hostAndPort.Substring(0, colon).Trim('[', ']'));
            port = int.Parse(hostAndPort.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}

// Stand-in for the Fleck WebSocket server library, written for this project.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// One upgraded client. Run is called on the client's own thread after the 101 response has
    /// been sent: it lets the configuration callback assign the handlers, then reads frames until
    /// the connection ends. OnClose is called at most once, and only after OnOpen.
    /// </summary>
    public class WebSocketConnection : IWebSocketConnection
    {
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private int closeNotified;
        private int closeFrameSent;

        internal WebSocketConnection(ClientSocket socket, IWebSocketConnectionInfo connectionInfo)
        {
            Socket = socket;
            ConnectionInfo = connectionInfo;
            Handler = new FrameHandler();
        }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public Action<Exception> OnError { get; set; } = ex => { };
        public IWebSocketConnectionInfo ConnectionInfo { get; }
        public FrameHandler Handler { get; }
        public ClientSocket Socket { get; }

        /// <summary>Sends a text frame; after the connection is closed it only logs.</summary>
        public Task Send(string message)
        {
            if (Socket.IsClosed)
            {
                FleckLog.Warn("Data sent while closing or after close. Ignoring.");
                return Task.CompletedTask;
            }
            // The frame is written synchronously, so the returned task is already complete when
            // Send returns; in Fleck, Send writes asynchronously and its task completes later.
            return Socket.Send(Handler.FrameText(message), null, ex => FleckLog.Warn("Failed to send a message.", ex));
        }

        /// <summary>Sends a normal-closure frame and closes the socket; OnClose follows.</summary>
        public void Close()
        {
            CloseWith(1000);
        }

        internal void Run(Action<IWebSocketConnection> config)
        {
            try
            {
                config(this);
            }
            catch (Exception ex)
            {
                FleckLog.Debug("Connection refused by the configuration callback.", ex);
                Invoke(() => OnError(ex));
                Socket.Close();
                return;
            }

            Invoke(() => OnOpen());
            try
            {
                ReadFrames();
            }
            catch (FrameException ex)
            {
                FleckLog.Warn("Protocol error from " + ConnectionInfo.ClientIpAddress + ": " + ex.Message);
                CloseWith(ex.CloseCode);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                FleckLog.Debug("Connection ended: " + ex.Message);
            }
            catch (Exception ex)
            {
                if (!Socket.IsClosed)
                {
                    FleckLog.Error("Unexpected error while reading from the client.", ex);
                    Invoke(() => OnError(ex));
                }
            }
            finally
            {
                Socket.Close();
                if (Interlocked.Exchange(ref closeNotified, 1) == 0)
                {
                    Invoke(() => OnClose());
                }
            }
        }

        /// <summary>Returns after the close handshake or throws when the stream ends or fails.</summary>
        private void ReadFrames()
        {
            var message = new MemoryStream();
            int messageOpcode = -1;
            while (true)
            {
                byte[] payload = FrameHandler.ReadFrame(Socket.Stream, out bool fin, out int opcode);
                switch (opcode)
                {
                    case FrameHandler.OpPing:
                        // Pings are answered with a pong right here. Fleck passes them to an
                        // OnPing handler, whose default sends the pong; this stub has no OnPing.
                        Socket.Write(Handler.FramePong(payload));
                        continue;
                    case FrameHandler.OpPong:
                        continue;
                    case FrameHandler.OpClose:
                        // The close payload is not checked and 1000 is sent back. Fleck rejects a
                        // one-byte close payload or an invalid close code with a protocol error.
                        CloseWith(1000);
                        return;
                    case FrameHandler.OpText:
                    case FrameHandler.OpBinary:
                        if (messageOpcode != -1)
                        {
                            throw new FrameException(1002, "A new message started before the previous one ended.");
                        }
                        messageOpcode = opcode;
                        message.SetLength(0);
                        break;
                    case FrameHandler.OpContinuation:
                        if (messageOpcode == -1)
                        {
                            throw new FrameException(1002, "Continuation frame without a message in progress.");
                        }
                        break;
                    default:
                        throw new FrameException(1002, "Unknown opcode " + opcode + ".");
                }

                if (message.Length + payload.Length > int.MaxValue)
                {
                    throw new FrameException(1009, "Message is too large.");
                }
                message.Write(payload, 0, payload.Length);
                if (!fin)
                {
                    continue;
                }

                if (messageOpcode == FrameHandler.OpText)
                {
                    string text;
                    try
                    {
                        text = StrictUtf8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    }
                    catch (DecoderFallbackException)
                    {
                        throw new FrameException(1007, "Text message is not valid UTF-8.");
                    }
                    Invoke(() => OnMessage(text));
                }
                else
                {
                    // Binary messages are dropped here. Fleck hands them to an OnBinary handler,
                    // which this stub's connection does not have.
                    FleckLog.Debug("Binary message ignored (" + message.Length + " bytes).");
                }
                messageOpcode = -1;
                message.SetLength(0);
            }
        }

        /// <summary>Sends one close frame with code (only the first call does), then closes.</summary>
        private void CloseWith(int code)
        {
            if (Interlocked.Exchange(ref closeFrameSent, 1) == 0 && !Socket.IsClosed)
            {
                Socket.Send(Handler.FrameClose(code), null, ex => FleckLog.Debug("Failed to send the close frame.", ex));
            }
            Socket.Close();
        }

        /// <summary>Runs a user handler; its exceptions are logged and do not end the connection.</summary>
        private static void Invoke(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                FleckLog.Error("Exception in a connection handler.", ex);
            }
        }
    }
}

// Stand-in for the Fleck WebSocket server library, written for this project.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// One accepted client: the TCP connection and the stream over it (TLS for wss). Writes are
    /// serialized so frames sent from different threads never interleave.
    /// </summary>
    public class ClientSocket : IDisposable
    {
        private readonly TcpClient client;
        private readonly object writeLock = new object();
        private int closed;

        internal ClientSocket(TcpClient client, Stream stream)
        {
            this.client = client;
            Stream = stream;
        }

        internal Stream Stream { get; }

        internal bool IsClosed => Volatile.Read(ref closed) != 0;

        /// <summary>
        /// Writes the whole buffer, then calls callback on success or error with the failure.
        /// The write completes before this returns, so the returned task is already done.
        /// </summary>
        public Task Send(byte[] buffer, Action callback, Action<Exception> error)
        {
            try
            {
                Write(buffer);
            }
            catch (Exception ex)
            {
                error?.Invoke(ex);
                return Task.CompletedTask;
            }
            callback?.Invoke();
            return Task.CompletedTask;
        }

        internal void Write(byte[] buffer)
        {
            lock (writeLock)
            {
                if (IsClosed)
                {
                    throw new ObjectDisposedException(nameof(ClientSocket), "The connection is closed.");
                }
                Stream.Write(buffer, 0, buffer.Length);
                Stream.Flush();
            }
        }

        /// <summary>
        /// Closes the stream and the TCP connection; later calls do nothing. Does not wait for
        /// the write lock, so a write stuck on an unresponsive client is cut off.
        /// </summary>
        public void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }
            try
            {
                Stream.Dispose();
            }
            catch (Exception ex)
            {
                FleckLog.Debug("Error while closing the stream.", ex);
            }
            client.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}

// Stand-in for the Fleck WebSocket server library, written for this project.
using System;

namespace Fleck
{
    /// <summary>
    /// Thrown from the Start configuration callback to refuse a connection; the connection's
    /// OnError receives it and OnOpen is never called.
    /// </summary>
    public class HandshakeException : Exception
    {
        public HandshakeException(string message) : base(message)
        {
        }
    }
}

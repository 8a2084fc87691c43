// Stand-in for the Fleck WebSocket server library, written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Fleck
{
    /// <summary>
    /// The HTTP upgrade request that opens a WebSocket connection (RFC 6455 section 4).
    /// </summary>
    internal sealed class HandshakeRequest
    {
        private const int MaxRequestBytes = 16 * 1024;
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly string method;
        private readonly Dictionary<string, string> headers;

        private HandshakeRequest(string method, string path, Dictionary<string, string> headers)
        {
            this.method = method;
            this.headers = headers;
            Path = path;
        }

        /// <summary>The request target: path plus query string.</summary>
        public string Path { get; }

        /// <summary>Header value by case-insensitive name, or null when absent.</summary>
        public string this[string name] => headers.TryGetValue(name, out string value) ? value : null;

        /// <summary>
        /// True for a GET with "Upgrade: websocket", a "Connection" header naming Upgrade,
        /// version 13 and a key.
        /// </summary>
        public bool IsWebSocketUpgrade =>
            method == "GET"
            && ContainsToken(this["Upgrade"], "websocket")
            && ContainsToken(this["Connection"], "Upgrade")
            && this["Sec-WebSocket-Version"]?.Trim() == "13"
            && !string.IsNullOrWhiteSpace(this["Sec-WebSocket-Key"]);

        /// <summary>
        /// Reads up to the blank line ending the request, one byte at a time so that nothing
        /// after the request is consumed. Returns null for a malformed or oversized request.
        /// </summary>
        public static HandshakeRequest Read(Stream stream)
        {
            var buffer = new MemoryStream();
            while (!EndsWithBlankLine(buffer))
            {
                int b = stream.ReadByte();
                if (b < 0 || buffer.Length >= MaxRequestBytes)
                {
                    return null;
                }
                buffer.WriteByte((byte)b);
            }

            string[] lines = Encoding.UTF8.GetString(buffer.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                return null;
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    string name = lines[i].Substring(0, colon).Trim();
                    string value = lines[i].Substring(colon + 1).Trim();
                    headers[name] = headers.TryGetValue(name, out string earlier) ? earlier + ", " + value : value;
                }
            }
            return new HandshakeRequest(requestLine[0], requestLine[1], headers);
        }

        /// <summary>The 101 response accepting this request.</summary>
        public byte[] BuildAcceptResponse()
        {
            string accept;
            using (var sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(this["Sec-WebSocket-Key"].Trim() + AcceptGuid));
                accept = Convert.ToBase64String(hash);
            }
            return Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\n"
                + "Upgrade: websocket\r\n"
                + "Connection: Upgrade\r\n"
                + "Sec-WebSocket-Accept: " + accept + "\r\n"
                + "\r\n");
        }

        /// <summary>The response refusing a request that is not a valid upgrade.</summary>
        public static byte[] BuildBadRequestResponse()
        {
            return Encoding.ASCII.GetBytes(
                "HTTP/1.1 400 Bad Request\r\n"
                + "Sec-WebSocket-Version: 13\r\n"
                + "Connection: close\r\n"
                + "Content-Length: 0\r\n"
                + "\r\n");
        }

        private static bool EndsWithBlankLine(MemoryStream buffer)
        {
            long n = buffer.Length;
            if (n < 4)
            {
                return false;
            }
            byte[] bytes = buffer.GetBuffer();
            return bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n';
        }

        private static bool ContainsToken(string headerValue, string token)
        {
            return headerValue != null
                && headerValue.Split(',').Any(part => string.Equals(part.Trim(), token, StringComparison.OrdinalIgnoreCase));
        }
    }
}

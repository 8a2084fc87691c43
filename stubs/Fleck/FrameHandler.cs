// Stand-in for the Fleck WebSocket server library, written for this project.
using System;
using System.IO;
using System.Text;

namespace Fleck
{
    /// <summary>
    /// Builds server-to-client frames (never masked) and reads client-to-server frames (always
    /// masked), as laid out in RFC 6455 section 5.
    /// </summary>
    public class FrameHandler
    {
        internal const int OpContinuation = 0x0;
        internal const int OpText = 0x1;
        internal const int OpBinary = 0x2;
        internal const int OpClose = 0x8;
        internal const int OpPing = 0x9;
        internal const int OpPong = 0xA;

        internal FrameHandler()
        {
        }

        public byte[] FrameText(string message)
        {
            return BuildFrame(OpText, Encoding.UTF8.GetBytes(message ?? string.Empty));
        }

        /// <summary>A complete close frame carrying the two-byte status code.</summary>
        public byte[] FrameClose(int code)
        {
            return BuildFrame(OpClose, new[] { (byte)(code >> 8), (byte)code });
        }

        public byte[] FramePong(byte[] payload)
        {
            return BuildFrame(OpPong, payload);
        }

        internal static byte[] BuildFrame(int opcode, byte[] payload)
        {
            int headerLength = payload.Length < 126 ? 2 : payload.Length <= ushort.MaxValue ? 4 : 10;
            var frame = new byte[headerLength + payload.Length];
            frame[0] = (byte)(0x80 | opcode);
            if (headerLength == 2)
            {
                frame[1] = (byte)payload.Length;
            }
            else if (headerLength == 4)
            {
                frame[1] = 126;
                frame[2] = (byte)(payload.Length >> 8);
                frame[3] = (byte)payload.Length;
            }
            else
            {
                frame[1] = 127;
                long length = payload.Length;
                for (int i = 0; i < 8; i++)
                {
                    frame[2 + i] = (byte)(length >> (56 - 8 * i));
                }
            }
            Buffer.BlockCopy(payload, 0, frame, headerLength, payload.Length);
            return frame;
        }

        /// <summary>
        /// Reads one frame and returns its unmasked payload. Throws EndOfStreamException when the
        /// stream ends and FrameException when the frame breaks the protocol.
        /// </summary>
        internal static byte[] ReadFrame(Stream stream, out bool fin, out int opcode)
        {
            byte[] head = ReadExactly(stream, 2);
            fin = (head[0] & 0x80) != 0;
            opcode = head[0] & 0x0F;
            bool masked = (head[1] & 0x80) != 0;
            long length = head[1] & 0x7F;

            if ((head[0] & 0x70) != 0)
            {
                throw new FrameException(1002, "Reserved bits are set.");
            }
            if (!masked)
            {
                throw new FrameException(1002, "Client frames must be masked.");
            }
            if (opcode >= OpClose && (!fin || length > 125))
            {
                throw new FrameException(1002, "Control frames must be final and at most 125 bytes.");
            }

            if (length == 126)
            {
                byte[] ext = ReadExactly(stream, 2);
                length = (ext[0] << 8) | ext[1];
            }
            else if (length == 127)
            {
                byte[] ext = ReadExactly(stream, 8);
                length = 0;
                for (int i = 0; i < 8; i++)
                {
                    length = (length << 8) | ext[i];
                }
                if (length < 0 || length > int.MaxValue)
                {
                    throw new FrameException(1009, "Frame is too large.");
                }
            }

            byte[] mask = ReadExactly(stream, 4);
            byte[] payload = ReadExactly(stream, (int)length);
            for (int i = 0; i < payload.Length; i++)
            {
                payload[i] ^= mask[i % 4];
            }
            return payload;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException("The client closed the connection.");
                }
                offset += read;
            }
            return buffer;
        }
    }

    /// <summary>A protocol violation; the connection is closed with CloseCode.</summary>
    internal sealed class FrameException : Exception
    {
        public FrameException(int closeCode, string message) : base(message)
        {
            CloseCode = closeCode;
        }

        public int CloseCode { get; }
    }
}

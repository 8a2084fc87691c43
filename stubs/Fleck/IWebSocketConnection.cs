// Stand-in for the Fleck WebSocket server library, written for this project.
using System;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }

        Task Send(string message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        /// <summary>Request target of the upgrade request, path plus query string.</summary>
        string Path { get; }

        /// <summary>Remote address; IPv4-mapped IPv6 addresses are given in IPv4 form.</summary>
        string ClientIpAddress { get; }

        /// <summary>Origin header of the upgrade request, or null when absent.</summary>
        string Origin { get; }
    }

    internal sealed class WebSocketConnectionInfo : IWebSocketConnectionInfo
    {
        public WebSocketConnectionInfo(string path, string clientIpAddress, string origin)
        {
            Path = path;
            ClientIpAddress = clientIpAddress;
            Origin = origin;
        }

        public string Path { get; }
        public string ClientIpAddress { get; }
        public string Origin { get; }
    }
}

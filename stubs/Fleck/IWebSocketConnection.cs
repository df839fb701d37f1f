// Stand-in for the Fleck WebSocket package, which NuGet does not serve here: only the members
// that LibSelravan calls, handing the real work to WebSocketSharp-netstandard.
using System;
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(byte[] message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
        int ClientPort { get; }
    }

    internal class WebSocketConnectionInfo : IWebSocketConnectionInfo
    {
        public string ClientIpAddress { get; set; }
        public int ClientPort { get; set; }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly ConnectionBehavior behavior;

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public IWebSocketConnectionInfo ConnectionInfo { get; private set; }

        public WebSocketConnection(ConnectionBehavior behavior, IPEndPoint client)
        {
            this.behavior = behavior;
            this.ConnectionInfo = new WebSocketConnectionInfo { ClientIpAddress = client.Address.ToString(), ClientPort = client.Port };
        }

        /// <summary>
        /// Sends the bytes as one binary frame.
        /// </summary>
        public void Send(byte[] message)
        {
            this.behavior.SendBinary(message);
        }

        public void Close()
        {
            this.behavior.Context.WebSocket.Close();
        }
    }

    /// <summary>
    /// One websocket-sharp session, raising the callbacks of its connection.
    /// </summary>
    internal class ConnectionBehavior : WebSocketBehavior
    {
        private readonly Action<IWebSocketConnection> config;
        private WebSocketConnection connection;

        public ConnectionBehavior(Action<IWebSocketConnection> config, string protocol)
        {
            this.config = config;
            if (protocol != null)
            {
                this.Protocol = protocol;
            }
        }

        protected override void OnOpen()
        {
            this.connection = new WebSocketConnection(this, this.Context.UserEndPoint);
            this.config(this.connection);
            this.connection.OnOpen();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Binary messages are dropped in this stub, unlike Fleck, which hands them to an
            // OnBinary callback that this interface lacks.
            if (e.IsText)
            {
                this.connection.OnMessage(e.Data);
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            this.connection.OnClose();
        }

        internal void SendBinary(byte[] message)
        {
            this.Send(message);
        }
    }
}

using System.Net.Sockets;
using Fleck;


namespace LibSelravan
{
    /// <summary>
    /// Holds a browser WebSocket connection and a TCP client together so the two can be handled as
    /// one pair.
    /// </summary>
    public class WebSocketTcpClientAssociation
    {
        public IWebSocketConnection webSocket;
        public TcpClient tcpClient;
        public WebSocketTcpClientAssociation()
        {                     
        }

    }
}

// Stand-in for the Fleck WebSocket package, which NuGet does not serve here: only the members
// that LibSelravan calls, handing the real work to WebSocketSharp-netstandard.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly Uri location;
        private WebSocketSharp.Server.WebSocketServer server;

        public IEnumerable<string> SupportedSubProtocols { get; set; }

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
            this.SupportedSubProtocols = new string[0];
        }

        /// <summary>
        /// Listens on the location's host and port; config is called with each new connection
        /// before its OnOpen. The first supported subprotocol is offered to the clients that ask
        /// for it.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            string protocol = this.SupportedSubProtocols.FirstOrDefault();
            this.server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(this.location.Host), this.location.Port);
            this.server.Log.Level = (WebSocketSharp.LogLevel)Enum.Parse(typeof(WebSocketSharp.LogLevel), FleckLog.Level.ToString());
            this.server.AddWebSocketService<ConnectionBehavior>(this.location.AbsolutePath, () => new ConnectionBehavior(config, protocol));
            this.server.Start();
        }

        public void Dispose()
        {
            if (this.server != null)
            {
                this.server.Stop();
            }
        }
    }
}

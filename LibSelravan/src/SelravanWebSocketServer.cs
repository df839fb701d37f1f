/*
 * Runs a Fleck WebSocket server that lets clients exchange messages with the serial card manager,
 * in the same way as the TCP server. start() binds every interface at wsPort and sets up callbacks
 * for each connection, keeping the connections in a locked list. Each text message is turned into
 * ASCII bytes and passed to the handler from setMessageHandler. Every non-null reply is sent to
 * all WebSocket clients and to the associated TCP server. Serial manager events reach
 * WebSocketServerSerialEventHandler and are broadcast to WebSocket clients only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using Fleck;

namespace LibSelravan
{
    public class SelravanWebSocketServer
    {
        /// <summary>
        /// Created in start(), so stop() has to come after start().
        /// </summary>
        private WebSocketServer websocketServer;
        /// <summary>
        /// Updates elsewhere lock on the list itself; OnOpen adds each connection and OnClose
        /// removes it.
        /// </summary>
        public List<IWebSocketConnection> websocketsForSingleConnections = new List<IWebSocketConnection>();
        public SelravanSerialManager serialManager;
        public bool isStarted = false;
        public bool bKillThreads = false;
        /// <summary>
        /// Read in start(), so a change made through setWSPort takes effect at the next start.
        /// </summary>
        public int wsPort = 14001;

        /// <summary>
        /// Static and shared by all connections; ASCII encoding turns any non-ASCII character into
        /// '?' before the handler sees it.
        /// </summary>
        private static ASCIIEncoding asciiEncoder = new ASCIIEncoding();

        public delegate List<byte[]> DelegateMessageHandler(byte[] msg, SelravanSerialManager serialManager);
        private DelegateMessageHandler messageHandler = null;
        public SelravanTCPServer associatedSelravanTCPServer = null;

        private bool sessionLocked = false;


        public SelravanWebSocketServer(int listenPort, SelravanSerialManager serialManager)
        {
            this.wsPort = listenPort;
            this.serialManager = serialManager;
            // The manager must be non-null, because this registration runs in the constructor.
            this.serialManager.addEventHandler(WebSocketServerSerialEventHandler);
        }

        public void setAssociatedSelravanTCPServer(SelravanTCPServer associatedSelravanTCPServer)
        {
            this.associatedSelravanTCPServer = associatedSelravanTCPServer;
        }

        public void start ()
        {
            // Warn level keeps Fleck's informational lines out of the console.
            FleckLog.Level = LogLevel.Warn;

            this.websocketServer = new WebSocketServer("ws://0.0.0.0:" + this.wsPort.ToString());

            // These subprotocols are offered during the handshake to clients that ask for one.
            this.websocketServer.SupportedSubProtocols = new[] { "binary", "base64" };

            var previousColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("[" + DateTime.Now.ToString() + "] - [LibSelravan] [SelravanWebSocketServer] Listening on port " + this.wsPort.ToString() + " ...");
            Console.ForegroundColor = previousColor;
            // Set before the server starts, so serial events are broadcast as soon as a client is
            // in the list.
            this.isStarted = true;

            // This callback runs once for each new connection and only assigns that connection's
            // handlers, which Fleck invokes later.
            this.websocketServer.Start(webSocket =>
            {
                webSocket.OnOpen = () =>
                {
                    lock (this.websocketsForSingleConnections)
                    {
                        this.websocketsForSingleConnections.Add(webSocket);
                    }
                    // previousColor is a single captured variable shared by every connection's
                    // handlers.
                    previousColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Blue;
                    Console.WriteLine("[" + DateTime.Now.ToString() + "] - [LibSelravan] [SelravanWebSocketServer] New connection from " + webSocket.ConnectionInfo.ClientIpAddress + ":" + webSocket.ConnectionInfo.ClientPort + " (" + this.websocketsForSingleConnections.Count + " active)");
                    Console.ForegroundColor = previousColor;
                };
                webSocket.OnClose = () =>
                {
                    lock (this.websocketsForSingleConnections)
                    {
                        this.websocketsForSingleConnections.Remove(webSocket);
                    }
                    previousColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Blue;
                    Console.WriteLine("[" + DateTime.Now.ToString() + "] - [LibSelravan] [SelravanWebSocketServer] closes connection with " + webSocket.ConnectionInfo.ClientIpAddress + ":" + webSocket.ConnectionInfo.ClientPort + " (" + this.websocketsForSingleConnections.Count + " active)");
                    Console.ForegroundColor = previousColor;
                };
                webSocket.OnMessage = message =>
                {
                    previousColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Blue;
                    Console.WriteLine("[LibSelravan] [SelravanWebSocketServer] new message from client " + webSocket.ConnectionInfo.ClientIpAddress + ":" + webSocket.ConnectionInfo.ClientPort);
                    Console.ForegroundColor = previousColor;

                    // Only text messages are handled, since no binary handler is assigned.
                    byte[] data = asciiEncoder.GetBytes(message);

                    if (messageHandler != null)
                    {
                        List<byte[]> resultsToPropagate = this.messageHandler(data, this.serialManager);
                        if (resultsToPropagate != null)
                        {
                            for (int i = 0; i < resultsToPropagate.Count; i++)
                            {
                                byte[] resultToPropagate = resultsToPropagate[i];
                                if (resultToPropagate != null)
                                {
                                    this.propagateToAllConnectedWebSockets(resultToPropagate);
                                    if (this.associatedSelravanTCPServer != null)
                                    {
                                        // Replies go to every WebSocket client, the sender
                                        // included, and then to all TCP clients.
                                        this.associatedSelravanTCPServer.propagateToAllConnectedSockets(resultToPropagate);
                                    }
                                    
                                }

                            }
                        }
                    }
                };
            });
        }

        

        public void stop()
        {
            // Connections are closed before the server is disposed; serial events are ignored once
            // isStarted turns false.
            for(int i=0; i<this.websocketsForSingleConnections.Count; i++)
            {
                this.websocketsForSingleConnections[i].Close();
            }
            this.websocketServer.Dispose();
            this.isStarted = false;
        }

        public bool getStatus ()
        {
            return this.isStarted;
        }

        public int getActiveConnections ()
        {
            return this.websocketsForSingleConnections.Count;
        }

        public void setWSPort (int webSocketPort) { this.wsPort = webSocketPort; }

        /// <summary>
        /// Sends the raw bytes to every connection in the list, each as a binary message. The list
        /// lock is held throughout, so OnOpen and OnClose wait until the broadcast finishes.
        /// </summary>
        public void propagateToAllConnectedWebSockets (byte[] message)
        {
            lock (this.websocketsForSingleConnections)
            {
                for (int i = 0; i < this.websocketsForSingleConnections.Count; i++)
                {
                    IWebSocketConnection webSocket = this.websocketsForSingleConnections[i];
                    webSocket.Send(message);
                    var pkPreviousColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Blue;
                    Console.WriteLine("[" + DateTime.Now.ToString() + "] - [LibSelravan] [SelravanWebSocketServer] Propagating Serial Event to " + webSocket.ConnectionInfo.ClientIpAddress + ":" + webSocket.ConnectionInfo.ClientPort.ToString());
                    Console.ForegroundColor = pkPreviousColor;
                }
            }
        }

        /// <summary>
        /// Uses the same mapping as the TCP server's handler: four event kinds become parser
        /// messages, read-whole-card needs non-null card data, and other kinds are ignored. Results
        /// go to WebSocket clients only, and only a log line is written when none are connected.
        /// </summary>
        public void WebSocketServerSerialEventHandler(SelravanCommandType commandType, object operationResult, object dataResult, String message)
        {
            if (this.isStarted)
            {
                if (this.websocketsForSingleConnections.Count > 0)
                {
                    if (commandType == SelravanCommandType.EventCardPresent)
                    {
                        byte[] resultBytes = SelravanAVEParser.prepareEventCardPresentMessage();
                        this.propagateToAllConnectedWebSockets(resultBytes);
                    }
                    else if (commandType == SelravanCommandType.CommandReadWholeCard)
                    {
                        if (dataResult != null)
                        {
                            byte[] resultBytes = SelravanAVEParser.prepareEventReadWholeCardMessage((SelravanCardData)dataResult);
                            this.propagateToAllConnectedWebSockets(resultBytes);
                        }
                    }
                    else if (commandType == SelravanCommandType.EventCardRemoved)
                    {
                        byte[] resultBytes = SelravanAVEParser.prepareEventCardRemovedMessage();
                        this.propagateToAllConnectedWebSockets(resultBytes);
                    }
                    else if (commandType == SelravanCommandType.CommandWriteWholeCard)
                    {
                        byte[] resultBytes = SelravanAVEParser.prepareEventWriteWholeCardMessage(operationResult, message);
                        this.propagateToAllConnectedWebSockets(resultBytes);
                    }
                }
                else
                {
                    var pkPreviousColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Blue;
                    Console.WriteLine("[" + DateTime.Now.ToString() + "] - [LibSelravan] [SelravanWebSocketServer] Event " + message + " arrived. No propagation because no connected websockets ");
                    Console.ForegroundColor = pkPreviousColor;
                }
            }

        }

        /// <summary>
        /// Should be set before messages arrive, because messages received while it is null are
        /// logged and dropped.
        /// </summary>
        public void setMessageHandler(DelegateMessageHandler msgHandler)
        {
            this.messageHandler = msgHandler;
        }

    }
}

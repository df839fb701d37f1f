/*
 * Runs a TCP server that relays framed byte messages between network clients and the serial card
 * manager. realStart, on its own thread, polls the listener, records each accepted client in a
 * shared, locked list and starts a receiver thread for that client. Each receiver appends incoming
 * bytes to a per-thread buffer and cuts out every message that ends in the terminator byte. It
 * passes each message to the handler set through setMessageHandler and broadcasts every non-null
 * reply to all TCP clients and to the associated WebSocket server. Serial manager events arrive
 * through TCPServerSerialEventHandler, which turns four event kinds into parser messages and
 * broadcasts them the same way. The handler should be set before clients send data, because
 * messages extracted while it is null are logged and dropped.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace LibSelravan
{
    public class SelravanTCPServer
    {

        private SelravanSerialManager selravanSerialManager;

        private TcpListener m_tcpListener;
        /// <summary>
        /// This is static, so every instance shares one port. realStart reads it when it builds the
        /// listener, and both the constructor and setTCPPort overwrite it.
        /// </summary>
        public static int m_SelravanTCPPort = 10000;
        /// <summary>
        /// Checked by the accept loop and by every receiver loop; stop() sets it and start() clears
        /// it.
        /// </summary>
        public bool killThreads = false;
        private bool isStarted = false;
        /// <summary>
        /// Additions, removals and broadcasts all lock on this list itself.
        /// </summary>
        private List<TcpClient> tcpClientsForSingleConnections = new List<TcpClient>();
        // One receiver thread serves one client, so each client keeps its own pending bytes.
        [ThreadStatic]
        private static byte[] pendingBuffer = null;
        /// <summary>
        /// The byte that ends each message; it is kept as the last byte of the extracted message.
        /// </summary>
        private byte STOPBYTE = 0x04;

        /// <summary>
        /// The handler receives one complete message with its terminator and returns replies to
        /// broadcast; a null list and null entries are skipped.
        /// </summary>
        public delegate List<byte[]> DelegateMessageHandler(byte[] msg, SelravanSerialManager selravanSerialManager);
        private DelegateMessageHandler messageHandler = null;

        private string PREFIX = "[LibSelravan] [   SelravanTCPServer   ]";
        private SelravanWebSocketServer associatedSelravanWebSocketServer = null;


        /// <summary>
        /// The manager must be non-null, because the event handler is registered on it here, before
        /// any start.
        /// </summary>
        public SelravanTCPServer(int port, SelravanSerialManager selravanSerialManager)
        {
            this.selravanSerialManager = selravanSerialManager;
            this.selravanSerialManager.addEventHandler(this.TCPServerSerialEventHandler);
            SelravanTCPServer.m_SelravanTCPPort = port;
        }

        public void start()
        {
            // The listener is created on the new thread, so the port in effect at that moment is
            // the one used.
            this.killThreads = false;
            Thread t = new Thread(this.realStart);
            t.Start();
        }

        public void stop()
        {
            // This is null until realStart has run, so stop() called before then does nothing, not
            // even set killThreads.
            if (this.m_tcpListener != null)
            {
                for (int i = 0; i < this.tcpClientsForSingleConnections.Count; i++)
                {
                    // Closing a client makes its receiver loop end at its next connection check.
                    this.tcpClientsForSingleConnections[i].Close();
                }
                this.killThreads = true;
                this.m_tcpListener.Stop();
            }
        }

        /// <summary>
        /// True from a successful bind until the accept loop exits.
        /// </summary>
        public bool getStatus()
        {
            return this.isStarted;
        }

        public int getActiveConnections()
        {
            return this.tcpClientsForSingleConnections.Count;
        }

        public void setTCPPort(int tcpPort) { m_SelravanTCPPort = tcpPort; }

        public void setAssociatedSelravanWebSocketServer(SelravanWebSocketServer associatedSelravanWebSocketServer)
        {
            this.associatedSelravanWebSocketServer = associatedSelravanWebSocketServer;
        }

        /// <summary>
        /// Events are ignored until the listener is bound, and with no clients they are only
        /// logged. CommandReadWholeCard is broadcast only with non-null card data, and event kinds
        /// other than the four below are dropped.
        /// </summary>
        public void TCPServerSerialEventHandler(SelravanCommandType commandType, object operationResult, object dataResult, String message)
        {
            if (this.isStarted)
            {
                if (this.tcpClientsForSingleConnections.Count > 0)
                {
                    if (commandType == SelravanCommandType.EventCardPresent)
                    {
                        byte[] resultBytes = SelravanAVEParser.prepareEventCardPresentMessage();
                        this.propagateToAllConnectedSockets(resultBytes);
                    }
                    else if (commandType == SelravanCommandType.CommandReadWholeCard)
                    {
                        if (dataResult != null)
                        {
                            byte[] resultBytes = SelravanAVEParser.prepareEventReadWholeCardMessage((SelravanCardData)dataResult);
                            this.propagateToAllConnectedSockets(resultBytes);
                        }
                    }
                    else if (commandType == SelravanCommandType.EventCardRemoved)
                    {
                        byte[] resultBytes = SelravanAVEParser.prepareEventCardRemovedMessage();
                        this.propagateToAllConnectedSockets(resultBytes);
                    }
                    else if (commandType == SelravanCommandType.CommandWriteWholeCard)
                    {
                        byte[] resultBytes = SelravanAVEParser.prepareEventWriteWholeCardMessage(operationResult, message);
                        this.propagateToAllConnectedSockets(resultBytes);
                    }
                }
                else
                {
                    var pkPreviousColor = Console.ForegroundColor;
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Event " + message + " arrived. No propagation because no tcpclient sockets connected");
                    Console.ForegroundColor = pkPreviousColor;
                }

            }

        }

        public void propagateToAllConnectedSockets(byte[] message)
        {
            // The bytes are decoded as UTF-8 only for the log line; the raw bytes are what get
            // written.
            UTF8Encoding utf8 = new UTF8Encoding();
            var pkPreviousColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            String messageString = utf8.GetString(message);
            Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Event " + messageString.Trim() + " arrived. Propagating on all " + this.tcpClientsForSingleConnections.Count.ToString() + " client sockets ...");
            Console.ForegroundColor = pkPreviousColor;

            // The lock keeps receiver threads from adding or removing clients during the loop.
            lock (this.tcpClientsForSingleConnections)
            {
                for (int i = 0; i < this.tcpClientsForSingleConnections.Count; i++)
                {
                    // Clients whose peer has closed are skipped here; their own receiver thread
                    // removes them later.
                    if (isSocketConnected(this.tcpClientsForSingleConnections[i]))
                    {
                        pkPreviousColor = Console.ForegroundColor;
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Propagating to " + this.tcpClientsForSingleConnections[i].Client.RemoteEndPoint?.ToString());
                        Console.ForegroundColor = pkPreviousColor;
                        try
                        {
                            // A failed write is logged, and the loop goes on to the next client.
                            this.tcpClientsForSingleConnections[i].GetStream().Write(message, 0, message.Length);
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine(exc.ToString());
                        }
                    }
                }
            }
        }

        public void realStart()
        {
            // IPAddress.Any binds the port on every IPv4 interface.
            this.m_tcpListener = new TcpListener(IPAddress.Any, m_SelravanTCPPort);
            var pkPreviousColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Listening on port " + SelravanTCPServer.m_SelravanTCPPort + " ...");
            Console.ForegroundColor = pkPreviousColor;
            try
            {
                // On a bind failure the thread returns with isStarted still false.
                this.m_tcpListener.Start();
                this.isStarted = true;
            }
            catch (Exception eBind)
            {
                Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Unable to listen on port " + SelravanTCPServer.m_SelravanTCPPort + ": " + eBind.Message);
                return;
            }
            while (!this.killThreads)
            {
                // Any exception during accept is swallowed, and the loop polls again.
                try
                {
                    // Pending() is polled so that AcceptTcpClient never blocks, which lets the
                    // loop notice killThreads within about 500 ms.
                    if (this.m_tcpListener.Pending())
                    {
                        TcpClient tcpClient = this.m_tcpListener.AcceptTcpClient();
                        if (tcpClient != null)
                        {
                            {
                                lock (this.tcpClientsForSingleConnections)
                                {
                                    this.tcpClientsForSingleConnections.Add(tcpClient);
                                }
                                pkPreviousColor = Console.ForegroundColor;
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " New TCP connection from " + tcpClient.Client.RemoteEndPoint?.ToString() + " accepted - " + this.tcpClientsForSingleConnections.Count.ToString() + " active");
                                Console.ForegroundColor = pkPreviousColor;

                                // One thread per client, so the [ThreadStatic] pending buffer
                                // gives each client its own partial-message state.
                                Thread receiveDataThread = new Thread(this.singleTcpClientReceiverMethod);
                                receiveDataThread.Start(tcpClient);
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
                catch (Exception exc)
                {
                }
            }
            // Reached only after killThreads is set.
            this.isStarted = false;
        }

        /// <summary>
        /// Serves one client until its peer closes, the socket disconnects or killThreads is set,
        /// and then removes the client from the list and closes it.
        /// </summary>
        private void singleTcpClientReceiverMethod(object tcpClientPassed)
        {
            ASCIIEncoding asciiEncoder = new ASCIIEncoding();
            TcpClient tcpClient = (TcpClient)tcpClientPassed;

            if (tcpClient != null)
            {
                String remoteEndPoint = tcpClient.Client.RemoteEndPoint?.ToString();
                NetworkStream netStream = tcpClient.GetStream();
                StreamReader sr = new StreamReader(netStream);

                while (tcpClient.Connected && !this.killThreads)
                {
                    // This catches a peer close, which Connected alone does not report until a
                    // read or write fails.
                    if (!isSocketConnected(tcpClient))
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " TCP Connection with " + remoteEndPoint + " closed");
                        break;
                    }
                    try
                    {
                        // check if new data is coming in...
                        if (tcpClient.Available > 0)
                        {
                            var pkPreviousColor = Console.ForegroundColor;
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " [" + remoteEndPoint + "] Received (" + tcpClient.Available.ToString() + " bytes)");
                            Console.ForegroundColor = pkPreviousColor;

                            // The buffer is sized to the bytes available now; numRead may be
                            // smaller, so only that many bytes are queued.
                            byte[] buffer = new byte[tcpClient.Available];

                            int numRead = netStream.Read(buffer, 0, buffer.Length);

                            enqueueNewBytesOnPendingBuffer(buffer, numRead);

                            byte[] msgComplete = null;
                            // The loop runs until extractMessage returns null, so one read that
                            // carries several terminated messages handles them all in order. A
                            // trailing partial message stays buffered for the next read.
                            do
                            {
                                msgComplete = this.extractMessage();
                                if (msgComplete != null)
                                {
                                    String binString = asciiEncoder.GetString(msgComplete, 0, msgComplete.Length);

                                    Console.ForegroundColor = ConsoleColor.Yellow;
                                    Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " [" + remoteEndPoint + "] Extracted message of (" + msgComplete.Length.ToString() + ") bytes:" + binString);

                                    if (messageHandler != null)
                                    {
                                        // The handler runs on this receiver thread, so a slow
                                        // handler delays further reads from this client.
                                        List<byte[]> resultsToPropagate = this.messageHandler(msgComplete, this.selravanSerialManager);
                                        if (resultsToPropagate != null)
                                        {
                                            for (int i = 0; i < resultsToPropagate.Count; i++)
                                            {
                                                byte[] resultToPropagate = resultsToPropagate[i];
                                                if (resultToPropagate != null)
                                                {
                                                    // Each reply goes to every connected TCP client, the
                                                    // sender included, and then to all WebSocket
                                                    // clients.
                                                    this.propagateToAllConnectedSockets(resultToPropagate);
                                                    if (this.associatedSelravanWebSocketServer != null)
                                                    {
                                                        this.associatedSelravanWebSocketServer.propagateToAllConnectedWebSockets(resultToPropagate);
                                                    }
                                                    
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                            while (msgComplete != null);
                        }
                    }
                    catch (Exception exc)
                    {
                        // Errors from a read or from the handler are logged, and the loop
                        // continues with the same client.
                        Console.WriteLine(exc.ToString());
                    }

                    // This 50 ms pause sets how often the client is polled for data.
                    System.Threading.Thread.Sleep(50);
                }
                // Removal takes the same lock as broadcasts, so it waits for any broadcast in
                // progress.
                lock (this.tcpClientsForSingleConnections)
                {
                    this.tcpClientsForSingleConnections.Remove(tcpClient);
                }
                tcpClient.Close();
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " TCP Connection Removed - " + this.tcpClientsForSingleConnections.Count.ToString() + " active");
            }
        }

        /// <summary>
        /// Appends the first n bytes of buffer to this thread's pendingBuffer. With 3 bytes pending
        /// and 2 arriving, the buffer becomes 5 bytes long. In the null case it starts as a fresh
        /// copy of n bytes.
        /// </summary>
        public void enqueueNewBytesOnPendingBuffer(byte[] buffer, int n)
        {
            if (pendingBuffer == null)
            {
                pendingBuffer = new byte[n];
                Array.Copy(buffer, pendingBuffer, n);
            }
            else
            {
                // ricopio gli elementi del pending buffer
                int pendingBufferOldLength = pendingBuffer.Length;
                byte[] tempBuffer = new byte[pendingBufferOldLength];
                Array.Copy(pendingBuffer, 0, tempBuffer, 0, pendingBufferOldLength);

                // alloco una nuova memoria piu grande:
                pendingBuffer = new byte[pendingBufferOldLength + n];
                Array.Copy(tempBuffer, 0, pendingBuffer, 0, pendingBufferOldLength);

                // incollo il nuovo buffer oltre all'ultimo:
                Array.Copy(buffer, 0, pendingBuffer, pendingBufferOldLength, n);
            }
        }

        /// <summary>
        /// Affects only later scans; bytes already pending are searched for the new value at the
        /// next extraction.
        /// </summary>
        public void setMessageTerminator(byte messageTerminator)
        {
            STOPBYTE = messageTerminator;
        }


        public void setMessageHandler(DelegateMessageHandler msgHandler)
        {
            this.messageHandler = msgHandler;
        }

        /// <summary>
        /// Cuts the first terminated message from this thread's pendingBuffer and returns it with
        /// its terminator, or returns null if no message is complete. For pending bytes A B T C,
        /// with T the terminator, i stops at 2, the result is A B T and C stays pending. When
        /// nothing follows the terminator, the buffer becomes null.
        /// </summary>
        public byte[] extractMessage()
        {
            int i = 0;
            byte[] resultCompleteMessage = null;
            int newStart = 0;

            if (pendingBuffer != null)
            {
                for (i = 0; (i < pendingBuffer.Length) && (pendingBuffer[i] != STOPBYTE); i++)
                {

                }
                if ((i < pendingBuffer.Length) && (pendingBuffer[i] == STOPBYTE))
                {
                    resultCompleteMessage = new byte[i + 1];
                    Array.Copy(pendingBuffer, 0, resultCompleteMessage, 0, (i + 1));
                    newStart = (pendingBuffer.Length) - (i + 1);
                    if (newStart > 0)
                    {
                        byte[] tempBuffer = new byte[newStart];
                        Array.Copy(pendingBuffer, i + 1, tempBuffer, 0, newStart);
                        pendingBuffer = tempBuffer;
                    }
                    else
                    {
                        pendingBuffer = null;
                    }
                }
                else
                {
                    // With no terminator found, pendingBuffer is left unchanged and null is
                    // returned.
                    newStart = pendingBuffer.Length;
                }
            }

            return resultCompleteMessage;
        }

        /// <summary>
        /// Poll with SelectRead reports a socket as readable either when data has arrived or when
        /// the connection is closed. Readable with nothing available therefore means the peer
        /// closed, and any other result counts as connected. The 1-microsecond timeout keeps the
        /// check almost non-blocking.
        /// </summary>
        public static bool isSocketConnected(TcpClient tcpClient)
        {
            Socket client = tcpClient.Client;
            return !((client.Poll(1, System.Net.Sockets.SelectMode.SelectRead) && (client.Available == 0)));
        }
    }
}

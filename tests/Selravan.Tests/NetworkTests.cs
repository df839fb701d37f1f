using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LibSelravan;
using Xunit;

namespace Selravan.Tests
{
    /// <summary>
    /// The card on the reader, and the TCP, WebSocket and HTTP servers set up on it as Program
    /// sets them up, on ports of their own.
    /// </summary>
    public class Servers : IDisposable
    {
        /// <summary>
        /// Ports apart from the manager's 7001, 14001 and 8080, so these servers do not clash with
        /// the program test.
        /// </summary>
        public const int TCP_PORT = 17001, WS_PORT = 24001, HTTP_PORT = 18080;
        public readonly CardOnReader card = new CardOnReader();
        public readonly SelravanTCPServer tcpServer;
        public readonly SelravanWebSocketServer wsServer;
        public readonly SelravanHttpServer httpServer;

        public Servers()
        {
            tcpServer = new SelravanTCPServer(TCP_PORT, card.manager);
            tcpServer.setMessageHandler(new SelravanTCPServer.DelegateMessageHandler(SelravanAVEParser.manageDominaPlusMessage));
            tcpServer.start();
            httpServer = new SelravanHttpServer(HTTP_PORT, card.manager);
            httpServer.start();
            wsServer = new SelravanWebSocketServer(WS_PORT, card.manager);
            wsServer.setMessageHandler(new SelravanWebSocketServer.DelegateMessageHandler(SelravanAVEParser.manageDominaPlusMessage));
            wsServer.start();
            // Each server knows the other, so a reply to a client on one side is also sent to the
            // clients on the other.
            tcpServer.setAssociatedSelravanWebSocketServer(wsServer);
            wsServer.setAssociatedSelravanTCPServer(tcpServer);
            // Only TCP and HTTP report a status to wait for here.
            waitUntil(() => tcpServer.getStatus() && httpServer.getStatus());
        }

        public static void waitUntil(Func<bool> condition)
        {
            // 8 s deadline. The condition is checked once more after the loop so a timeout fails
            // with a message.
            DateTime end = DateTime.Now.AddSeconds(8);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition(), "condition not reached");
        }

        public void Dispose()
        {
            tcpServer.stop();
            wsServer.stop();
            httpServer.stop();
            card.Dispose();
        }
    }

    /// <summary>
    /// A DOMINA-Plus client on TCP: frames sent, and the frames received split at EOT.
    /// </summary>
    public class DominaPlusClient : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();
        private readonly Thread reader;

        public DominaPlusClient(Servers servers)
        {
            // Counting first and waiting for one more ensures the server has taken this connection
            // before anything is sent, whatever earlier tests left.
            int before = servers.tcpServer.getActiveConnections();
            client.Connect(IPAddress.Loopback, Servers.TCP_PORT);
            reader = new Thread(read) { IsBackground = true };
            reader.Start();
            Servers.waitUntil(() => servers.tcpServer.getActiveConnections() == before + 1);
        }

        private void read()
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                // Read returns 0 on an orderly close. Exceptions when the client is closed simply
                // end the thread.
                while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (byte b in buffer.Take(count))
                    {
                        pending.Add(b);
                        // Frames are cut at EOT: one split over several reads is joined, and
                        // several in one read are separated. The checksum is hex text, so it never
                        // yields 0x04.
                        if (b == 0x04)
                        {
                            frames.Add(pending.ToArray());
                            pending.Clear();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static byte[] frame(string command, string[] parameters, params string[][] records)
        {
            return new DominaPlusMessage(new DominaPlusCommand(command), parameters.Select(p => new DominaPlusParameter(p)).ToList(), records.Select(fields => new DominaPlusRecord(fields.Select(f => Encoding.ASCII.GetBytes(f)).ToList())).ToList()).toByteArray();
        }

        public void send(byte[] frameBytes)
        {
            client.GetStream().Write(frameBytes, 0, frameBytes.Length);
        }

        /// <summary>
        /// The next frame received, as "PARAMETER FIELD FIELD..." of its first record.
        /// </summary>
        public string next()
        {
            byte[] received;
            // Fails after 8 s rather than blocking forever.
            Assert.True(frames.TryTake(out received, 8000), "no frame received");
            return describe(received);
        }

        public static string describe(byte[] received)
        {
            DominaPlusMessage message = SelravanAVEParser.extractDominaPlusMessageFromRawBytes(received);
            Assert.Equal("htl", Encoding.ASCII.GetString(message.getCommand().toByteArray()));
            // Take(1) lets a message without records describe as its parameter alone, as in "ERM".
            IEnumerable<string> fields = message.getRecords().Take(1).SelectMany(r => r.getFieldList()).Select(f => Encoding.ASCII.GetString(f));
            return string.Join(" ", new[] { Encoding.ASCII.GetString(message.getParameters()[0].toByteArray()) }.Concat(fields));
        }

        public void Dispose()
        {
            client.Close();
        }
    }

    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// Each test gets new servers, but the parser's lock is static, so it is cleared on both
        /// sides.
        /// </summary>
        private static readonly string[] lockRequest = { "LK", "00" };
        private readonly Servers servers = new Servers();

        public NetworkTests()
        {
            SelravanAVEParser.resetSessionLockedStatus();
        }

        public void Dispose()
        {
            SelravanAVEParser.resetSessionLockedStatus();
            servers.Dispose();
        }

        private static string[] writeFields(string plantCode, string guestNumber)
        {
            // 13 fields plus 7 pairs of "0" and "null" make 27 fields; the malformed test keeps
            // 26.
            return new[] { plantCode, "2", "3", "9", guestNumber, "00", "1", "15-01-2027", "10 20-01-2027", "0000", "0000000000000003", "5", "31-01-2027" }
                .Concat(Enumerable.Repeat(new[] { "0", "null" }, 7).SelectMany(f => f)).ToArray();
        }

        [Fact]
        public void TcpClientLocksReadsWritesAndUnlocksTheCard()
        {
            using (DominaPlusClient client = new DominaPlusClient(servers))
            {
                client.send(DominaPlusClient.frame("HTL", lockRequest));
                Assert.Equal("LK OK", client.next());

                client.send(DominaPlusClient.frame("HTL", new[] { "RC", "00" }));
                Assert.Equal("RC OK", client.next());
                Assert.StartsWith("ECR 0012ABCD 2A51 1 2 5 0007 00 1 14-12-2026 12 31-12-2026 0000 0000000000000005 10 31-12-2026", client.next());

                client.send(DominaPlusClient.frame("HTL", new[] { "WC", "00" }, writeFields("3B7C", "0042")));
                Assert.Equal("WC OK", client.next());
                Assert.Equal("ECW 1 WRITE WORD WHOLE CARD EXECUTED", client.next());
                // The plant code and guest number land in the low 16 bits of words 3 and 4.
                Assert.Equal(0x12083B7Cu, servers.card.encoder.getWord(3));
                Assert.Equal(0x01000042u, servers.card.encoder.getWord(4));

                client.send(DominaPlusClient.frame("HTL", new[] { "UK", "00" }));
                Assert.Equal("UK OK", client.next());
            }
        }

        [Fact]
        public void MalformedWriteAndReadWithoutCardAreRefused()
        {
            using (DominaPlusClient client = new DominaPlusClient(servers))
            {
                client.send(DominaPlusClient.frame("HTL", lockRequest));
                Assert.Equal("LK OK", client.next());
                client.send(DominaPlusClient.frame("HTL", new[] { "WC", "00" }, writeFields("3B7C", "0042").Take(26).ToArray()));
                Assert.Equal("WC BAD Malformed request", client.next());
                // The refused write leaves word 3 with the card's plant code 2A51.
                Assert.Equal(0x01042A51u, servers.card.encoder.getWord(3));

                servers.card.encoder.cardPresent = false;
                // Removing the card sends an unsolicited ERM frame before any reply.
                Assert.Equal("ERM", client.next());
                client.send(DominaPlusClient.frame("HTL", new[] { "RC", "00" }));
                Assert.Equal("RC BAD Card not present", client.next());
            }
        }

        [Fact]
        public void TwoClientsSendingAtOnceAreEachAnswered()
        {
            using (DominaPlusClient first = new DominaPlusClient(servers))
            using (DominaPlusClient second = new DominaPlusClient(servers))
            {
                byte[] lockFrame = DominaPlusClient.frame("HTL", lockRequest);
                // Only the first 5 bytes of the lock frame, so this client has a frame half
                // received while the other sends.
                first.send(lockFrame.Take(5).ToArray());
                Thread.Sleep(300);
                second.send(DominaPlusClient.frame("HTL", new[] { "UK", "00" }));
                // BAD because the first client's lock is still incomplete.
                Assert.Equal("UK BAD", second.next());

                first.send(lockFrame.Skip(5).ToArray());
                // Completing the first frame locks the session, and the reply also reaches the
                // second client.
                Assert.Equal("LK OK", second.next());
            }
        }

        [Fact]
        public void TcpServerOnAPortInUseLeavesTheProcessorIdle()
        {
            // Binding fails because the servers already hold this port. The status stays false,
            // and over 2 s the retries must use less than 1 s of processor time.
            SelravanTCPServer second = new SelravanTCPServer(Servers.TCP_PORT, servers.card.manager);
            TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
            second.start();
            Thread.Sleep(2000);
            Assert.False(second.getStatus());
            Assert.InRange((Process.GetCurrentProcess().TotalProcessorTime - before).TotalMilliseconds, 0, 1000);
            second.stop();
        }

        [Fact]
        public void ClientThatResetsWithRepliesUnreadLeavesTheServerServing()
        {
            using (TcpClient leaving = new TcpClient())
            {
                leaving.Connect(IPAddress.Loopback, Servers.TCP_PORT);
                byte[] read = DominaPlusClient.frame("HTL", new[] { "RC", "00" });
                leaving.GetStream().Write(read, 0, read.Length);
                // The OK reply (16 bytes) and the ECR frame arrive; closing with them unread resets
                // the connection.
                Servers.waitUntil(() => leaving.Available > 16);
                leaving.Close();
            }
            // The server must drop the reset connection first, so the new client's count starts
            // from 0.
            Servers.waitUntil(() => servers.tcpServer.getActiveConnections() == 0);
            using (DominaPlusClient client = new DominaPlusClient(servers))
            {
                client.send(DominaPlusClient.frame("HTL", lockRequest));
                Assert.Equal("LK OK", client.next());
            }
        }

        [Fact]
        public void CardPutOnAndTakenOffIsSentToTcpClients()
        {
            // Starts with the card removed and waits for the event, so the ECP seen below comes
            // only after the client connects.
            servers.card.encoder.cardPresent = false;
            servers.card.waitFor(e => e.type == SelravanCommandType.EventCardRemoved);
            using (DominaPlusClient client = new DominaPlusClient(servers))
            {
                servers.card.encoder.cardPresent = true;
                Assert.Equal("ECP", client.next());
                Assert.StartsWith("ECR 0012ABCD 2A51", client.next());

                servers.card.encoder.cardPresent = false;
                Assert.Equal("ERM", client.next());
            }
        }

        [Fact]
        public void WebSocketClientLocksAndHearsTheTcpClientsReplies()
        {
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            using (WebSocketSharp.WebSocket webSocket = new WebSocketSharp.WebSocket("ws://127.0.0.1:" + Servers.WS_PORT + "/"))
            using (DominaPlusClient client = new DominaPlusClient(servers))
            {
                webSocket.OnMessage += (sender, e) => received.Add(e.RawData);
                webSocket.Connect();
                Servers.waitUntil(() => servers.wsServer.getActiveConnections() == 1);
                byte[] reply;

                // The frame goes out as a text message; its bytes are all ASCII.
                webSocket.Send(Encoding.ASCII.GetString(DominaPlusClient.frame("HTL", lockRequest)));
                Assert.True(received.TryTake(out reply, 8000));
                Assert.Equal("LK OK", DominaPlusClient.describe(reply));
                // The TCP client hears the WebSocket client's reply too.
                Assert.Equal("LK OK", client.next());

                client.send(DominaPlusClient.frame("HTL", new[] { "UK", "00" }));
                Assert.Equal("UK OK", client.next());
                Assert.True(received.TryTake(out reply, 8000));
                Assert.Equal("UK OK", DominaPlusClient.describe(reply));
            }
        }

        [Fact]
        public void HttpServesTheTestPageAndThePlantCode()
        {
            using (WebClient web = new WebClient())
            {
                string root = "http://127.0.0.1:" + Servers.HTTP_PORT + "/";
                Assert.Contains("Read plant code", web.DownloadString(root));
                Assert.Equal("{\"readplantcode\":\"2A51\"}", web.DownloadString(root + "readplantcode"));
                // An unknown path is answered with JSON. WebClient throws on an error status, so
                // this also shows the answer is a success.
                Assert.Equal("{\"nothing\":\"unknown_request\"}", web.DownloadString(root + "nothing"));

                servers.card.encoder.cardPresent = false;
                servers.card.waitFor(e => e.type == SelravanCommandType.EventCardRemoved);
                Assert.Equal("{\"readplantcode\":\"card_not_present\"}", web.DownloadString(root + "readplantcode"));

                servers.httpServer.stop();
                Thread.Sleep(1500);
                Assert.False(servers.httpServer.getStatus());
                // The port can only be changed while stopped; the server is restarted on the new
                // one.
                servers.httpServer.setHTTPPort(Servers.HTTP_PORT + 1);
                servers.httpServer.start();
                Servers.waitUntil(() => servers.httpServer.getStatus());
                Assert.Equal("{\"nothing\":\"unknown_request\"}", web.DownloadString("http://127.0.0.1:" + (Servers.HTTP_PORT + 1) + "/nothing"));
            }
        }
    }
}

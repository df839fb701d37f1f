/*
 * Serves a small HTTP endpoint on a background thread and picks each answer from the last segment
 * of the request URL. The root returns an embedded page resource, "readplantcode" asks the serial
 * manager for a card's plant code, and any other segment gets a JSON "unknown_request" object.
 * start() builds an HttpListener for the configured port and passes it to realRun on a new thread.
 * realRun starts the listener and keeps posting asynchronous context requests until bKillThreads
 * is set. Each completed request reaches ListenerCallback, which reads it through the httpListener
 * field rather than the object passed to the thread.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;

namespace LibSelravan
{
    public class SelravanHttpServer
    {
        /// <summary>
        /// Shared by start, stop and ListenerCallback; start() replaces it each time and stop()
        /// sets it to null.
        /// </summary>
        HttpListener httpListener;
        /// <summary>
        /// realRun sets this true once its request loop runs and false when the loop ends; stop()
        /// also clears it after closing the listener.
        /// </summary>
        public bool bHttpServerRunning = false;
        /// <summary>
        /// realRun checks this on each pass of its loop; start() clears it and stop() sets it.
        /// </summary>
        public bool bKillThreads = false;

        private bool isStarted = false;
        private SelravanSerialManager selravanSerialManager;


        /// <summary>
        /// Used when start() builds the listener prefix, so a change made through setHTTPPort takes
        /// effect at the next start.
        /// </summary>
        private int httpPort = 8080;

        string PREFIX = "[LibSelravan] [   SelravanHTTPServer  ]";

        /// <summary>
        /// The serial manager may be null; readplantcode then answers card_not_present.
        /// </summary>
        public SelravanHttpServer(int port, SelravanSerialManager selravanSerialManager)
        {
            this.selravanSerialManager = selravanSerialManager;
            this.httpPort = port;
        }

        public void start()
        {
            this.bKillThreads = false;
            // The listener is made here, so that it takes the port set last.
            httpListener = new HttpListener();
            // The "*" host makes the listener accept requests for any host name on this port.
            httpListener.Prefixes.Add("http://*:" + httpPort + "/");
            Thread t = new Thread(realRun);
            // The listener is passed as the thread argument, so realRun works on the instance made
            // here.
            t.Start(httpListener);
        }

        public void stop()
        {
            this.bKillThreads = true;
            // If realRun has not yet marked the server running, only the flag is set, and the loop
            // exits at its next check.
            if (this.bHttpServerRunning)
            {
                if (httpListener != null)
                {
                    // Once the field is set to null, any callback still pending fails in
                    // EndGetContext and ends in the outer catch of ListenerCallback.
                    httpListener.Stop();
                    httpListener.Abort();
                    httpListener.Close();
                    this.bHttpServerRunning = false;
                    httpListener = null;
                }
            }
        }

        public bool getStatus()
        {
            return this.bHttpServerRunning;
        }

        public int getActiveConnections()
        {
            return 0;
        }

        /// <summary>
        /// This only stores the value; start() must run again before the new port is used.
        /// </summary>
        public void setHTTPPort(int httpPort) { this.httpPort = httpPort; }

        public void realRun(object httpListenerPassed)
        {
            HttpListener httpListener = (HttpListener)httpListenerPassed;

            // A start failure ends the thread without setting bHttpServerRunning, so getStatus
            // keeps reporting false.
            try
            {
                httpListener.Start();
            }
            catch (Exception eStartHttpListener)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(DateTime.Now.ToString() + " - " + PREFIX + " IMPOSSIBLE TO START HTTP SERVER - REQUIRES ADMINISTRATOR PRIVILEGES \n" + eStartHttpListener);
                Console.ForegroundColor = ConsoleColor.White;
                return;
            }
        

            var previousColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Listening on port " + httpPort + "...");
            Console.ForegroundColor = previousColor;

            // Each pass waits 500 ms and then posts another asynchronous context request, whose
            // completion runs ListenerCallback.
            while (!this.bKillThreads)
            {
                Thread.Sleep(500);
                try
                {
                    this.bHttpServerRunning = true;
                    httpListener.BeginGetContext(new AsyncCallback(ListenerCallback), httpListener);
                }
                catch (Exception exc)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("EXCEPTION IN GETCONTEXT ON HTTPLISTENER \n");
                }
            }
            // Reached once stop() has set bKillThreads.
            this.bHttpServerRunning = false;

        }

        /// <summary>
        /// The httpListener field must still hold the listener here; after stop() the EndGetContext
        /// call throws, and the outer catch logs the callback as closed.
        /// </summary>
        public void ListenerCallback(IAsyncResult result)
        {
            try
            {
                HttpListenerContext context = httpListener.EndGetContext(result);
                HttpListenerResponse response = context.Response;
                
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " New HTTP REQUEST ARRIVED for " + context.Request.Url?.ToString());

                String key = context.Request.Url.ToString();
                {
                    int idx = key.LastIndexOf("/");
                    if (idx >= 0)
                    {
                        key = key.Substring(idx + 1);
                    }
                    if (key == "")
                    {
                        key = "mainpage";
                    }


                    String returnString = "";
                    // Lowercasing makes the match case-insensitive. It runs after the empty check,
                    // so "/mainpage" also returns the page.
                    key = key.ToLower();

                    switch (key)
                    {
                        case "mainpage":
                            {
                                returnString = LibSelravan.Properties.Resources.test_card;
                                break;
                            }
                        case "readplantcode":
                            {
                                Console.WriteLine("[" + DateTime.Now.ToString() + "] - " + PREFIX + " Received READ CARD PLANTCODE command");
                                // This stays the answer when the manager is null or no card is
                                // present.
                                String plantCode = "card_not_present";
                                if (this.selravanSerialManager != null)
                                {
                                    if (this.selravanSerialManager.isCardPresent())
                                    {
                                        this.selravanSerialManager.readCardPlantCode();
                                        // X4 formats the value as four uppercase hex digits, so
                                        // 255 becomes "00FF".
                                        plantCode = this.selravanSerialManager.getCardInfo().plantCode.ToString("X4");
                                    }
                                    else
                                    {
                                        Console.WriteLine("[" + DateTime.Now.ToString() + "] " + PREFIX + "CARD NOT PRESENT");
                                    }
                                }

                                // The key becomes the JSON property name, giving for example
                                // {"readplantcode":"00FF"}.
                                returnString = "{\"" + key + "\":\"" + plantCode + "\"}";
                                break;
                            }
                        default:
                            {
                                // A request for "/status" gets {"status":"unknown_request"}.
                                returnString = "{\"" + key + "\":\"unknown_request\"}";
                                break;
                            }
                    }
                    // The body is encoded as UTF-8, and closing the output stream below completes
                    // the response.
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(returnString);

                    try
                    {
                        System.IO.Stream output = response.OutputStream;
                        output.Write(buffer, 0, buffer.Length);
                        output.Close();
                    }
                    catch(Exception eWriteResponse)
                    {

                    }
                }
            }
            catch (Exception e1)
            {
                Console.WriteLine(DateTime.Now.ToString() + " - HTTP Callback closed" + " \n");
                return;
            }
        }

        /// <summary>
        /// Returns the first IPv4 address listed for the local host name, skipping IPv6 entries,
        /// and throws when there is none.
        /// </summary>
        public string getLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

    }
}

using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.IO.Ports;
using GBWin32APIBridge;
using LibSelravan;

namespace SelravanManager
{
    static class Program
    {
        public static SelravanSerialManager globalSelravanSerialManager = null;
        public static SelravanTCPServer globalSelravanTcpServer = null;
        public static SelravanWebSocketServer globalSelravanWebSocketServer = null;
        public static SelravanHttpServer globalSelravanHttpServer = null;
        public static SelravanKeyboardManager globalSelravanKeyboardManager = null;
        public static NotifyIcon globalNotifyIcon = null;
        public static frmControlForm globalMainForm = null;
        public static IntPtr globalHandleConsole;
        public static Boolean bConsoleIsVisible = true;
        public static DateTime startTime = DateTime.Now;

        public static String                                   optionCOMName = "COM8";
        public static int                                      optionTCPPort = 7001;
        public static int                                      optionWSPort = 14001;
        public static int                                      optionHTTPPort = 8080;
        public static int                                      optionBaudrate = SelravanSerialManager.DEFAULT_BAUDRATE;
        public static int                                      optionDataBits = SelravanSerialManager.DEFAULT_DATABITS;
        public static char                                     optionParity = SelravanSerialManager.DEFAULT_PARITY;
        public static byte optionStopBits = SelravanSerialManager.DEFAULT_STOPBITS;
        public static Boolean globalSessionLocked = false;
        public static int globalSessionLockedDuration = 0;
        public static String           optionsFileName = "scralbmanagersettings.ini";
        public static String libSelravanVersion = SelravanSerialManager.getVersion();

        static void Main(string[] args)
        {
            //Set COM port name
            if (isRunningOnLinux())
            {
                //Linux specific name
                optionCOMName = "/dev/ttyUSB0";
            }

            //Command Line Arguments
            if (args.Length > 0)
            {
                // A port name on the command line replaces loading the settings file entirely, so
                // baud rate, data bits, parity, stop bits and the network ports stay at their
                // defaults in that case.
                optionCOMName = args[0];
            }
            else
            {
                //Load options from file
                loadOptions();
            }

            //Print header
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine(" ***********************************************");
            Console.WriteLine(" *       SELRAVAN MANAGER ON " + optionCOMName + " " + optionBaudrate + " bps     *");
            Console.WriteLine(" ***********************************************");
            Console.WriteLine(" *         LibSelravan Version: " + libSelravanVersion + "         *");
            Console.WriteLine(" ***********************************************");
            Console.ForegroundColor = ConsoleColor.White;

            //Create and start serial port manager
            globalSelravanSerialManager = new SelravanSerialManager(optionCOMName, optionBaudrate, optionDataBits, optionParity, optionStopBits);
            // The handler is registered before start() so that the port-open result raised during
            // startup is not missed.
            globalSelravanSerialManager.addEventHandler(new SelravanSerialManager.CommandCompletedEventHandler(customCommandResultEventHandler));
            globalSelravanSerialManager.setDebug(true);
            globalSelravanSerialManager.start();

            //Create and start TCP Listening Server
            globalSelravanTcpServer = new SelravanTCPServer(optionTCPPort, globalSelravanSerialManager);
            SelravanTCPServer.DelegateMessageHandler aveParserMessageHandler = new SelravanTCPServer.DelegateMessageHandler(SelravanAVEParser.manageDominaPlusMessage);
            globalSelravanTcpServer.setMessageHandler(aveParserMessageHandler);
            globalSelravanTcpServer.start();

            //Create and start Http Listening Server (only on Linux)
            globalSelravanHttpServer = new SelravanHttpServer(optionHTTPPort, globalSelravanSerialManager);
            // The HTTP server is always constructed so that the status poll and updateOptions can
            // use it, but it is started only when the platform string contains UNIX.
            if (isRunningOnLinux())
                globalSelravanHttpServer.start();

            //Create and start WebSocket Listening Server
            globalSelravanWebSocketServer = new SelravanWebSocketServer(optionWSPort, globalSelravanSerialManager);
            SelravanWebSocketServer.DelegateMessageHandler wsParserMessageHandler = new SelravanWebSocketServer.DelegateMessageHandler(SelravanAVEParser.manageDominaPlusMessage);
            globalSelravanWebSocketServer.setMessageHandler(wsParserMessageHandler);
            globalSelravanWebSocketServer.start();

            //Set references between servers
            globalSelravanTcpServer.setAssociatedSelravanWebSocketServer(globalSelravanWebSocketServer);
            globalSelravanWebSocketServer.setAssociatedSelravanTCPServer(globalSelravanTcpServer);

            //Create and start Keyboard Manager
            globalSelravanKeyboardManager = new SelravanKeyboardManager(globalSelravanSerialManager);
            globalSelravanKeyboardManager.start();

            //Allocate console
            Win32APIBridge.AllocConsole();

            //Grab console handle
            globalHandleConsole = Win32APIBridge.FindWindow(IntPtr.Zero, Console.Title);

            //Change console window title
            Console.Title = "Brightwell Selravan Manager Console";

            //Set default text color white
            Console.ForegroundColor = ConsoleColor.White;

            //Remove close button from console window and its control menu
            removeConsoleCloseButtonAndMenu();

            //Launch a little thread that hides the console after approx 50mS, 
            //to avoid that user can see the console window for little milliseconds
            Thread tHideConsoleOnBootup = new Thread(delayedHideConsoleProcedure);
            // This starts before the form exists, so hideConsole finds globalMainForm null and
            // only hides the window without resizing anything.
            tHideConsoleOnBootup.Start();

            //Launch a thread that periodically update GUI with current status of controller on communication layers
            Thread tCheckProcedure = new Thread(checkProcedure);
            tCheckProcedure.Start();

            //Boot Form GUI
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The form is created only after all servers and both threads have started. Anything
            // that checks globalMainForm for null before this point skips its UI update.
            globalMainForm = new frmControlForm();
            globalMainForm.setInitialOptionValues(optionCOMName, optionTCPPort, optionWSPort, optionHTTPPort);
            globalMainForm.StartPosition = FormStartPosition.CenterScreen;
            Application.Run(globalMainForm);
        }

        /// <summary>
        /// Called by the serial manager, likely from a thread other than the UI thread, so every
        /// form update goes through BeginInvoke. Events that arrive before the form exists are only
        /// printed to the console.
        /// </summary>
        public static void customCommandResultEventHandler(SelravanCommandType eventOrCommandType, Object operationResult, Object dataResult, String message)
        {
            //Print to console command result
            Console.WriteLine("Receive event " + eventOrCommandType);

            //Manage event based on its enumerated type
            switch (eventOrCommandType)
            {
                //Serial port opened successfully
                case SelravanCommandType.EventPortOpened:
                    if (globalMainForm != null)
                    {
                            globalMainForm.BeginInvoke(globalMainForm.delegateUpdateSerialPortStatusInstance, true);
                    }
                    break;

                //Serial port closed
                case SelravanCommandType.EventPortClosed:
                    if (globalMainForm != null)
                    {
                        globalMainForm.BeginInvoke(globalMainForm.delegateUpdateSerialPortStatusInstance, false);
                    }
                    break;

                //A card was put on the reader
                case SelravanCommandType.EventCardPresent:
                    if (globalMainForm != null)
                    {
                        globalMainForm.BeginInvoke(globalMainForm.delegateUpdateCardStatusInstance, true);
                    }
                    break;

                //A card was taken off the reader
                case SelravanCommandType.EventCardRemoved:
                    if (globalMainForm != null)
                    {
                        globalMainForm.BeginInvoke(globalMainForm.delegateUpdateCardStatusInstance, false);
                    }
                    break;
            }
        }

        public static void showConsole()
        {
            //Show console
            Win32APIBridge.ShowWindow(globalHandleConsole, Win32APIBridge._SHOWWINDOW.Show);

            //Show status
            bConsoleIsVisible = true;

            //Resize the form window
            if (globalMainForm != null)
            {
                globalMainForm.BeginInvoke(globalMainForm.delegateResizeMethodInstance, frmControlForm.WIDTH_WITH_CONSOLE, frmControlForm.HEIGHT_CONSOLE_ENABLED);
            }
        }

        /// <summary>
        /// Expects globalMainForm to be non-null with a created handle, because it dereferences the
        /// form without a check. It reparents the console window into the form.
        /// </summary>
        public static void encapsulateConsole()
        {
            //Set the menu item to reflect its new visibility status
            globalMainForm.menuItemConsole.Checked = bConsoleIsVisible;

            //Set parent and move console
            Win32APIBridge.SetParent(globalHandleConsole, globalMainForm.Handle);
            // The 5 px gap and the 20 px right margin keep the embedded console clear of the
            // options group and of the form's right edge.
            int iConsoleMostLeft = globalMainForm.getGroupBoxOptions().Width + 5;
            int iConsoleWidth = globalMainForm.Width - iConsoleMostLeft - 20;
            // Flags 0x0044 are SWP_NOZORDER plus SWP_SHOWWINDOW. As a worked case, a 300 px
            // options group on a 900 px form places the console at x = 305 with a width of 900 -
            // 305 - 20 = 575.
            Win32APIBridge.SetWindowPos(globalHandleConsole, 0, iConsoleMostLeft, 0, iConsoleWidth, globalMainForm.Height, 0x0044);

            //Remove Border
            UInt32 iTempWindowStyle = Win32APIBridge.GetWindowLong(globalHandleConsole, Win32APIBridge.GWL_STYLE);
            // Masking with 0xFF3FFFFF clears bits 0x00C00000 of the window style, the caption and
            // border bits, so the console draws as a plain child area inside the form.
            Win32APIBridge.SetWindowLong(globalHandleConsole, Win32APIBridge.GWL_STYLE, iTempWindowStyle & 0xFF3FFFFFu);

            //Bring console to top
            Win32APIBridge.BringWindowToTop(globalHandleConsole);

            //Refresh console
            Win32APIBridge.UpdateWindow(globalHandleConsole);
        }

        public static void hideConsole()
        {
            //Hide console
            Win32APIBridge.ShowWindow(globalHandleConsole, Win32APIBridge._SHOWWINDOW.Hide);

            //Hide status
            bConsoleIsVisible = false;

            //Make smaller the form window (also maintaining established left position of group box options
            if (globalMainForm != null)
            {
                //Try resizing the form window only if it is not closing
                if (Win32APIBridge.FindWindow(System.IntPtr.Zero, globalMainForm.Text) != System.IntPtr.Zero)
                {
                    // The height choice depends on whether the form has already been shown, which
                    // keeps the advanced-options area visible once it has appeared.
                    int iHeight = globalMainForm.bShownAtLeastOnce ? frmControlForm.HEIGHT_ADVANCED_OPTIONS : frmControlForm.HEIGHT_ONLY_BASIC_OPTIONS;
                    globalMainForm.BeginInvoke(globalMainForm.delegateResizeMethodInstance, frmControlForm.WIDTH_NO_CONSOLE, iHeight);
                }

                //Set the menu item to reflect its new visibility status
                globalMainForm.menuItemConsole.Checked = bConsoleIsVisible;
            }
        }

        public static void removeConsoleCloseButtonAndMenu()
        {
            //Get a pointer to the window
            IntPtr ThisConsole = Win32APIBridge.GetConsoleWindow();

            //Get a pointer to the menu associated with the window
            IntPtr hMenu = Win32APIBridge.GetSystemMenu(ThisConsole, false);

            //Disable the X button and remove control menu options
            Win32APIBridge.RemoveMenu(hMenu, Win32APIBridge.SC_CLOSE, 0x0);
            Win32APIBridge.DeleteMenu(hMenu, Win32APIBridge.SC_CLOSE, 0x0);
            Win32APIBridge.DeleteMenu(hMenu, Win32APIBridge.SC_MINIMIZE, 0x0);
            Win32APIBridge.DeleteMenu(hMenu, Win32APIBridge.SC_MAXIMIZE, 0x0);
            Win32APIBridge.DeleteMenu(hMenu, Win32APIBridge.SC_SIZE, 0x0);
        }

        /// <summary>
        /// Runs on its own thread so that the 50 ms wait does not delay startup. The console has
        /// been allocated and reparenting has not happened yet, so this hides it almost at once.
        /// </summary>
        public static void delayedHideConsoleProcedure()
        {
            //Wait some time
            Thread.Sleep(50);

            //Hide the Console
            hideConsole();
        }

        /// <summary>
        /// Runs for the life of the process on a foreground thread, polling every 500 ms. It reads
        /// each server and the parser lock state off the UI thread, then hands the values to the
        /// form through BeginInvoke, because controls may only be touched from the thread that
        /// created them.
        /// </summary>
        public static void checkProcedure()
        {
            //Infinite thread...
            while (true)
            {
                //wait a moment
                Thread.Sleep(500);

                // Each server reference is checked for null so that a server that was never
                // created reads as stopped with zero connections instead of throwing.
                bool bTCPServerStatus = ((globalSelravanTcpServer != null) && globalSelravanTcpServer.getStatus());
                bool bWebSocketServerStatus = ((globalSelravanWebSocketServer != null) && globalSelravanWebSocketServer.getStatus());
                bool bHttpServerStatus = ((globalSelravanHttpServer != null) && globalSelravanHttpServer.getStatus());
                int tcpActiveConnections = (globalSelravanTcpServer != null) ? globalSelravanTcpServer.getActiveConnections() : 0;
                int wsActiveConnections = (globalSelravanWebSocketServer != null) ? globalSelravanWebSocketServer.getActiveConnections() : 0;
                int httpActiveConnections = (globalSelravanHttpServer != null) ? globalSelravanHttpServer.getActiveConnections() : 0;
                bool bSerialManagerStatus = ((globalSelravanSerialManager != null) && globalSelravanSerialManager.getStatus());

                //Take parser's status
                bool bSessionLocked = SelravanAVEParser.getSessionLockedStatus();

                //NOW: Check session lock status and "Unlock", after a certain amount of cycles
                //  Also Capture the exact moment that a Lock status is asserted to be able to start counting the lock duration
                if (globalSessionLocked != bSessionLocked)
                {
                    //if status is changed, start timer if the status is locked for the first time...
                    globalSessionLocked = bSessionLocked;
                    // Only the unlocked-to-locked edge restarts the count, so the duration is
                    // measured from the moment the lock first appears, not from when it was last
                    // seen.
                    if (bSessionLocked == true)
                    {
                        globalSessionLockedDuration = 0;
                    }
                }
                else
                {
                    //if status hasn't changed, but is set to locked...
                    //  is unlocked automatically after 600 checking cycles
                    if (globalSessionLocked == true)
                        globalSessionLockedDuration++;

                    // The counter only grows while the lock stays asserted, and the loop sleeps
                    // 500 ms per cycle, so a lock held for more than 600 unchanged cycles (roughly
                    // 300 seconds plus the time each cycle spends) is released by resetting the
                    // parser. The counter restarts at zero on the next lock edge, and on this
                    // reset.
                    if (globalSessionLockedDuration > 600)
                    {
                        //let s reset manually!
                        SelravanAVEParser.resetSessionLockedStatus();

                        //Reinit counter
                        globalSessionLockedDuration = 0;
                    }
                }

                //Send thread invocation over to UI thread so accessing to UI elements
                if(globalMainForm != null && globalMainForm.IsHandleCreated)
                {
                    // BeginInvoke throws until the form's window handle exists, so these calls
                    // wait until Application.Run has created the window.
                    globalMainForm.BeginInvoke(globalMainForm.delegateUpdateStatusesInstance, bTCPServerStatus, bWebSocketServerStatus, bHttpServerStatus, tcpActiveConnections, wsActiveConnections, httpActiveConnections);
                    globalMainForm.BeginInvoke(globalMainForm.delegateUpdateSerialPortStatusInstance, bSerialManagerStatus);
                    globalMainForm.BeginInvoke(globalMainForm.delegateUpdateNotifyIconInstance);
                    globalMainForm.BeginInvoke(globalMainForm.delegateUpdateUptimeInstance);
                    globalMainForm.BeginInvoke(globalMainForm.delegateUpdateSessionLockedStatusInstance, bSessionLocked);
                }

            }

        }

        /// <summary>
        /// Reads settings from the user's temp folder. A missing file leaves every default in
        /// place. Keys are matched without regard to case, and when a key appears more than once
        /// the last line wins.
        /// </summary>
        public static void loadOptions()
        {
            //Open file for the settings
            String tempPath = Path.GetTempPath();
            String fullFileName = Path.Combine(tempPath, optionsFileName);

            //Check if file exists...
            if (File.Exists(fullFileName))
            {
                //Open it
                StreamReader sr = new StreamReader(fullFileName);
                String s = null;
                do
                {
                    s = sr.ReadLine();
                    if (s != null)
                    {
                        // Values are split on ':' and only parts[1] is kept, so any text after a
                        // second colon in a value is dropped. A line with no colon, including the
                        // trailing blank line that saveOptions writes, has no parts[1]; it is
                        // ignored only because its key matches no case.
                        String[] parts = s.Split(':');

                        //Assign the option value based on its ID
                        String theKeyID = parts[0].ToLower();
                        switch (theKeyID)
                        {
                            case "comport":
                                optionCOMName = parts[1];
                                break;

                            case "baudrate":
                                int iBaudRateValue = 0;
                                try
                                {
                                    iBaudRateValue = Int32.Parse(parts[1]);
                                }
                                catch (Exception) { }
                                // Parse failures are swallowed and leave the value at 0, and the >
                                // 0 check then keeps the current default. The same pattern is used
                                // for every numeric key.
                                if(iBaudRateValue > 0)
                                    optionBaudrate = iBaudRateValue;
                                break;

                            case "databits":
                                int iDataBitsValue = 0;
                                try
                                {
                                    iDataBitsValue = Int32.Parse(parts[1]);
                                }
                                catch (Exception) { }
                                if(iDataBitsValue > 0)
                                    optionDataBits = iDataBitsValue;
                                break;

                            case "parity":
                                // Only the first character of the value is checked and stored, so
                                // a value such as "None" is kept as 'N'.
                                if (parts[1][0] == 'N' || parts[1][0] == 'E' || parts[1][0] == 'O')
                                    optionParity = parts[1][0];
                                break;

                            case "stopbits":
                                int iStopBitsValue = 0;
                                try
                                {
                                    iStopBitsValue = Int32.Parse(parts[1]);
                                }
                                catch (Exception) { }
                                if (iStopBitsValue > 0)
                                    optionStopBits = (byte)iStopBitsValue;
                                break;

                            case "tcpport":
                                int iTCPPortValue = 0;
                                try
                                {
                                    iTCPPortValue = Int32.Parse(parts[1]);
                                }
                                catch (Exception) { }
                                // Ports are accepted only within 1 to 65535. Anything else keeps
                                // the previous value.
                                if(iTCPPortValue > 0 && iTCPPortValue <= 65535)
                                    optionTCPPort = iTCPPortValue;
                                break;

                            case "wsport":
                                int iWSPortValue = 0;
                                try
                                {
                                    iWSPortValue = Int32.Parse(parts[1]);
                                }
                                catch (Exception) { }
                                if (iWSPortValue > 0 && iWSPortValue <= 65535)
                                    optionWSPort = iWSPortValue;
                                break;

                            case "httpport":
                                int iHTTPPortValue = 0;
                                try
                                {
                                    iHTTPPortValue = Int32.Parse(parts[1]);
                                }
                                catch (Exception) { }
                                if(iHTTPPortValue > 0 && iHTTPPortValue <= 65535)
                                    optionHTTPPort = iHTTPPortValue;
                                break;
                        }
                    }
                } while (s != null);

                //Close file
                sr.Close();
            }
        }

        /// <summary>
        /// Overwrites the whole file each time. Because WriteLine follows a string that already
        /// ends in a newline, the file ends with an empty line.
        /// </summary>
        public static void saveOptions()
        {
            //Prepare string to save option into temp file
            String tempPath = Path.GetTempPath();
            String theFileContent = "COMPORT:" + optionCOMName + Environment.NewLine;
            theFileContent += "BAUDRATE:" + optionBaudrate + Environment.NewLine;
            theFileContent += "DATABITS:" + optionDataBits + Environment.NewLine;
            theFileContent += "PARITY:" + optionParity + Environment.NewLine;
            theFileContent += "STOPBITS:" + optionStopBits + Environment.NewLine;
            theFileContent += "TCPPORT:" + optionTCPPort + Environment.NewLine;
            theFileContent += "WSPORT:" + optionWSPort + Environment.NewLine;
            theFileContent += "HTTPPORT:" + optionHTTPPort + Environment.NewLine;

            //Create and write file with no buffering, passing all content at once
            String fullFileName = Path.Combine(tempPath, optionsFileName);
            StreamWriter sw = new StreamWriter(fullFileName);
            sw.WriteLine(theFileContent);
            sw.Close();
        }

        /// <summary>
        /// The serial manager keeps its current baud rate, data bits, parity and stop bits, so only
        /// the port name changes here. The globals are updated after the objects, and they are what
        /// saveOptions writes out.
        /// </summary>
        public static void updateOptions(String comPort, int tcpServerPort, int wsServerPort, int httpServerPort)
        {
            //Update global settings on options objects(serial port manager when needed)
            if (globalSelravanSerialManager != null)
            {
                globalSelravanSerialManager.setSerialPortSettings(comPort, globalSelravanSerialManager.passedBaudRate, globalSelravanSerialManager.passedDataBits, globalSelravanSerialManager.passedParity, globalSelravanSerialManager.passedStopBits);
            }

            //Update global settings on options objects
            if (globalSelravanTcpServer != null)
            {
                //Stop, reset and start server with the new port chosen
                globalSelravanTcpServer.setTCPPort(tcpServerPort);
            }

            //Update global settings on options objects
            if (globalSelravanWebSocketServer != null)
            {
                //Stop, reset and start server with the new port chosen
                globalSelravanWebSocketServer.setWSPort(wsServerPort);
            }

            //Update global settings on options objects
            if (globalSelravanHttpServer != null)
            {
                //Stop, reset and start server with the new port chosen
                globalSelravanHttpServer.setHTTPPort(httpServerPort);
            }

            //Update local memory for persisting settings later
            optionCOMName = comPort;
            optionTCPPort = tcpServerPort;
            optionWSPort = wsServerPort;
            optionHTTPPort = httpServerPort;

            //Save Options
            saveOptions();
        }

        public static Boolean isRunningOnWindows()
        {
            // Matches on the name of the PlatformID value, for example Win32NT, rather than
            // comparing it to the enum.
            return Environment.OSVersion.Platform.ToString().ToUpper().Contains("WIN32");
        }

        public static Boolean isRunningOnLinux()
        {
            return Environment.OSVersion.Platform.ToString().ToUpper().Contains("UNIX");
        }

        public static String[] enumerateSerialPorts()
        {
            return SerialPort.GetPortNames();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LibSelravan;
using SelravanEncoder;
using SelravanManager;
using Xunit;

namespace Selravan.Tests
{
    /// <summary>
    /// SelravanManager's Program and control window (under Xvfb). The settings file in the temp
    /// folder is kept as it was.
    /// </summary>
    public class ManagerProgramTests : IDisposable
    {
        /// <summary>
        /// The manager keeps its options in the temp folder. Tests write the real file, so the
        /// constructor saves it and Dispose puts it back.
        /// </summary>
        private readonly string settingsFile = Path.Combine(Path.GetTempPath(), Program.optionsFileName);
        private readonly byte[] savedSettings;

        public ManagerProgramTests()
        {
            // null means no file existed, and Dispose then deletes the one the tests created.
            savedSettings = File.Exists(settingsFile) ? File.ReadAllBytes(settingsFile) : null;
        }

        public void Dispose()
        {
            if (savedSettings != null)
            {
                File.WriteAllBytes(settingsFile, savedSettings);
            }
            else
            {
                File.Delete(settingsFile);
            }
        }

        private static T control<T>(Control form, string name) where T : Control
        {
            // Searches nested containers as well. Single throws if the name is missing or used
            // twice.
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void OptionsAreSavedAndReadBackAtTheNextStart()
        {
            // Writes the file. The fields are then changed so that loadOptions can only get the
            // first values back from the file.
            Program.updateOptions("/dev/ttyS7", 7101, 14101, 8181);
            Program.optionCOMName = "COM8";
            Program.optionTCPPort = 7001;
            Program.optionWSPort = 14001;
            Program.optionHTTPPort = 8080;

            Program.loadOptions();

            Assert.Equal(new object[] { "/dev/ttyS7", 7101, 14101, 8181 }, new object[] { Program.optionCOMName, Program.optionTCPPort, Program.optionWSPort, Program.optionHTTPPort });

            // Lower-case keys are accepted. 65536 is out of the port range, "abc" is not a number
            // and 0 is refused, so each port keeps its previous value; only the baud rate changes.
            File.WriteAllText(settingsFile, "tcpport:65536\nWSPORT:abc\nHTTPPORT:0\nBaudRate:9600\n");
            Program.loadOptions();
            Assert.Equal(new object[] { 7101, 14101, 8181, 9600 }, new object[] { Program.optionTCPPort, Program.optionWSPort, Program.optionHTTPPort, Program.optionBaudrate });
            // optionBaudrate is static; the window test expects BAUDRATE:115200 in the saved file.
            Program.optionBaudrate = 115200;
        }

        private static void processEvents(Func<bool> until)
        {
            // At most 100 rounds of 20 ms, about 2 s. It does not assert; callers check the
            // outcome themselves.
            for (int i = 0; i < 100 && !until(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void WindowShowsItsStatusesAppliesItsOptionsAndTogglesTheConsole()
        {
            // As at the start: the console is hidden before the window exists.
            Program.delayedHideConsoleProcedure();
            frmControlForm form = new frmControlForm();
            form.setInitialOptionValues("/tmp/selravan-window", 7001, 14001, 8080);
            // Program's procedures reach the window through this static field; it is cleared in
            // finally.
            Program.globalMainForm = form;
            try
            {
                form.Show();
                processEvents(() => form.bShownAtLeastOnce);
                Assert.True(form.bShownAtLeastOnce);

                // The label texts asserted below follow from these arguments: TCP running with 2
                // connections, WebSocket stopped, HTTP running with 0.
                form.delegateUpdateStatusesInstance(true, false, true, 2, 0, 0);
                form.delegateUpdateSerialPortStatusInstance(true);
                form.delegateUpdateCardStatusInstance(true);
                form.delegateUpdateSessionLockedStatusInstance(true);
                form.delegateUpdateNotifyIconInstance();
                Assert.Equal("TCP server: RUNNING - 2 connection(s)", control<Label>(form, "labelTcpServerStatus").Text);
                Assert.Equal("WebSocket server: STOPPED", control<Label>(form, "labelWsServerStatus").Text);
                Assert.Equal("HTTP server: RUNNING - 0 connection(s)", control<Label>(form, "labelHttpServerStatus").Text);
                Assert.EndsWith(": OPEN", control<Label>(form, "labelSerialPortStatus").Text);
                Assert.Equal("Card: PRESENT", control<Label>(form, "labelCardStatus").Text);
                Assert.Equal("Session: LOCKED", control<Label>(form, "labelSessionLockedStatus").Text);
                // The tray text combines the serial port and card statuses set just above.
                Assert.Equal("Selravan Manager - port open, card present", Program.globalNotifyIcon.Text);

                control<NumericUpDown>(form, "numericUpDownWsPort").Value = 14202;
                // Apply writes the options file with upper-case keys, one per line, using
                // Environment.NewLine.
                control<Button>(form, "buttonApply").PerformClick();
                Assert.Contains("COMPORT:/tmp/selravan-window" + Environment.NewLine + "BAUDRATE:115200", File.ReadAllText(settingsFile));
                Assert.Contains("TCPPORT:7001" + Environment.NewLine + "WSPORT:14202" + Environment.NewLine + "HTTPPORT:8080", File.ReadAllText(settingsFile));

                ((ToolStripMenuItem)form.menuItemConsole.OwnerItem).ShowDropDown();
                form.menuItemConsole.PerformClick();
                // The resize can land after the click, so events are pumped until the width
                // changes.
                processEvents(() => form.Width == frmControlForm.WIDTH_WITH_CONSOLE);
                Assert.True(Program.bConsoleIsVisible);
                Assert.True(form.menuItemConsole.Checked);
                Assert.Equal(frmControlForm.WIDTH_WITH_CONSOLE, form.Width);

                ((ToolStripMenuItem)form.menuItemConsole.OwnerItem).ShowDropDown();
                form.menuItemConsole.PerformClick();
                processEvents(() => form.Width == frmControlForm.WIDTH_NO_CONSOLE);
                Assert.False(Program.bConsoleIsVisible);
                Assert.False(form.menuItemConsole.Checked);
                // Hiding the console brings the width back, and the height is the one for advanced
                // options.
                Assert.Equal(new[] { frmControlForm.WIDTH_NO_CONSOLE, frmControlForm.HEIGHT_ADVANCED_OPTIONS }, new[] { form.Width, form.Height });
            }
            finally
            {
                Program.globalMainForm = null;
                // Closing the window would end the process: it is only hidden.
                form.Hide();
            }
        }

        [Fact]
        public void StatusThreadReleasesALockHeldTooLong()
        {
            // Locks the parser through a real LK frame. The Program globals then claim a lock held
            // for 600, which checkProcedure must release, resetting the duration to 0.
            SelravanAVEParser.manageDominaPlusMessage(DominaPlusClient.frame("HTL", new[] { "LK", "00" }), null);
            Program.globalSessionLocked = true;
            Program.globalSessionLockedDuration = 600;
            // Background, so a thread still running cannot keep the test process alive.
            Thread statusThread = new Thread(Program.checkProcedure) { IsBackground = true };
            statusThread.Start();
            try
            {
                Servers.waitUntil(() => !SelravanAVEParser.getSessionLockedStatus());
                Assert.Equal(0, Program.globalSessionLockedDuration);
            }
            finally
            {
                statusThread.Abort();
                SelravanAVEParser.resetSessionLockedStatus();
            }
        }

        /// <summary>
        /// SelravanManager.exe started on the stand-in's link, in a terminal (script) so that its
        /// keyboard manager reads typed keys.
        /// </summary>
        [Fact]
        public void ProgramStartsPrintsTheCardAndObeysTypedKeys()
        {
            // A fresh path per run ("N" gives 32 hex digits with no dashes), so runs never share a
            // link.
            string link = Path.Combine(Path.GetTempPath(), "selravan-program-" + Guid.NewGuid().ToString("N"));
            StringBuilder output = new StringBuilder();
            using (PseudoTerminalEncoder encoder = new PseudoTerminalEncoder(link))
            using (Process program = new Process())
            {
                encoder.setWords(PseudoTerminalEncoder.readCardFile(CardOnReader.sampleCardFile));
                // script -q -f -e -c runs the manager under a terminal, flushing output as it
                // comes and returning the child's exit code; the transcript goes to /dev/null.
                program.StartInfo = new ProcessStartInfo("script", "-qfec \"mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelravanManager.exe") + " " + link + "\" /dev/null")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                // Output arrives on another thread, so the builder is only touched under its lock,
                // here and in printed.
                program.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                program.Start();
                program.BeginOutputReadLine();
                Func<string, bool> printed = text => { lock (output) { return output.ToString().Contains(text); } };
                try
                {
                    // No port arguments are given, so the manager listens on 7001, 14001 and 8080,
                    // as the connections below assume.
                    Servers.waitUntil(() => printed("SELRAVAN MANAGER ON " + link) && printed("Listening on port 8080"));
                    Servers.waitUntil(() => printed("CARD NUMBER            : 0012ABCD") && printed("CARD PLANT CODE        : 2A51"));
                    // A TcpClient constructed with host and port connects at once and throws if
                    // refused; that is the check for both servers.
                    using (TcpClient client = new TcpClient("127.0.0.1", 7001))
                    using (TcpClient webSocketClient = new TcpClient("127.0.0.1", 14001))
                    {
                    }

                    // The typed "+" must reach the manager through the terminal and change card
                    // word 4 to the value waited for.
                    program.StandardInput.Write("+");
                    program.StandardInput.Flush();
                    Servers.waitUntil(() => encoder.getWord(4) == 0x01000008);
                }
                finally
                {
                    // Killed only if still running; the wait is capped at 5 s so a stuck process
                    // cannot hang the test.
                    if (!program.HasExited)
                    {
                        program.Kill();
                        program.WaitForExit(5000);
                    }
                }
            }
        }
    }
}

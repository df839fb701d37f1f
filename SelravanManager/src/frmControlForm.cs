using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelravanManager
{
    /// <summary>
    /// Control window: the options that Program persists, and the statuses that Program's status
    /// thread hands over through the delegate instances below (always with BeginInvoke).
    /// </summary>
    public partial class frmControlForm : Form
    {
        public const int WIDTH_NO_CONSOLE = 330;
        public const int WIDTH_WITH_CONSOLE = 1000;
        public const int HEIGHT_ONLY_BASIC_OPTIONS = 240;
        public const int HEIGHT_ADVANCED_OPTIONS = 445;
        public const int HEIGHT_CONSOLE_ENABLED = 600;

        public delegate void delegateUpdateStatuses(bool tcp, bool ws, bool http, int tcpConnections, int wsConnections, int httpConnections);
        public delegate void delegateUpdateStatus(bool status);
        public delegate void delegateUpdate();
        public delegate void delegateResizeMethod(int width, int height);

        public delegateUpdateStatuses delegateUpdateStatusesInstance;
        public delegateUpdateStatus delegateUpdateSerialPortStatusInstance;
        public delegateUpdateStatus delegateUpdateCardStatusInstance;
        public delegateUpdateStatus delegateUpdateSessionLockedStatusInstance;
        public delegateUpdate delegateUpdateUptimeInstance;
        public delegateUpdate delegateUpdateNotifyIconInstance;
        public delegateResizeMethod delegateResizeMethodInstance;

        public Boolean bShownAtLeastOnce = false;
        private Boolean bSerialPortOpen = false;
        private Boolean bCardPresent = false;

        public frmControlForm()
        {
            InitializeComponent();

            // These are handed out as fields so that Program's thread can pass them to
            // BeginInvoke, so they must exist before the form is given to that thread.
            delegateUpdateStatusesInstance = new delegateUpdateStatuses(updateStatuses);
            delegateUpdateSerialPortStatusInstance = new delegateUpdateStatus(updateSerialPortStatus);
            delegateUpdateCardStatusInstance = new delegateUpdateStatus(updateCardStatus);
            delegateUpdateSessionLockedStatusInstance = new delegateUpdateStatus(updateSessionLockedStatus);
            delegateUpdateUptimeInstance = new delegateUpdate(updateUptime);
            delegateUpdateNotifyIconInstance = new delegateUpdate(updateNotifyIcon);
            delegateResizeMethodInstance = new delegateResizeMethod(resizeMethod);

            //Tray icon, whose tooltip follows the serial port and the card
            Program.globalNotifyIcon = new NotifyIcon();
            Program.globalNotifyIcon.Icon = SystemIcons.Application;
            // Text is the caption set by InitializeComponent, so this must come after it;
            // updateNotifyIcon later replaces it.
            Program.globalNotifyIcon.Text = Text;
            Program.globalNotifyIcon.Visible = true;

            //Initial statuses, until the status thread reports
            updateStatuses(false, false, false, 0, 0, 0);
            updateSerialPortStatus(false);
            updateCardStatus(false);
            updateSessionLockedStatus(false);
            updateUptime();

            Size = new Size(WIDTH_NO_CONSOLE, HEIGHT_ADVANCED_OPTIONS);

            //The status thread calls BeginInvoke as soon as the form is assigned, so the window handle must exist already
            CreateHandle();
        }

        public GroupBox getGroupBoxOptions()
        {
            return groupBoxOptions;
        }

        public void setInitialOptionValues(String comPort, int tcpPort, int wsPort, int httpPort)
        {
            comboBoxComPort.Items.Clear();
            comboBoxComPort.Items.AddRange(Program.enumerateSerialPorts());
            // A saved port that is not present now is still listed, so the stored choice is kept.
            if (!comboBoxComPort.Items.Contains(comPort))
            {
                comboBoxComPort.Items.Add(comPort);
            }
            comboBoxComPort.Text = comPort;
            // Value throws ArgumentOutOfRangeException outside 1..65535, the range set in the
            // designer.
            numericUpDownTcpPort.Value = tcpPort;
            numericUpDownWsPort.Value = wsPort;
            numericUpDownHttpPort.Value = httpPort;
        }

        private static String serverStatusText(String serverName, bool running, int connections)
        {
            // For example "TCP server: RUNNING - 2 connection(s)" or "TCP server: STOPPED".
            return serverName + (running ? ": RUNNING - " + connections + " connection(s)" : ": STOPPED");
        }

        private void updateStatuses(bool tcp, bool ws, bool http, int tcpConnections, int wsConnections, int httpConnections)
        {
            labelTcpServerStatus.Text = serverStatusText("TCP server", tcp, tcpConnections);
            labelWsServerStatus.Text = serverStatusText("WebSocket server", ws, wsConnections);
            labelHttpServerStatus.Text = serverStatusText("HTTP server", http, httpConnections);
        }

        private void updateSerialPortStatus(bool status)
        {
            bSerialPortOpen = status;
            labelSerialPortStatus.Text = "Serial port " + Program.optionCOMName + (status ? ": OPEN" : ": CLOSED");
        }

        private void updateCardStatus(bool status)
        {
            bCardPresent = status;
            labelCardStatus.Text = status ? "Card: PRESENT" : "Card: NOT PRESENT";
        }

        private void updateSessionLockedStatus(bool status)
        {
            labelSessionLockedStatus.Text = status ? "Session: LOCKED" : "Session: UNLOCKED";
        }

        private void updateUptime()
        {
            TimeSpan uptime = DateTime.Now - Program.startTime;
            // The hh format gives only 0 to 23 hours, so days come separately: 26 hours read
            // "Uptime: 1d 02:00:00".
            labelUptime.Text = "Uptime: " + uptime.Days + "d " + uptime.ToString(@"hh\:mm\:ss");
        }

        private void updateNotifyIcon()
        {
            if (Program.globalNotifyIcon != null)
            {
                // NotifyIcon throws on tooltip text above its length limit, 63 characters on .NET
                // Framework. The longest text here, with "closed" and "card present", is 44.
                Program.globalNotifyIcon.Text = "Selravan Manager - port " + (bSerialPortOpen ? "open" : "closed") + ", " + (bCardPresent ? "card present" : "no card");
            }
        }

        private void resizeMethod(int width, int height)
        {
            Size = new Size(width, height);
        }

        private void menuItemConsole_Click(object sender, EventArgs e)
        {
            // With CheckOnClick the item toggles Checked before Click is raised, so Checked
            // already holds the new state.
            if (menuItemConsole.Checked)
            {
                Program.showConsole();
            }
            else
            {
                Program.hideConsole();
            }
        }

        private void buttonApply_Click(object sender, EventArgs e)
        {
            // The casts cannot overflow, since the controls hold whole values within 1..65535.
            Program.updateOptions(comboBoxComPort.Text, (int)numericUpDownTcpPort.Value, (int)numericUpDownWsPort.Value, (int)numericUpDownHttpPort.Value);
        }

        private void frmControlForm_Shown(object sender, EventArgs e)
        {
            bShownAtLeastOnce = true;
            Program.encapsulateConsole();
        }

        private void frmControlForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            //Program's status thread runs forever: closing the window ends the program
            Program.globalNotifyIcon.Visible = false;
            // The icon is hidden first because exiting this way does not dispose it, and a visible
            // one would linger in the tray.
            Environment.Exit(0);
        }
    }
}

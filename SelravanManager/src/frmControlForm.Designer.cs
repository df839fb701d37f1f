namespace SelravanManager
{
    partial class frmControlForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStripMain = new System.Windows.Forms.MenuStrip();
            this.menuItemView = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemConsole = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBoxOptions = new System.Windows.Forms.GroupBox();
            this.labelComPort = new System.Windows.Forms.Label();
            this.comboBoxComPort = new System.Windows.Forms.ComboBox();
            this.labelTcpPort = new System.Windows.Forms.Label();
            this.numericUpDownTcpPort = new System.Windows.Forms.NumericUpDown();
            this.labelWsPort = new System.Windows.Forms.Label();
            this.numericUpDownWsPort = new System.Windows.Forms.NumericUpDown();
            this.labelHttpPort = new System.Windows.Forms.Label();
            this.numericUpDownHttpPort = new System.Windows.Forms.NumericUpDown();
            this.buttonApply = new System.Windows.Forms.Button();
            this.groupBoxStatus = new System.Windows.Forms.GroupBox();
            this.labelTcpServerStatus = new System.Windows.Forms.Label();
            this.labelWsServerStatus = new System.Windows.Forms.Label();
            this.labelHttpServerStatus = new System.Windows.Forms.Label();
            this.labelSerialPortStatus = new System.Windows.Forms.Label();
            this.labelCardStatus = new System.Windows.Forms.Label();
            this.labelSessionLockedStatus = new System.Windows.Forms.Label();
            this.labelUptime = new System.Windows.Forms.Label();
            this.menuStripMain.SuspendLayout();
            this.groupBoxOptions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTcpPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownWsPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHttpPort)).BeginInit();
            this.groupBoxStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStripMain
            // 
            this.menuStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemView});
            this.menuStripMain.Location = new System.Drawing.Point(0, 0);
            this.menuStripMain.Name = "menuStripMain";
            this.menuStripMain.Size = new System.Drawing.Size(324, 24);
            this.menuStripMain.TabIndex = 0;
            // 
            // menuItemView
            // 
            this.menuItemView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemConsole});
            this.menuItemView.Name = "menuItemView";
            this.menuItemView.Size = new System.Drawing.Size(44, 20);
            this.menuItemView.Text = "View";
            // 
            // menuItemConsole
            // 
            this.menuItemConsole.CheckOnClick = true;
            this.menuItemConsole.Name = "menuItemConsole";
            this.menuItemConsole.Size = new System.Drawing.Size(180, 22);
            this.menuItemConsole.Text = "Console";
            this.menuItemConsole.Click += new System.EventHandler(this.menuItemConsole_Click);
            // 
            // groupBoxOptions
            // 
            this.groupBoxOptions.Controls.Add(this.labelComPort);
            this.groupBoxOptions.Controls.Add(this.comboBoxComPort);
            this.groupBoxOptions.Controls.Add(this.labelTcpPort);
            this.groupBoxOptions.Controls.Add(this.numericUpDownTcpPort);
            this.groupBoxOptions.Controls.Add(this.labelWsPort);
            this.groupBoxOptions.Controls.Add(this.numericUpDownWsPort);
            this.groupBoxOptions.Controls.Add(this.labelHttpPort);
            this.groupBoxOptions.Controls.Add(this.numericUpDownHttpPort);
            this.groupBoxOptions.Controls.Add(this.buttonApply);
            this.groupBoxOptions.Location = new System.Drawing.Point(5, 30);
            this.groupBoxOptions.Name = "groupBoxOptions";
            this.groupBoxOptions.Size = new System.Drawing.Size(310, 170);
            this.groupBoxOptions.TabIndex = 1;
            this.groupBoxOptions.TabStop = false;
            this.groupBoxOptions.Text = "Options";
            // 
            // labelComPort
            // 
            this.labelComPort.Location = new System.Drawing.Point(10, 24);
            this.labelComPort.Name = "labelComPort";
            this.labelComPort.Size = new System.Drawing.Size(110, 20);
            this.labelComPort.Text = "COM port";
            // 
            // comboBoxComPort
            // 
            this.comboBoxComPort.Location = new System.Drawing.Point(125, 21);
            this.comboBoxComPort.Name = "comboBoxComPort";
            this.comboBoxComPort.Size = new System.Drawing.Size(175, 21);
            this.comboBoxComPort.TabIndex = 0;
            // 
            // labelTcpPort
            // 
            this.labelTcpPort.Location = new System.Drawing.Point(10, 52);
            this.labelTcpPort.Name = "labelTcpPort";
            this.labelTcpPort.Size = new System.Drawing.Size(110, 20);
            this.labelTcpPort.Text = "TCP port";
            // 
            // numericUpDownTcpPort
            // 
            this.numericUpDownTcpPort.Location = new System.Drawing.Point(125, 49);
            this.numericUpDownTcpPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownTcpPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownTcpPort.Name = "numericUpDownTcpPort";
            this.numericUpDownTcpPort.Size = new System.Drawing.Size(90, 20);
            this.numericUpDownTcpPort.TabIndex = 1;
            this.numericUpDownTcpPort.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // labelWsPort
            // 
            this.labelWsPort.Location = new System.Drawing.Point(10, 80);
            this.labelWsPort.Name = "labelWsPort";
            this.labelWsPort.Size = new System.Drawing.Size(110, 20);
            this.labelWsPort.Text = "WebSocket port";
            // 
            // numericUpDownWsPort
            // 
            this.numericUpDownWsPort.Location = new System.Drawing.Point(125, 77);
            this.numericUpDownWsPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownWsPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownWsPort.Name = "numericUpDownWsPort";
            this.numericUpDownWsPort.Size = new System.Drawing.Size(90, 20);
            this.numericUpDownWsPort.TabIndex = 2;
            this.numericUpDownWsPort.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // labelHttpPort
            // 
            this.labelHttpPort.Location = new System.Drawing.Point(10, 108);
            this.labelHttpPort.Name = "labelHttpPort";
            this.labelHttpPort.Size = new System.Drawing.Size(110, 20);
            this.labelHttpPort.Text = "HTTP port";
            // 
            // numericUpDownHttpPort
            // 
            this.numericUpDownHttpPort.Location = new System.Drawing.Point(125, 105);
            this.numericUpDownHttpPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownHttpPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownHttpPort.Name = "numericUpDownHttpPort";
            this.numericUpDownHttpPort.Size = new System.Drawing.Size(90, 20);
            this.numericUpDownHttpPort.TabIndex = 3;
            this.numericUpDownHttpPort.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // buttonApply
            // 
            this.buttonApply.Location = new System.Drawing.Point(225, 135);
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Size = new System.Drawing.Size(75, 25);
            this.buttonApply.TabIndex = 4;
            this.buttonApply.Text = "Apply";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // groupBoxStatus
            // 
            this.groupBoxStatus.Controls.Add(this.labelTcpServerStatus);
            this.groupBoxStatus.Controls.Add(this.labelWsServerStatus);
            this.groupBoxStatus.Controls.Add(this.labelHttpServerStatus);
            this.groupBoxStatus.Controls.Add(this.labelSerialPortStatus);
            this.groupBoxStatus.Controls.Add(this.labelCardStatus);
            this.groupBoxStatus.Controls.Add(this.labelSessionLockedStatus);
            this.groupBoxStatus.Controls.Add(this.labelUptime);
            this.groupBoxStatus.Location = new System.Drawing.Point(5, 205);
            this.groupBoxStatus.Name = "groupBoxStatus";
            this.groupBoxStatus.Size = new System.Drawing.Size(310, 200);
            this.groupBoxStatus.TabIndex = 2;
            this.groupBoxStatus.TabStop = false;
            this.groupBoxStatus.Text = "Status";
            // 
            // labelTcpServerStatus
            // 
            this.labelTcpServerStatus.Location = new System.Drawing.Point(10, 22);
            this.labelTcpServerStatus.Name = "labelTcpServerStatus";
            this.labelTcpServerStatus.Size = new System.Drawing.Size(290, 20);
            // 
            // labelWsServerStatus
            // 
            this.labelWsServerStatus.Location = new System.Drawing.Point(10, 47);
            this.labelWsServerStatus.Name = "labelWsServerStatus";
            this.labelWsServerStatus.Size = new System.Drawing.Size(290, 20);
            // 
            // labelHttpServerStatus
            // 
            this.labelHttpServerStatus.Location = new System.Drawing.Point(10, 72);
            this.labelHttpServerStatus.Name = "labelHttpServerStatus";
            this.labelHttpServerStatus.Size = new System.Drawing.Size(290, 20);
            // 
            // labelSerialPortStatus
            // 
            this.labelSerialPortStatus.Location = new System.Drawing.Point(10, 97);
            this.labelSerialPortStatus.Name = "labelSerialPortStatus";
            this.labelSerialPortStatus.Size = new System.Drawing.Size(290, 20);
            // 
            // labelCardStatus
            // 
            this.labelCardStatus.Location = new System.Drawing.Point(10, 122);
            this.labelCardStatus.Name = "labelCardStatus";
            this.labelCardStatus.Size = new System.Drawing.Size(290, 20);
            // 
            // labelSessionLockedStatus
            // 
            this.labelSessionLockedStatus.Location = new System.Drawing.Point(10, 147);
            this.labelSessionLockedStatus.Name = "labelSessionLockedStatus";
            this.labelSessionLockedStatus.Size = new System.Drawing.Size(290, 20);
            // 
            // labelUptime
            // 
            this.labelUptime.Location = new System.Drawing.Point(10, 172);
            this.labelUptime.Name = "labelUptime";
            this.labelUptime.Size = new System.Drawing.Size(290, 20);
            // 
            // frmControlForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.groupBoxStatus);
            this.Controls.Add(this.groupBoxOptions);
            this.Controls.Add(this.menuStripMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MainMenuStrip = this.menuStripMain;
            this.MaximizeBox = false;
            this.Name = "frmControlForm";
            this.Text = "Brightwell Selravan Manager";
            this.Shown += new System.EventHandler(this.frmControlForm_Shown);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmControlForm_FormClosed);
            this.menuStripMain.ResumeLayout(false);
            this.menuStripMain.PerformLayout();
            this.groupBoxOptions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTcpPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownWsPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHttpPort)).EndInit();
            this.groupBoxStatus.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStripMain;
        private System.Windows.Forms.ToolStripMenuItem menuItemView;
        public System.Windows.Forms.ToolStripMenuItem menuItemConsole;
        private System.Windows.Forms.GroupBox groupBoxOptions;
        private System.Windows.Forms.Label labelComPort;
        private System.Windows.Forms.ComboBox comboBoxComPort;
        private System.Windows.Forms.Label labelTcpPort;
        private System.Windows.Forms.NumericUpDown numericUpDownTcpPort;
        private System.Windows.Forms.Label labelWsPort;
        private System.Windows.Forms.NumericUpDown numericUpDownWsPort;
        private System.Windows.Forms.Label labelHttpPort;
        private System.Windows.Forms.NumericUpDown numericUpDownHttpPort;
        private System.Windows.Forms.Button buttonApply;
        private System.Windows.Forms.GroupBox groupBoxStatus;
        private System.Windows.Forms.Label labelTcpServerStatus;
        private System.Windows.Forms.Label labelWsServerStatus;
        private System.Windows.Forms.Label labelHttpServerStatus;
        private System.Windows.Forms.Label labelSerialPortStatus;
        private System.Windows.Forms.Label labelCardStatus;
        private System.Windows.Forms.Label labelSessionLockedStatus;
        private System.Windows.Forms.Label labelUptime;
    }
}

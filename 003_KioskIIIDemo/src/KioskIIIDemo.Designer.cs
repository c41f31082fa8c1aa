namespace KioskIIIDemo
{
    partial class KioskIIIDemo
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(KioskIIIDemo));
            this.tbOutput = new System.Windows.Forms.TextBox();
            this.lblConnectionStatus = new System.Windows.Forms.Label();
            this.logOutput = new System.Windows.Forms.TextBox();
            this.tbCommand = new System.Windows.Forms.TextBox();
            this.btnSDKVersion = new System.Windows.Forms.Button();
            this.cbLRC = new System.Windows.Forms.CheckBox();
            this.cbNoHost = new System.Windows.Forms.CheckBox();
            this.cbAutoAuthenticate = new System.Windows.Forms.CheckBox();
            this.tbAmount = new System.Windows.Forms.TextBox();
            this.tbCRLList = new System.Windows.Forms.TextBox();
            this.tbCRL = new System.Windows.Forms.TextBox();
            this.tbCAPKData = new System.Windows.Forms.TextBox();
            this.tbCAPK = new System.Windows.Forms.TextBox();
            this.tbTerm = new System.Windows.Forms.TextBox();
            this.tbAidData = new System.Windows.Forms.TextBox();
            this.rbKioskIII = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.serialPortCB = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cbBaud = new System.Windows.Forms.ComboBox();
            this.btnCloseSerial = new System.Windows.Forms.Button();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.rbKioskIIISerial = new System.Windows.Forms.RadioButton();
            this.labUSB = new System.Windows.Forms.Label();
            this.btnClearLogs = new System.Windows.Forms.Button();
            this.panel3 = new System.Windows.Forms.Panel();
            this.tvCommands = new System.Windows.Forms.TreeView();
            this.button1 = new System.Windows.Forms.Button();
            this.panel4 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.decryptButton = new System.Windows.Forms.Button();
            this.commandPanel = new System.Windows.Forms.Panel();
            this.panelAID = new System.Windows.Forms.Panel();
            this.lAidData = new System.Windows.Forms.Label();
            this.lAID = new System.Windows.Forms.Label();
            this.tbAid = new System.Windows.Forms.TextBox();
            this.panelTerm = new System.Windows.Forms.Panel();
            this.label11 = new System.Windows.Forms.Label();
            this.panelInterfaceControl = new System.Windows.Forms.Panel();
            this.tbInterfaceControl = new System.Windows.Forms.TextBox();
            this.neoPanel = new System.Windows.Forms.Panel();
            this.tbp2data = new System.Windows.Forms.TextBox();
            this.tbp2cmd = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.tbp2sub = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.panelTrans = new System.Windows.Forms.Panel();
            this.cbAutoComplete = new System.Windows.Forms.CheckBox();
            this.label19 = new System.Windows.Forms.Label();
            this.tbComplete = new System.Windows.Forms.TextBox();
            this.label18 = new System.Windows.Forms.Label();
            this.tbAuthenticate = new System.Windows.Forms.TextBox();
            this.label17 = new System.Windows.Forms.Label();
            this.tbAdditionalTags = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.ngaPanel = new System.Windows.Forms.Panel();
            this.panelCRL = new System.Windows.Forms.Panel();
            this.label15 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.panelCAPK = new System.Windows.Forms.Panel();
            this.label13 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel4.SuspendLayout();
            this.commandPanel.SuspendLayout();
            this.panelAID.SuspendLayout();
            this.panelTerm.SuspendLayout();
            this.panelInterfaceControl.SuspendLayout();
            this.neoPanel.SuspendLayout();
            this.panelTrans.SuspendLayout();
            this.ngaPanel.SuspendLayout();
            this.panelCRL.SuspendLayout();
            this.panelCAPK.SuspendLayout();
            this.SuspendLayout();
            // 
            // tbOutput
            // 
            this.tbOutput.BackColor = System.Drawing.SystemColors.HighlightText;
            this.tbOutput.Location = new System.Drawing.Point(579, 9);
            this.tbOutput.Multiline = true;
            this.tbOutput.Name = "tbOutput";
            this.tbOutput.ReadOnly = true;
            this.tbOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbOutput.Size = new System.Drawing.Size(311, 647);
            this.tbOutput.TabIndex = 24;
            // 
            // lblConnectionStatus
            // 
            this.lblConnectionStatus.Location = new System.Drawing.Point(415, 650);
            this.lblConnectionStatus.Name = "lblConnectionStatus";
            this.lblConnectionStatus.Size = new System.Drawing.Size(245, 23);
            this.lblConnectionStatus.TabIndex = 25;
            this.lblConnectionStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // logOutput
            // 
            this.logOutput.BackColor = System.Drawing.SystemColors.HighlightText;
            this.logOutput.Location = new System.Drawing.Point(262, 229);
            this.logOutput.Multiline = true;
            this.logOutput.Name = "logOutput";
            this.logOutput.ReadOnly = true;
            this.logOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logOutput.Size = new System.Drawing.Size(311, 398);
            this.logOutput.TabIndex = 26;
            // 
            // tbCommand
            // 
            this.tbCommand.Location = new System.Drawing.Point(12, 42);
            this.tbCommand.Multiline = true;
            this.tbCommand.Name = "tbCommand";
            this.tbCommand.Size = new System.Drawing.Size(199, 59);
            this.tbCommand.TabIndex = 28;
            this.tbCommand.Text = "784602";
            // 
            // btnSDKVersion
            // 
            this.btnSDKVersion.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnSDKVersion.Location = new System.Drawing.Point(0, 0);
            this.btnSDKVersion.Name = "btnSDKVersion";
            this.btnSDKVersion.Size = new System.Drawing.Size(150, 23);
            this.btnSDKVersion.TabIndex = 29;
            this.btnSDKVersion.Text = "SDK Version";
            this.btnSDKVersion.UseVisualStyleBackColor = true;
            this.btnSDKVersion.Click += new System.EventHandler(this.btnSDKVersion_Click);
            // 
            // cbLRC
            // 
            this.cbLRC.AutoSize = true;
            this.cbLRC.Checked = true;
            this.cbLRC.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbLRC.Location = new System.Drawing.Point(12, 14);
            this.cbLRC.Name = "cbLRC";
            this.cbLRC.Size = new System.Drawing.Size(92, 17);
            this.cbLRC.TabIndex = 30;
            this.cbLRC.Text = "Wrap as NGA";
            this.cbLRC.UseVisualStyleBackColor = true;
            // 
            // cbNoHost
            // 
            this.cbNoHost.AutoSize = true;
            this.cbNoHost.Location = new System.Drawing.Point(204, 167);
            this.cbNoHost.Name = "cbNoHost";
            this.cbNoHost.Size = new System.Drawing.Size(65, 17);
            this.cbNoHost.TabIndex = 78;
            this.cbNoHost.Text = "No Host";
            this.cbNoHost.UseVisualStyleBackColor = true;
            // 
            // cbAutoAuthenticate
            // 
            this.cbAutoAuthenticate.AutoSize = true;
            this.cbAutoAuthenticate.Checked = true;
            this.cbAutoAuthenticate.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbAutoAuthenticate.Location = new System.Drawing.Point(158, 9);
            this.cbAutoAuthenticate.Name = "cbAutoAuthenticate";
            this.cbAutoAuthenticate.Size = new System.Drawing.Size(111, 17);
            this.cbAutoAuthenticate.TabIndex = 37;
            this.cbAutoAuthenticate.Text = "Auto Authenticate";
            this.cbAutoAuthenticate.UseVisualStyleBackColor = true;
            // 
            // tbAmount
            // 
            this.tbAmount.Location = new System.Drawing.Point(59, 8);
            this.tbAmount.Name = "tbAmount";
            this.tbAmount.Size = new System.Drawing.Size(45, 20);
            this.tbAmount.TabIndex = 36;
            this.tbAmount.Text = "1.00";
            // 
            // tbCRLList
            // 
            this.tbCRLList.Location = new System.Drawing.Point(67, 46);
            this.tbCRLList.Multiline = true;
            this.tbCRLList.Name = "tbCRLList";
            this.tbCRLList.Size = new System.Drawing.Size(196, 143);
            this.tbCRLList.TabIndex = 69;
            this.tbCRLList.Text = resources.GetString("tbCRLList.Text");
            // 
            // tbCRL
            // 
            this.tbCRL.Location = new System.Drawing.Point(67, 15);
            this.tbCRL.Name = "tbCRL";
            this.tbCRL.Size = new System.Drawing.Size(196, 20);
            this.tbCRL.TabIndex = 66;
            this.tbCRL.Text = "a00000000350014455";
            // 
            // tbCAPKData
            // 
            this.tbCAPKData.Location = new System.Drawing.Point(65, 46);
            this.tbCAPKData.Multiline = true;
            this.tbCAPKData.Name = "tbCAPKData";
            this.tbCAPKData.Size = new System.Drawing.Size(200, 151);
            this.tbCAPKData.TabIndex = 61;
            this.tbCAPKData.Text = resources.GetString("tbCAPKData.Text");
            // 
            // tbCAPK
            // 
            this.tbCAPK.Location = new System.Drawing.Point(66, 16);
            this.tbCAPK.Name = "tbCAPK";
            this.tbCAPK.Size = new System.Drawing.Size(196, 20);
            this.tbCAPK.TabIndex = 57;
            this.tbCAPK.Text = "a000009999e1";
            // 
            // tbTerm
            // 
            this.tbTerm.Location = new System.Drawing.Point(62, 53);
            this.tbTerm.Multiline = true;
            this.tbTerm.Name = "tbTerm";
            this.tbTerm.Size = new System.Drawing.Size(203, 143);
            this.tbTerm.TabIndex = 54;
            this.tbTerm.Text = resources.GetString("tbTerm.Text");
            // 
            // tbAidData
            // 
            this.tbAidData.Location = new System.Drawing.Point(68, 48);
            this.tbAidData.Multiline = true;
            this.tbAidData.Name = "tbAidData";
            this.tbAidData.Size = new System.Drawing.Size(196, 137);
            this.tbAidData.TabIndex = 49;
            this.tbAidData.Text = "ffe401029f0607a0000000051010ffe10101ffe50110ffe30114ffe20106";
            // 
            // rbKioskIII
            // 
            this.rbKioskIII.AutoSize = true;
            this.rbKioskIII.Enabled = false;
            this.rbKioskIII.Location = new System.Drawing.Point(13, 31);
            this.rbKioskIII.Name = "rbKioskIII";
            this.rbKioskIII.Size = new System.Drawing.Size(78, 17);
            this.rbKioskIII.TabIndex = 64;
            this.rbKioskIII.TabStop = true;
            this.rbKioskIII.Text = "Kiosk III/IV";
            this.rbKioskIII.UseVisualStyleBackColor = true;
            this.rbKioskIII.CheckedChanged += new System.EventHandler(this.rbKioskIII_CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.Info;
            this.panel1.Controls.Add(this.serialPortCB);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.cbBaud);
            this.panel1.Controls.Add(this.btnCloseSerial);
            this.panel1.Controls.Add(this.label10);
            this.panel1.Controls.Add(this.label9);
            this.panel1.Controls.Add(this.rbKioskIIISerial);
            this.panel1.Controls.Add(this.labUSB);
            this.panel1.Controls.Add(this.rbKioskIII);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(106, 668);
            this.panel1.TabIndex = 68;
            // 
            // serialPortCB
            // 
            this.serialPortCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.serialPortCB.FormattingEnabled = true;
            this.serialPortCB.Location = new System.Drawing.Point(14, 150);
            this.serialPortCB.Name = "serialPortCB";
            this.serialPortCB.Size = new System.Drawing.Size(60, 21);
            this.serialPortCB.TabIndex = 96;
            this.serialPortCB.SelectedIndexChanged += new System.EventHandler(this.serialPortCB_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 173);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(32, 13);
            this.label1.TabIndex = 83;
            this.label1.Text = "Baud";
            // 
            // cbBaud
            // 
            this.cbBaud.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbBaud.FormattingEnabled = true;
            this.cbBaud.Items.AddRange(new object[] {
            "Default",
            "2400",
            "4800",
            "9600",
            "19200",
            "38400",
            "115000"});
            this.cbBaud.Location = new System.Drawing.Point(16, 190);
            this.cbBaud.Name = "cbBaud";
            this.cbBaud.Size = new System.Drawing.Size(60, 21);
            this.cbBaud.TabIndex = 82;
            // 
            // btnCloseSerial
            // 
            this.btnCloseSerial.Location = new System.Drawing.Point(14, 217);
            this.btnCloseSerial.Name = "btnCloseSerial";
            this.btnCloseSerial.Size = new System.Drawing.Size(63, 23);
            this.btnCloseSerial.TabIndex = 79;
            this.btnCloseSerial.Text = "Close";
            this.btnCloseSerial.UseVisualStyleBackColor = true;
            this.btnCloseSerial.Click += new System.EventHandler(this.btnCloseSerial_Click);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(13, 137);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(26, 13);
            this.label10.TabIndex = 76;
            this.label10.Text = "Port";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new System.Drawing.Point(12, 85);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(45, 15);
            this.label9.TabIndex = 75;
            this.label9.Text = "Serial";
            // 
            // rbKioskIIISerial
            // 
            this.rbKioskIIISerial.AutoSize = true;
            this.rbKioskIIISerial.Location = new System.Drawing.Point(11, 108);
            this.rbKioskIIISerial.Name = "rbKioskIIISerial";
            this.rbKioskIIISerial.Size = new System.Drawing.Size(78, 17);
            this.rbKioskIIISerial.TabIndex = 73;
            this.rbKioskIIISerial.TabStop = true;
            this.rbKioskIIISerial.Text = "Kiosk III/IV";
            this.rbKioskIIISerial.UseVisualStyleBackColor = true;
            this.rbKioskIIISerial.CheckedChanged += new System.EventHandler(this.rbKioskIIISerial_CheckedChanged);
            // 
            // labUSB
            // 
            this.labUSB.AutoSize = true;
            this.labUSB.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labUSB.Location = new System.Drawing.Point(13, 10);
            this.labUSB.Name = "labUSB";
            this.labUSB.Size = new System.Drawing.Size(35, 15);
            this.labUSB.TabIndex = 69;
            this.labUSB.Text = "USB";
            // 
            // btnClearLogs
            // 
            this.btnClearLogs.Location = new System.Drawing.Point(262, 633);
            this.btnClearLogs.Name = "btnClearLogs";
            this.btnClearLogs.Size = new System.Drawing.Size(311, 23);
            this.btnClearLogs.TabIndex = 69;
            this.btnClearLogs.Text = "Clear Logs";
            this.btnClearLogs.UseVisualStyleBackColor = true;
            this.btnClearLogs.Click += new System.EventHandler(this.btnClearLogs_Click);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.tvCommands);
            this.panel3.Controls.Add(this.button1);
            this.panel3.Controls.Add(this.panel4);
            this.panel3.Controls.Add(this.decryptButton);
            this.panel3.Controls.Add(this.btnSDKVersion);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel3.Location = new System.Drawing.Point(106, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(150, 668);
            this.panel3.TabIndex = 70;
            // 
            // tvCommands
            // 
            this.tvCommands.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvCommands.Location = new System.Drawing.Point(0, 73);
            this.tvCommands.Name = "tvCommands";
            this.tvCommands.Size = new System.Drawing.Size(150, 560);
            this.tvCommands.TabIndex = 71;
            this.tvCommands.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvCommands_AfterSelect);
            this.tvCommands.DoubleClick += new System.EventHandler(this.btnExecuteCommand_Click);
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(255)))), ((int)(((byte)(128)))));
            this.button1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.button1.Font = new System.Drawing.Font("Arial Rounded MT Bold", 8.25F);
            this.button1.Location = new System.Drawing.Point(0, 633);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(150, 35);
            this.button1.TabIndex = 72;
            this.button1.Text = "Execute Command";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new System.EventHandler(this.btnExecuteCommand_Click);
            // 
            // panel4
            // 
            this.panel4.BackColor = System.Drawing.SystemColors.ControlText;
            this.panel4.Controls.Add(this.label2);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel4.Location = new System.Drawing.Point(0, 46);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(150, 27);
            this.panel4.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.SystemColors.ControlText;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.label2.Location = new System.Drawing.Point(11, 1);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(130, 24);
            this.label2.TabIndex = 0;
            this.label2.Text = "COMMANDS";
            this.label2.Click += new System.EventHandler(this.btnExecuteCommand_Click);
            // 
            // decryptButton
            // 
            this.decryptButton.Dock = System.Windows.Forms.DockStyle.Top;
            this.decryptButton.Location = new System.Drawing.Point(0, 23);
            this.decryptButton.Name = "decryptButton";
            this.decryptButton.Size = new System.Drawing.Size(150, 23);
            this.decryptButton.TabIndex = 74;
            this.decryptButton.Text = "Decryption";
            this.decryptButton.UseVisualStyleBackColor = true;
            this.decryptButton.Click += new System.EventHandler(this.decryptButton_Click);
            // 
            // commandPanel
            // 
            this.commandPanel.Controls.Add(this.panelAID);
            this.commandPanel.Controls.Add(this.panelTerm);
            this.commandPanel.Controls.Add(this.panelInterfaceControl);
            this.commandPanel.Controls.Add(this.neoPanel);
            this.commandPanel.Controls.Add(this.panelTrans);
            this.commandPanel.Controls.Add(this.ngaPanel);
            this.commandPanel.Controls.Add(this.panelCRL);
            this.commandPanel.Controls.Add(this.panelCAPK);
            this.commandPanel.Location = new System.Drawing.Point(262, 5);
            this.commandPanel.Name = "commandPanel";
            this.commandPanel.Size = new System.Drawing.Size(311, 218);
            this.commandPanel.TabIndex = 71;
            // 
            // panelAID
            // 
            this.panelAID.Controls.Add(this.lAidData);
            this.panelAID.Controls.Add(this.lAID);
            this.panelAID.Controls.Add(this.tbAid);
            this.panelAID.Controls.Add(this.tbAidData);
            this.panelAID.Location = new System.Drawing.Point(12, 7);
            this.panelAID.Name = "panelAID";
            this.panelAID.Size = new System.Drawing.Size(285, 208);
            this.panelAID.TabIndex = 12;
            this.panelAID.Visible = false;
            // 
            // lAidData
            // 
            this.lAidData.AutoSize = true;
            this.lAidData.Location = new System.Drawing.Point(32, 51);
            this.lAidData.Name = "lAidData";
            this.lAidData.Size = new System.Drawing.Size(27, 13);
            this.lAidData.TabIndex = 51;
            this.lAidData.Text = "TLV";
            // 
            // lAID
            // 
            this.lAID.AutoSize = true;
            this.lAID.Location = new System.Drawing.Point(34, 22);
            this.lAID.Name = "lAID";
            this.lAID.Size = new System.Drawing.Size(25, 13);
            this.lAID.TabIndex = 50;
            this.lAID.Text = "AID";
            // 
            // tbAid
            // 
            this.tbAid.Location = new System.Drawing.Point(68, 18);
            this.tbAid.Name = "tbAid";
            this.tbAid.Size = new System.Drawing.Size(196, 20);
            this.tbAid.TabIndex = 7;
            this.tbAid.Text = "a0000000041010";
            // 
            // panelTerm
            // 
            this.panelTerm.Controls.Add(this.label11);
            this.panelTerm.Controls.Add(this.tbTerm);
            this.panelTerm.Location = new System.Drawing.Point(11, 6);
            this.panelTerm.Name = "panelTerm";
            this.panelTerm.Size = new System.Drawing.Size(285, 208);
            this.panelTerm.TabIndex = 13;
            this.panelTerm.Visible = false;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(32, 51);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(27, 13);
            this.label11.TabIndex = 51;
            this.label11.Text = "TLV";
            // 
            // panelInterfaceControl
            // 
            this.panelInterfaceControl.Controls.Add(this.tbInterfaceControl);
            this.panelInterfaceControl.Location = new System.Drawing.Point(48, 54);
            this.panelInterfaceControl.Name = "panelInterfaceControl";
            this.panelInterfaceControl.Size = new System.Drawing.Size(231, 126);
            this.panelInterfaceControl.TabIndex = 26;
            this.panelInterfaceControl.Visible = false;
            // 
            // tbInterfaceControl
            // 
            this.tbInterfaceControl.Location = new System.Drawing.Point(17, 24);
            this.tbInterfaceControl.Multiline = true;
            this.tbInterfaceControl.Name = "tbInterfaceControl";
            this.tbInterfaceControl.Size = new System.Drawing.Size(179, 50);
            this.tbInterfaceControl.TabIndex = 60;
            this.tbInterfaceControl.Text = "FF04FF01";
            // 
            // neoPanel
            // 
            this.neoPanel.Controls.Add(this.tbp2data);
            this.neoPanel.Controls.Add(this.tbp2cmd);
            this.neoPanel.Controls.Add(this.label8);
            this.neoPanel.Controls.Add(this.tbp2sub);
            this.neoPanel.Controls.Add(this.label7);
            this.neoPanel.Controls.Add(this.label6);
            this.neoPanel.Location = new System.Drawing.Point(40, 46);
            this.neoPanel.Name = "neoPanel";
            this.neoPanel.Size = new System.Drawing.Size(231, 126);
            this.neoPanel.TabIndex = 25;
            this.neoPanel.Visible = false;
            // 
            // tbp2data
            // 
            this.tbp2data.Location = new System.Drawing.Point(51, 55);
            this.tbp2data.Multiline = true;
            this.tbp2data.Name = "tbp2data";
            this.tbp2data.Size = new System.Drawing.Size(166, 50);
            this.tbp2data.TabIndex = 78;
            // 
            // tbp2cmd
            // 
            this.tbp2cmd.Location = new System.Drawing.Point(51, 17);
            this.tbp2cmd.Name = "tbp2cmd";
            this.tbp2cmd.Size = new System.Drawing.Size(31, 20);
            this.tbp2cmd.TabIndex = 74;
            this.tbp2cmd.Text = "12";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(23, 21);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(28, 13);
            this.label8.TabIndex = 75;
            this.label8.Text = "Cmd";
            // 
            // tbp2sub
            // 
            this.tbp2sub.Location = new System.Drawing.Point(133, 18);
            this.tbp2sub.Name = "tbp2sub";
            this.tbp2sub.Size = new System.Drawing.Size(31, 20);
            this.tbp2sub.TabIndex = 76;
            this.tbp2sub.Text = "01";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(103, 22);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(26, 13);
            this.label7.TabIndex = 77;
            this.label7.Text = "Sub";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(15, 58);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(30, 13);
            this.label6.TabIndex = 79;
            this.label6.Text = "Data";
            // 
            // panelTrans
            // 
            this.panelTrans.Controls.Add(this.cbAutoComplete);
            this.panelTrans.Controls.Add(this.label19);
            this.panelTrans.Controls.Add(this.tbComplete);
            this.panelTrans.Controls.Add(this.label18);
            this.panelTrans.Controls.Add(this.tbAuthenticate);
            this.panelTrans.Controls.Add(this.label17);
            this.panelTrans.Controls.Add(this.tbAdditionalTags);
            this.panelTrans.Controls.Add(this.label3);
            this.panelTrans.Controls.Add(this.cbNoHost);
            this.panelTrans.Controls.Add(this.tbAmount);
            this.panelTrans.Controls.Add(this.cbAutoAuthenticate);
            this.panelTrans.Location = new System.Drawing.Point(18, 7);
            this.panelTrans.Name = "panelTrans";
            this.panelTrans.Size = new System.Drawing.Size(275, 195);
            this.panelTrans.TabIndex = 11;
            this.panelTrans.Visible = false;
            // 
            // cbAutoComplete
            // 
            this.cbAutoComplete.AutoSize = true;
            this.cbAutoComplete.Checked = true;
            this.cbAutoComplete.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbAutoComplete.Location = new System.Drawing.Point(158, 25);
            this.cbAutoComplete.Name = "cbAutoComplete";
            this.cbAutoComplete.Size = new System.Drawing.Size(95, 17);
            this.cbAutoComplete.TabIndex = 86;
            this.cbAutoComplete.Text = "Auto Complete";
            this.cbAutoComplete.UseVisualStyleBackColor = true;
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(13, 141);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(153, 13);
            this.label19.TabIndex = 85;
            this.label19.Text = "Complete EMV Additional Tags";
            // 
            // tbComplete
            // 
            this.tbComplete.Location = new System.Drawing.Point(13, 157);
            this.tbComplete.Multiline = true;
            this.tbComplete.Name = "tbComplete";
            this.tbComplete.Size = new System.Drawing.Size(178, 35);
            this.tbComplete.TabIndex = 84;
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(14, 97);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(169, 13);
            this.label18.TabIndex = 83;
            this.label18.Text = "Authenticate EMV Additional Tags";
            // 
            // tbAuthenticate
            // 
            this.tbAuthenticate.Location = new System.Drawing.Point(14, 113);
            this.tbAuthenticate.Multiline = true;
            this.tbAuthenticate.Name = "tbAuthenticate";
            this.tbAuthenticate.Size = new System.Drawing.Size(194, 21);
            this.tbAuthenticate.TabIndex = 82;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(15, 41);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(131, 13);
            this.label17.TabIndex = 81;
            this.label17.Text = "Start EMV Additional Tags";
            // 
            // tbAdditionalTags
            // 
            this.tbAdditionalTags.Location = new System.Drawing.Point(15, 57);
            this.tbAdditionalTags.Multiline = true;
            this.tbAdditionalTags.Name = "tbAdditionalTags";
            this.tbAdditionalTags.Size = new System.Drawing.Size(194, 35);
            this.tbAdditionalTags.TabIndex = 80;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(10, 11);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(43, 13);
            this.label3.TabIndex = 79;
            this.label3.Text = "Amount";
            // 
            // ngaPanel
            // 
            this.ngaPanel.Controls.Add(this.tbCommand);
            this.ngaPanel.Controls.Add(this.cbLRC);
            this.ngaPanel.Location = new System.Drawing.Point(32, 18);
            this.ngaPanel.Name = "ngaPanel";
            this.ngaPanel.Size = new System.Drawing.Size(231, 126);
            this.ngaPanel.TabIndex = 1;
            this.ngaPanel.Visible = false;
            // 
            // panelCRL
            // 
            this.panelCRL.Controls.Add(this.label15);
            this.panelCRL.Controls.Add(this.label16);
            this.panelCRL.Controls.Add(this.tbCRL);
            this.panelCRL.Controls.Add(this.tbCRLList);
            this.panelCRL.Location = new System.Drawing.Point(13, 5);
            this.panelCRL.Name = "panelCRL";
            this.panelCRL.Size = new System.Drawing.Size(285, 208);
            this.panelCRL.TabIndex = 15;
            this.panelCRL.Visible = false;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(29, 46);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(36, 13);
            this.label15.TabIndex = 51;
            this.label15.Text = "DATA";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(25, 18);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(38, 13);
            this.label16.TabIndex = 50;
            this.label16.Text = "NAME";
            // 
            // panelCAPK
            // 
            this.panelCAPK.Controls.Add(this.label13);
            this.panelCAPK.Controls.Add(this.label14);
            this.panelCAPK.Controls.Add(this.tbCAPK);
            this.panelCAPK.Controls.Add(this.tbCAPKData);
            this.panelCAPK.Location = new System.Drawing.Point(11, 5);
            this.panelCAPK.Name = "panelCAPK";
            this.panelCAPK.Size = new System.Drawing.Size(285, 208);
            this.panelCAPK.TabIndex = 14;
            this.panelCAPK.Visible = false;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(29, 46);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(36, 13);
            this.label13.TabIndex = 51;
            this.label13.Text = "DATA";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(25, 18);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(38, 13);
            this.label14.TabIndex = 50;
            this.label14.Text = "NAME";
            // 
            // KioskIIIDemo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(902, 668);
            this.Controls.Add(this.commandPanel);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.btnClearLogs);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.logOutput);
            this.Controls.Add(this.tbOutput);
            this.Controls.Add(this.lblConnectionStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "KioskIIIDemo";
            this.Text = "Universal SDK Demo";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.KioskIIIDemo_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.KioskIIIDemo_FormClosed);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.commandPanel.ResumeLayout(false);
            this.panelAID.ResumeLayout(false);
            this.panelAID.PerformLayout();
            this.panelTerm.ResumeLayout(false);
            this.panelTerm.PerformLayout();
            this.panelInterfaceControl.ResumeLayout(false);
            this.panelInterfaceControl.PerformLayout();
            this.neoPanel.ResumeLayout(false);
            this.neoPanel.PerformLayout();
            this.panelTrans.ResumeLayout(false);
            this.panelTrans.PerformLayout();
            this.ngaPanel.ResumeLayout(false);
            this.ngaPanel.PerformLayout();
            this.panelCRL.ResumeLayout(false);
            this.panelCRL.PerformLayout();
            this.panelCAPK.ResumeLayout(false);
            this.panelCAPK.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox tbOutput;
        private System.Windows.Forms.Label lblConnectionStatus;
        private System.Windows.Forms.TextBox logOutput;
        private System.Windows.Forms.TextBox tbCommand;
        private System.Windows.Forms.Button btnSDKVersion;
        private System.Windows.Forms.CheckBox cbLRC;
        private System.Windows.Forms.CheckBox cbAutoAuthenticate;
        private System.Windows.Forms.TextBox tbAmount;
        private System.Windows.Forms.TextBox tbAidData;
        private System.Windows.Forms.TextBox tbTerm;
        private System.Windows.Forms.TextBox tbCAPKData;
        private System.Windows.Forms.TextBox tbCAPK;
        private System.Windows.Forms.TextBox tbCRLList;
        private System.Windows.Forms.TextBox tbCRL;
        private System.Windows.Forms.RadioButton rbKioskIII;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labUSB;
        private System.Windows.Forms.RadioButton rbKioskIIISerial;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Button btnCloseSerial;
        private System.Windows.Forms.Button btnClearLogs;
        private System.Windows.Forms.CheckBox cbNoHost;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.TreeView tvCommands;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel commandPanel;
        private System.Windows.Forms.Panel ngaPanel;
        private System.Windows.Forms.Panel panelTrans;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Panel panelAID;
        private System.Windows.Forms.Label lAidData;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panelTerm;
        private System.Windows.Forms.Panel panelCAPK;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Panel panelCRL;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TextBox tbAdditionalTags;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.TextBox tbComplete;
        private System.Windows.Forms.TextBox tbAuthenticate;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.ComboBox cbBaud;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox cbAutoComplete;
        private System.Windows.Forms.Button decryptButton;
        private System.Windows.Forms.Panel neoPanel;
        private System.Windows.Forms.TextBox tbp2data;
        private System.Windows.Forms.TextBox tbp2cmd;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox tbp2sub;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Panel panelInterfaceControl;
        private System.Windows.Forms.TextBox tbInterfaceControl;
        private System.Windows.Forms.Label lAID;
        private System.Windows.Forms.TextBox tbAid;
        private System.Windows.Forms.ComboBox serialPortCB;
    }
}

namespace PcscBridgeConfig
{
    partial class PcscBridgeOptionsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PcscBridgeOptionsForm));
            this.pBottom = new System.Windows.Forms.Panel();
            this.pButtons = new System.Windows.Forms.Panel();
            this.btnClose = new System.Windows.Forms.Button();
            this.pTray = new System.Windows.Forms.Panel();
            this.cbDisableExitConfirm = new System.Windows.Forms.CheckBox();
            this.cbDisableSplashScreen = new System.Windows.Forms.CheckBox();
            this.cbDisableConfigIfNotAdmin = new System.Windows.Forms.CheckBox();
            this.cbDisableExitIfNotAdmin = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.rbLogLevelDebug = new System.Windows.Forms.RadioButton();
            this.rbLogLevelTrace = new System.Windows.Forms.RadioButton();
            this.rbLogLevelInfo = new System.Windows.Forms.RadioButton();
            this.lbLogLevel = new System.Windows.Forms.Label();
            this.btnLogBrowse = new System.Windows.Forms.Button();
            this.eLogDirectory = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.lbRotateDays = new System.Windows.Forms.Label();
            this.udRotateLogs = new System.Windows.Forms.NumericUpDown();
            this.cbRotateLogs = new System.Windows.Forms.CheckBox();
            this.cbLogByDate = new System.Windows.Forms.CheckBox();
            this.cbLogByProcess = new System.Windows.Forms.CheckBox();
            this.cbLogToFile = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel();
            this.cbDynamicEnabled = new System.Windows.Forms.CheckBox();
            this.cbServiceEnabled = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.dialogSelectFolder = new System.Windows.Forms.FolderBrowserDialog();
            this.cbSyslog = new System.Windows.Forms.CheckBox();
            this.pBottom.SuspendLayout();
            this.pButtons.SuspendLayout();
            this.pTray.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.udRotateLogs)).BeginInit();
            this.panel3.SuspendLayout();
            this.SuspendLayout();

            this.pBottom.Controls.Add(this.pButtons);
            resources.ApplyResources(this.pBottom, "pBottom");
            this.pBottom.Name = "pBottom";

            this.pButtons.Controls.Add(this.btnClose);
            resources.ApplyResources(this.pButtons, "pButtons");
            this.pButtons.Name = "pButtons";

            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.Name = "btnClose";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);

            this.pTray.Controls.Add(this.cbDisableExitConfirm);
            this.pTray.Controls.Add(this.cbDisableSplashScreen);
            this.pTray.Controls.Add(this.cbDisableConfigIfNotAdmin);
            this.pTray.Controls.Add(this.cbDisableExitIfNotAdmin);
            this.pTray.Controls.Add(this.label1);
            resources.ApplyResources(this.pTray, "pTray");
            this.pTray.Name = "pTray";

            resources.ApplyResources(this.cbDisableExitConfirm, "cbDisableExitConfirm");
            this.cbDisableExitConfirm.Name = "cbDisableExitConfirm";
            this.cbDisableExitConfirm.UseVisualStyleBackColor = true;
            this.cbDisableExitConfirm.CheckedChanged += new System.EventHandler(this.cbDisableExitConfirm_CheckedChanged);

            resources.ApplyResources(this.cbDisableSplashScreen, "cbDisableSplashScreen");
            this.cbDisableSplashScreen.Name = "cbDisableSplashScreen";
            this.cbDisableSplashScreen.UseVisualStyleBackColor = true;
            this.cbDisableSplashScreen.CheckedChanged += new System.EventHandler(this.cbDisableSplashScreen_CheckedChanged);

            resources.ApplyResources(this.cbDisableConfigIfNotAdmin, "cbDisableConfigIfNotAdmin");
            this.cbDisableConfigIfNotAdmin.Name = "cbDisableConfigIfNotAdmin";
            this.cbDisableConfigIfNotAdmin.UseVisualStyleBackColor = true;
            this.cbDisableConfigIfNotAdmin.CheckedChanged += new System.EventHandler(this.cbDisableConfigIfNotAdmin_CheckedChanged);

            resources.ApplyResources(this.cbDisableExitIfNotAdmin, "cbDisableExitIfNotAdmin");
            this.cbDisableExitIfNotAdmin.Name = "cbDisableExitIfNotAdmin";
            this.cbDisableExitIfNotAdmin.UseVisualStyleBackColor = true;
            this.cbDisableExitIfNotAdmin.CheckedChanged += new System.EventHandler(this.cbDisableExitIfNotAdmin_CheckedChanged);

            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";

            this.panel2.Controls.Add(this.cbSyslog);
            this.panel2.Controls.Add(this.rbLogLevelDebug);
            this.panel2.Controls.Add(this.rbLogLevelTrace);
            this.panel2.Controls.Add(this.rbLogLevelInfo);
            this.panel2.Controls.Add(this.lbLogLevel);
            this.panel2.Controls.Add(this.btnLogBrowse);
            this.panel2.Controls.Add(this.eLogDirectory);
            this.panel2.Controls.Add(this.label4);
            this.panel2.Controls.Add(this.lbRotateDays);
            this.panel2.Controls.Add(this.udRotateLogs);
            this.panel2.Controls.Add(this.cbRotateLogs);
            this.panel2.Controls.Add(this.cbLogByDate);
            this.panel2.Controls.Add(this.cbLogByProcess);
            this.panel2.Controls.Add(this.cbLogToFile);
            this.panel2.Controls.Add(this.label2);
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";

            resources.ApplyResources(this.rbLogLevelDebug, "rbLogLevelDebug");
            this.rbLogLevelDebug.Name = "rbLogLevelDebug";
            this.rbLogLevelDebug.TabStop = true;
            this.rbLogLevelDebug.UseVisualStyleBackColor = true;
            this.rbLogLevelDebug.CheckedChanged += new System.EventHandler(this.rbLogLevelDebug_CheckedChanged);

            resources.ApplyResources(this.rbLogLevelTrace, "rbLogLevelTrace");
            this.rbLogLevelTrace.Name = "rbLogLevelTrace";
            this.rbLogLevelTrace.TabStop = true;
            this.rbLogLevelTrace.UseVisualStyleBackColor = true;
            this.rbLogLevelTrace.CheckedChanged += new System.EventHandler(this.rbLogLevelTrace_CheckedChanged);

            resources.ApplyResources(this.rbLogLevelInfo, "rbLogLevelInfo");
            this.rbLogLevelInfo.Name = "rbLogLevelInfo";
            this.rbLogLevelInfo.TabStop = true;
            this.rbLogLevelInfo.UseVisualStyleBackColor = true;
            this.rbLogLevelInfo.CheckedChanged += new System.EventHandler(this.rbLogLevelInfo_CheckedChanged);

            resources.ApplyResources(this.lbLogLevel, "lbLogLevel");
            this.lbLogLevel.Name = "lbLogLevel";

            resources.ApplyResources(this.btnLogBrowse, "btnLogBrowse");
            this.btnLogBrowse.Name = "btnLogBrowse";
            this.btnLogBrowse.UseVisualStyleBackColor = true;
            this.btnLogBrowse.Click += new System.EventHandler(this.btnLogBrowse_Click);

            resources.ApplyResources(this.eLogDirectory, "eLogDirectory");
            this.eLogDirectory.Name = "eLogDirectory";
            this.eLogDirectory.ReadOnly = true;

            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";

            resources.ApplyResources(this.lbRotateDays, "lbRotateDays");
            this.lbRotateDays.Name = "lbRotateDays";

            resources.ApplyResources(this.udRotateLogs, "udRotateLogs");
            this.udRotateLogs.Maximum = new decimal(new int[] { 999, 0, 0, 0 });
            this.udRotateLogs.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.udRotateLogs.Name = "udRotateLogs";
            this.udRotateLogs.Value = new decimal(new int[] { 30, 0, 0, 0 });
            this.udRotateLogs.ValueChanged += new System.EventHandler(this.udRotateLogs_ValueChanged);

            resources.ApplyResources(this.cbRotateLogs, "cbRotateLogs");
            this.cbRotateLogs.Name = "cbRotateLogs";
            this.cbRotateLogs.UseVisualStyleBackColor = true;
            this.cbRotateLogs.CheckedChanged += new System.EventHandler(this.cbRotateLogs_CheckedChanged);

            resources.ApplyResources(this.cbLogByDate, "cbLogByDate");
            this.cbLogByDate.Name = "cbLogByDate";
            this.cbLogByDate.UseVisualStyleBackColor = true;
            this.cbLogByDate.CheckedChanged += new System.EventHandler(this.cbLogByDate_CheckedChanged);

            resources.ApplyResources(this.cbLogByProcess, "cbLogByProcess");
            this.cbLogByProcess.Name = "cbLogByProcess";
            this.cbLogByProcess.UseVisualStyleBackColor = true;
            this.cbLogByProcess.CheckedChanged += new System.EventHandler(this.cbLogByProcess_CheckedChanged);

            resources.ApplyResources(this.cbLogToFile, "cbLogToFile");
            this.cbLogToFile.Name = "cbLogToFile";
            this.cbLogToFile.UseVisualStyleBackColor = true;
            this.cbLogToFile.CheckedChanged += new System.EventHandler(this.cbLogToFile_CheckedChanged);

            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";

            this.panel3.Controls.Add(this.cbDynamicEnabled);
            this.panel3.Controls.Add(this.cbServiceEnabled);
            this.panel3.Controls.Add(this.label6);
            resources.ApplyResources(this.panel3, "panel3");
            this.panel3.Name = "panel3";

            resources.ApplyResources(this.cbDynamicEnabled, "cbDynamicEnabled");
            this.cbDynamicEnabled.Name = "cbDynamicEnabled";
            this.cbDynamicEnabled.UseVisualStyleBackColor = true;
            this.cbDynamicEnabled.CheckedChanged += new System.EventHandler(this.cbDynamicEnabled_CheckedChanged);

            resources.ApplyResources(this.cbServiceEnabled, "cbServiceEnabled");
            this.cbServiceEnabled.Name = "cbServiceEnabled";
            this.cbServiceEnabled.UseVisualStyleBackColor = true;
            this.cbServiceEnabled.CheckedChanged += new System.EventHandler(this.cbServiceEnabled_CheckedChanged);

            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";

            resources.ApplyResources(this.cbSyslog, "cbSyslog");
            this.cbSyslog.Name = "cbSyslog";
            this.cbSyslog.UseVisualStyleBackColor = true;
            this.cbSyslog.CheckedChanged += new System.EventHandler(this.cbSyslog_CheckedChanged);

            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ControlBox = false;
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.pTray);
            this.Controls.Add(this.pBottom);
            this.ForeColor = System.Drawing.SystemColors.WindowText;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PcscBridgeOptionsForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PcscBridgeOptionsForm_FormClosing);
            this.Load += new System.EventHandler(this.PcscBridgeOptionsForm_Load);
            this.pBottom.ResumeLayout(false);
            this.pButtons.ResumeLayout(false);
            this.pTray.ResumeLayout(false);
            this.pTray.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.udRotateLogs)).EndInit();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel pBottom;
        private System.Windows.Forms.Panel pTray;
        private System.Windows.Forms.CheckBox cbDisableExitIfNotAdmin;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox cbDisableConfigIfNotAdmin;
        private System.Windows.Forms.CheckBox cbDisableSplashScreen;
        private System.Windows.Forms.CheckBox cbDisableExitConfirm;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.RadioButton rbLogLevelDebug;
        private System.Windows.Forms.RadioButton rbLogLevelTrace;
        private System.Windows.Forms.RadioButton rbLogLevelInfo;
        private System.Windows.Forms.Label lbLogLevel;
        private System.Windows.Forms.Button btnLogBrowse;
        private System.Windows.Forms.TextBox eLogDirectory;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label lbRotateDays;
        private System.Windows.Forms.NumericUpDown udRotateLogs;
        private System.Windows.Forms.CheckBox cbRotateLogs;
        private System.Windows.Forms.CheckBox cbLogByDate;
        private System.Windows.Forms.CheckBox cbLogByProcess;
        private System.Windows.Forms.CheckBox cbLogToFile;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.CheckBox cbDynamicEnabled;
        private System.Windows.Forms.CheckBox cbServiceEnabled;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Panel pButtons;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.FolderBrowserDialog dialogSelectFolder;
        private System.Windows.Forms.CheckBox cbSyslog;
    }
}

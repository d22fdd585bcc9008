namespace PcscBridgeConfig
{
    partial class PcscBridgeConfigForm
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PcscBridgeConfigForm));
            this.lbLicense = new System.Windows.Forms.Label();
            this.lbProvidedBy = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lbProductName = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.miFile = new System.Windows.Forms.ToolStripMenuItem();
            this.miInstallNew = new System.Windows.Forms.ToolStripMenuItem();
            this.miStartAll = new System.Windows.Forms.ToolStripMenuItem();
            this.miStopAll = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.miLicense = new System.Windows.Forms.ToolStripMenuItem();
            this.miOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.miExit = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pStatic = new System.Windows.Forms.Panel();
            this.timerUpdate = new System.Windows.Forms.Timer(this.components);
            this.pServiceState = new System.Windows.Forms.Panel();
            this.lbServiceStatus = new System.Windows.Forms.Label();
            this.btnServiceUninstall = new System.Windows.Forms.Button();
            this.btnServiceInstall = new System.Windows.Forms.Button();
            this.btnServiceStop = new System.Windows.Forms.Button();
            this.btnServiceStart = new System.Windows.Forms.Button();
            this.pMainTitle = new System.Windows.Forms.Panel();
            this.label7 = new System.Windows.Forms.Label();
            this.pBridgeControl = new System.Windows.Forms.Panel();
            this.btnInstallNew = new System.Windows.Forms.Button();
            this.btnStopAll = new System.Windows.Forms.Button();
            this.btnStartAll = new System.Windows.Forms.Button();
            this.lbInstanceCount = new System.Windows.Forms.Label();
            this.pServiceTitle = new System.Windows.Forms.Panel();
            this.pStatus = new System.Windows.Forms.Panel();
            this.lbServiceNotInstalledOff = new System.Windows.Forms.Label();
            this.lbServiceNotStartedOff = new System.Windows.Forms.Label();
            this.lbServiceStartedOff = new System.Windows.Forms.Label();
            this.lbServiceStarted = new System.Windows.Forms.Label();
            this.lbServiceNotInstalled = new System.Windows.Forms.Label();
            this.lbServiceNotStarted = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.menuStrip1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.pServiceState.SuspendLayout();
            this.pMainTitle.SuspendLayout();
            this.pBridgeControl.SuspendLayout();
            this.pServiceTitle.SuspendLayout();
            this.pStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbLicense
            // 
            resources.ApplyResources(this.lbLicense, "lbLicense");
            this.lbLicense.Name = "lbLicense";
            // 
            // lbProvidedBy
            // 
            resources.ApplyResources(this.lbProvidedBy, "lbProvidedBy");
            this.lbProvidedBy.Name = "lbProvidedBy";
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(216)))), ((int)(((byte)(10)))), ((int)(((byte)(29)))));
            this.panel1.Controls.Add(this.lbProductName);
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Name = "panel1";
            // 
            // lbProductName
            // 
            resources.ApplyResources(this.lbProductName, "lbProductName");
            this.lbProductName.ForeColor = System.Drawing.Color.White;
            this.lbProductName.Name = "lbProductName";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // statusStrip1
            // 
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.SizingGrip = false;
            // 
            // menuStrip1
            // 
            resources.ApplyResources(this.menuStrip1, "menuStrip1");
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miFile,
            this.aboutToolStripMenuItem});
            this.menuStrip1.Name = "menuStrip1";
            // 
            // miFile
            // 
            resources.ApplyResources(this.miFile, "miFile");
            this.miFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miInstallNew,
            this.miStartAll,
            this.miStopAll,
            this.toolStripMenuItem2,
            this.miLicense,
            this.miOptions,
            this.toolStripMenuItem1,
            this.miExit});
            this.miFile.Name = "miFile";
            // 
            // miInstallNew
            // 
            resources.ApplyResources(this.miInstallNew, "miInstallNew");
            this.miInstallNew.Name = "miInstallNew";
            this.miInstallNew.Click += new System.EventHandler(this.btnInstallNew_Click);
            // 
            // miStartAll
            // 
            resources.ApplyResources(this.miStartAll, "miStartAll");
            this.miStartAll.Name = "miStartAll";
            this.miStartAll.Click += new System.EventHandler(this.btnStartAll_Click);
            // 
            // miStopAll
            // 
            resources.ApplyResources(this.miStopAll, "miStopAll");
            this.miStopAll.Name = "miStopAll";
            this.miStopAll.Click += new System.EventHandler(this.btnStopAll_Click);
            // 
            // toolStripMenuItem2
            // 
            resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            // 
            // miLicense
            // 
            resources.ApplyResources(this.miLicense, "miLicense");
            this.miLicense.Name = "miLicense";
            this.miLicense.Click += new System.EventHandler(this.miLicense_Click);
            // 
            // miOptions
            // 
            resources.ApplyResources(this.miOptions, "miOptions");
            this.miOptions.Name = "miOptions";
            this.miOptions.Click += new System.EventHandler(this.miOptions_Click);
            // 
            // toolStripMenuItem1
            // 
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            // 
            // miExit
            // 
            resources.ApplyResources(this.miExit, "miExit");
            this.miExit.Name = "miExit";
            this.miExit.Click += new System.EventHandler(this.miExit_Click);
            // 
            // aboutToolStripMenuItem
            // 
            resources.ApplyResources(this.aboutToolStripMenuItem, "aboutToolStripMenuItem");
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // panel2
            // 
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.BackColor = System.Drawing.Color.White;
            this.panel2.Controls.Add(this.lbLicense);
            this.panel2.Controls.Add(this.lbProvidedBy);
            this.panel2.Name = "panel2";
            // 
            // pStatic
            // 
            resources.ApplyResources(this.pStatic, "pStatic");
            this.pStatic.BackColor = System.Drawing.Color.White;
            this.pStatic.ForeColor = System.Drawing.SystemColors.WindowText;
            this.pStatic.Name = "pStatic";
            // 
            // timerUpdate
            // 
            this.timerUpdate.Interval = 1000;
            this.timerUpdate.Tick += new System.EventHandler(this.timerUpdate_Tick);
            // 
            // pServiceState
            // 
            resources.ApplyResources(this.pServiceState, "pServiceState");
            this.pServiceState.BackColor = System.Drawing.Color.WhiteSmoke;
            this.pServiceState.Controls.Add(this.lbServiceStatus);
            this.pServiceState.Controls.Add(this.btnServiceUninstall);
            this.pServiceState.Controls.Add(this.btnServiceInstall);
            this.pServiceState.Controls.Add(this.btnServiceStop);
            this.pServiceState.Controls.Add(this.btnServiceStart);
            this.pServiceState.Name = "pServiceState";
            // 
            // lbServiceStatus
            // 
            resources.ApplyResources(this.lbServiceStatus, "lbServiceStatus");
            this.lbServiceStatus.Name = "lbServiceStatus";
            // 
            // btnServiceUninstall
            // 
            resources.ApplyResources(this.btnServiceUninstall, "btnServiceUninstall");
            this.btnServiceUninstall.Name = "btnServiceUninstall";
            this.btnServiceUninstall.UseVisualStyleBackColor = true;
            this.btnServiceUninstall.Click += new System.EventHandler(this.btnServiceUninstall_Click);
            // 
            // btnServiceInstall
            // 
            resources.ApplyResources(this.btnServiceInstall, "btnServiceInstall");
            this.btnServiceInstall.Name = "btnServiceInstall";
            this.btnServiceInstall.UseVisualStyleBackColor = true;
            this.btnServiceInstall.Click += new System.EventHandler(this.btnServiceInstall_Click);
            // 
            // btnServiceStop
            // 
            resources.ApplyResources(this.btnServiceStop, "btnServiceStop");
            this.btnServiceStop.Name = "btnServiceStop";
            this.btnServiceStop.UseVisualStyleBackColor = true;
            this.btnServiceStop.Click += new System.EventHandler(this.btnServiceStop_Click);
            // 
            // btnServiceStart
            // 
            resources.ApplyResources(this.btnServiceStart, "btnServiceStart");
            this.btnServiceStart.Name = "btnServiceStart";
            this.btnServiceStart.UseVisualStyleBackColor = true;
            this.btnServiceStart.Click += new System.EventHandler(this.btnServiceStart_Click);
            // 
            // pMainTitle
            // 
            resources.ApplyResources(this.pMainTitle, "pMainTitle");
            this.pMainTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(216)))), ((int)(((byte)(10)))), ((int)(((byte)(29)))));
            this.pMainTitle.Controls.Add(this.label7);
            this.pMainTitle.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.pMainTitle.Name = "pMainTitle";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.ForeColor = System.Drawing.Color.White;
            this.label7.Name = "label7";
            // 
            // pBridgeControl
            // 
            resources.ApplyResources(this.pBridgeControl, "pBridgeControl");
            this.pBridgeControl.BackColor = System.Drawing.Color.WhiteSmoke;
            this.pBridgeControl.Controls.Add(this.btnInstallNew);
            this.pBridgeControl.Controls.Add(this.btnStopAll);
            this.pBridgeControl.Controls.Add(this.btnStartAll);
            this.pBridgeControl.Controls.Add(this.lbInstanceCount);
            this.pBridgeControl.Name = "pBridgeControl";
            // 
            // btnInstallNew
            // 
            resources.ApplyResources(this.btnInstallNew, "btnInstallNew");
            this.btnInstallNew.Name = "btnInstallNew";
            this.btnInstallNew.UseVisualStyleBackColor = true;
            this.btnInstallNew.Click += new System.EventHandler(this.btnInstallNew_Click);
            // 
            // btnStopAll
            // 
            resources.ApplyResources(this.btnStopAll, "btnStopAll");
            this.btnStopAll.Name = "btnStopAll";
            this.btnStopAll.UseVisualStyleBackColor = true;
            this.btnStopAll.Click += new System.EventHandler(this.btnStopAll_Click);
            // 
            // btnStartAll
            // 
            resources.ApplyResources(this.btnStartAll, "btnStartAll");
            this.btnStartAll.Name = "btnStartAll";
            this.btnStartAll.UseVisualStyleBackColor = true;
            this.btnStartAll.Click += new System.EventHandler(this.btnStartAll_Click);
            // 
            // lbInstanceCount
            // 
            resources.ApplyResources(this.lbInstanceCount, "lbInstanceCount");
            this.lbInstanceCount.Name = "lbInstanceCount";
            // 
            // pServiceTitle
            // 
            resources.ApplyResources(this.pServiceTitle, "pServiceTitle");
            this.pServiceTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(216)))), ((int)(((byte)(10)))), ((int)(((byte)(29)))));
            this.pServiceTitle.Controls.Add(this.pStatus);
            this.pServiceTitle.Controls.Add(this.label2);
            this.pServiceTitle.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.pServiceTitle.Name = "pServiceTitle";
            // 
            // pStatus
            // 
            resources.ApplyResources(this.pStatus, "pStatus");
            this.pStatus.Controls.Add(this.lbServiceNotInstalledOff);
            this.pStatus.Controls.Add(this.lbServiceNotStartedOff);
            this.pStatus.Controls.Add(this.lbServiceStartedOff);
            this.pStatus.Controls.Add(this.lbServiceStarted);
            this.pStatus.Controls.Add(this.lbServiceNotInstalled);
            this.pStatus.Controls.Add(this.lbServiceNotStarted);
            this.pStatus.Name = "pStatus";
            // 
            // lbServiceNotInstalledOff
            // 
            resources.ApplyResources(this.lbServiceNotInstalledOff, "lbServiceNotInstalledOff");
            this.lbServiceNotInstalledOff.ForeColor = System.Drawing.Color.Gray;
            this.lbServiceNotInstalledOff.Name = "lbServiceNotInstalledOff";
            // 
            // lbServiceNotStartedOff
            // 
            resources.ApplyResources(this.lbServiceNotStartedOff, "lbServiceNotStartedOff");
            this.lbServiceNotStartedOff.ForeColor = System.Drawing.Color.Gray;
            this.lbServiceNotStartedOff.Name = "lbServiceNotStartedOff";
            // 
            // lbServiceStartedOff
            // 
            resources.ApplyResources(this.lbServiceStartedOff, "lbServiceStartedOff");
            this.lbServiceStartedOff.ForeColor = System.Drawing.Color.Gray;
            this.lbServiceStartedOff.Name = "lbServiceStartedOff";
            // 
            // lbServiceStarted
            // 
            resources.ApplyResources(this.lbServiceStarted, "lbServiceStarted");
            this.lbServiceStarted.ForeColor = System.Drawing.Color.Chartreuse;
            this.lbServiceStarted.Name = "lbServiceStarted";
            // 
            // lbServiceNotInstalled
            // 
            resources.ApplyResources(this.lbServiceNotInstalled, "lbServiceNotInstalled");
            this.lbServiceNotInstalled.ForeColor = System.Drawing.Color.Red;
            this.lbServiceNotInstalled.Name = "lbServiceNotInstalled";
            // 
            // lbServiceNotStarted
            // 
            resources.ApplyResources(this.lbServiceNotStarted, "lbServiceNotStarted");
            this.lbServiceNotStarted.ForeColor = System.Drawing.Color.Yellow;
            this.lbServiceNotStarted.Name = "lbServiceNotStarted";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Name = "label2";
            // 
            // PcscBridgeConfigForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.pStatic);
            this.Controls.Add(this.pBridgeControl);
            this.Controls.Add(this.pServiceTitle);
            this.Controls.Add(this.pMainTitle);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.pServiceState);
            this.Controls.Add(this.statusStrip1);
            this.ForeColor = System.Drawing.Color.Black;
            this.Name = "PcscBridgeConfigForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PcscBridgeConfigForm_FormClosing);
            this.Load += new System.EventHandler(this.PcscBridgeConfigForm_Load);
            this.Shown += new System.EventHandler(this.PcscBridgeConfigForm_Shown);
            this.Resize += new System.EventHandler(this.PcscBridgeConfigForm_Resize);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.pServiceState.ResumeLayout(false);
            this.pServiceState.PerformLayout();
            this.pMainTitle.ResumeLayout(false);
            this.pMainTitle.PerformLayout();
            this.pBridgeControl.ResumeLayout(false);
            this.pBridgeControl.PerformLayout();
            this.pServiceTitle.ResumeLayout(false);
            this.pServiceTitle.PerformLayout();
            this.pStatus.ResumeLayout(false);
            this.pStatus.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lbLicense;
        private System.Windows.Forms.Label lbProvidedBy;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label lbProductName;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem miFile;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel pStatic;
        private System.Windows.Forms.Timer timerUpdate;
        private System.Windows.Forms.Panel pServiceState;
        private System.Windows.Forms.Panel pMainTitle;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Panel pBridgeControl;
        private System.Windows.Forms.Button btnInstallNew;
        private System.Windows.Forms.Button btnStopAll;
        private System.Windows.Forms.Button btnStartAll;
        private System.Windows.Forms.Label lbInstanceCount;
        private System.Windows.Forms.Button btnServiceUninstall;
        private System.Windows.Forms.Button btnServiceInstall;
        private System.Windows.Forms.Button btnServiceStop;
        private System.Windows.Forms.Button btnServiceStart;
        private System.Windows.Forms.Label lbServiceStatus;
        private System.Windows.Forms.Panel pServiceTitle;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ToolStripMenuItem miInstallNew;
        private System.Windows.Forms.ToolStripMenuItem miStartAll;
        private System.Windows.Forms.ToolStripMenuItem miStopAll;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem miLicense;
        private System.Windows.Forms.ToolStripMenuItem miOptions;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem miExit;
        private System.Windows.Forms.Panel pStatus;
        private System.Windows.Forms.Label lbServiceNotInstalledOff;
        private System.Windows.Forms.Label lbServiceNotStartedOff;
        private System.Windows.Forms.Label lbServiceStartedOff;
        private System.Windows.Forms.Label lbServiceStarted;
        private System.Windows.Forms.Label lbServiceNotInstalled;
        private System.Windows.Forms.Label lbServiceNotStarted;
    }
}

namespace PcscBridgeTray
{
    partial class PcscBridgeTrayForm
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PcscBridgeTrayForm));
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.miHeader = new System.Windows.Forms.ToolStripMenuItem();
            this.miStatus = new System.Windows.Forms.ToolStripMenuItem();
            this.miConfiguration = new System.Windows.Forms.ToolStripMenuItem();
            this.miLicense = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.miAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.miSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.miClose = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.timerHide = new System.Windows.Forms.Timer(this.components);
            this.lbLibraryVersion = new System.Windows.Forms.Label();
            this.lbLicense = new System.Windows.Forms.Label();
            this.timerLicense = new System.Windows.Forms.Timer(this.components);
            this.lbProvidedBy = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.timerHouseKeeping = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miHeader,
            this.miStatus,
            this.miConfiguration,
            this.miLicense,
            this.toolStripMenuItem1,
            this.miAbout,
            this.miSeparator1,
            this.miClose});
            this.contextMenuStrip.Name = "contextMenuStrip";
            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // miHeader
            // 
            resources.ApplyResources(this.miHeader, "miHeader");
            this.miHeader.Name = "miHeader";
            // 
            // miStatus
            // 
            this.miStatus.Name = "miStatus";
            resources.ApplyResources(this.miStatus, "miStatus");
            this.miStatus.Click += new System.EventHandler(this.miStatus_Click);
            // 
            // miConfiguration
            // 
            this.miConfiguration.Name = "miConfiguration";
            resources.ApplyResources(this.miConfiguration, "miConfiguration");
            this.miConfiguration.Click += new System.EventHandler(this.miConfiguration_Click);
            // 
            // miLicense
            // 
            this.miLicense.Name = "miLicense";
            resources.ApplyResources(this.miLicense, "miLicense");
            this.miLicense.Click += new System.EventHandler(this.miLicense_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            // 
            // miAbout
            // 
            this.miAbout.Name = "miAbout";
            resources.ApplyResources(this.miAbout, "miAbout");
            this.miAbout.Click += new System.EventHandler(this.miAbout_Click);
            // 
            // miSeparator1
            // 
            this.miSeparator1.Name = "miSeparator1";
            resources.ApplyResources(this.miSeparator1, "miSeparator1");
            // 
            // miClose
            // 
            this.miClose.Name = "miClose";
            resources.ApplyResources(this.miClose, "miClose");
            this.miClose.Click += new System.EventHandler(this.miClose_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            resources.ApplyResources(this.notifyIcon, "notifyIcon");
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            // 
            // timerHide
            // 
            this.timerHide.Enabled = true;
            this.timerHide.Interval = 10;
            this.timerHide.Tick += new System.EventHandler(this.timerHide_Tick);
            // 
            // lbLibraryVersion
            // 
            this.lbLibraryVersion.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            resources.ApplyResources(this.lbLibraryVersion, "lbLibraryVersion");
            this.lbLibraryVersion.ForeColor = System.Drawing.Color.Silver;
            this.lbLibraryVersion.Name = "lbLibraryVersion";
            // 
            // lbLicense
            // 
            this.lbLicense.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            resources.ApplyResources(this.lbLicense, "lbLicense");
            this.lbLicense.ForeColor = System.Drawing.Color.Silver;
            this.lbLicense.Name = "lbLicense";
            // 
            // timerLicense
            // 
            this.timerLicense.Tick += new System.EventHandler(this.timerLicense_Tick);
            // 
            // lbProvidedBy
            // 
            this.lbProvidedBy.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            resources.ApplyResources(this.lbProvidedBy, "lbProvidedBy");
            this.lbProvidedBy.ForeColor = System.Drawing.Color.Silver;
            this.lbProvidedBy.Name = "lbProvidedBy";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Image = global::PcscBridgeTray.Properties.Resources.splash;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // timerHouseKeeping
            // 
            this.timerHouseKeeping.Enabled = true;
            this.timerHouseKeeping.Interval = 5000;
            this.timerHouseKeeping.Tick += new System.EventHandler(this.timerHouseKeeping_Tick);
            // 
            // PcscBridgeTrayForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.lbProvidedBy);
            this.Controls.Add(this.lbLicense);
            this.Controls.Add(this.lbLibraryVersion);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PcscBridgeTrayForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PcscBridgeTrayForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PcscBridgeTrayForm_FormClosed);
            this.Load += new System.EventHandler(this.PcscBridgeTrayForm_Load);
            this.Shown += new System.EventHandler(this.PcscBridgeTrayForm_Shown);
            this.contextMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem miAbout;
        private System.Windows.Forms.ToolStripSeparator miSeparator1;
        private System.Windows.Forms.ToolStripMenuItem miClose;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.Timer timerHide;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ToolStripMenuItem miHeader;
        private System.Windows.Forms.ToolStripMenuItem miStatus;
        private System.Windows.Forms.Label lbLibraryVersion;
        private System.Windows.Forms.Label lbLicense;
        private System.Windows.Forms.ToolStripMenuItem miLicense;
        private System.Windows.Forms.Timer timerLicense;
        private System.Windows.Forms.Label lbProvidedBy;
        private System.Windows.Forms.ToolStripMenuItem miConfiguration;
        private System.Windows.Forms.Timer timerHouseKeeping;
    }
}

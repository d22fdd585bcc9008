namespace VeldaNix.PCSC.Bridge.Forms
{
	partial class PcscBridgeInstanceControl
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PcscBridgeInstanceControl));
			this.pDriverInfo = new System.Windows.Forms.Panel();
			this.eDriverInf = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.eDriverName = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.ePcscReaders = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.eConfigurationValue1 = new System.Windows.Forms.TextBox();
			this.lbConfigurationTitle1 = new System.Windows.Forms.Label();
			this.eLinkType = new System.Windows.Forms.TextBox();
			this.lbConfigurationTitle2 = new System.Windows.Forms.Label();
			this.eConfigurationValue2 = new System.Windows.Forms.TextBox();
			this.pBridgeStatus = new System.Windows.Forms.Panel();
			this.lbLinkConnectedSince = new System.Windows.Forms.Label();
			this.eLinkConnectedSince = new System.Windows.Forms.TextBox();
			this.eRunningSince = new System.Windows.Forms.TextBox();
			this.lbRunningSince = new System.Windows.Forms.Label();
			this.eProcessID = new System.Windows.Forms.TextBox();
			this.lbProcessID = new System.Windows.Forms.Label();
			this.eProcessName = new System.Windows.Forms.TextBox();
			this.lbProcessName = new System.Windows.Forms.Label();
			this.eRuntimeMode = new System.Windows.Forms.TextBox();
			this.lbRuntimeMode = new System.Windows.Forms.Label();
			this.eBridgeStatus = new System.Windows.Forms.TextBox();
			this.eLinkDescription = new System.Windows.Forms.TextBox();
			this.lbLinkDescription = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.btnPing = new System.Windows.Forms.Button();
			this.btnRemove = new System.Windows.Forms.Button();
			this.cbExecDebug = new System.Windows.Forms.CheckBox();
			this.btnStop = new System.Windows.Forms.Button();
			this.btnStart = new System.Windows.Forms.Button();
			this.pDriverConfig = new System.Windows.Forms.Panel();
			this.label7 = new System.Windows.Forms.Label();
			this.pBridgeControl = new System.Windows.Forms.Panel();
			this.pDriverInfo.SuspendLayout();
			this.pBridgeStatus.SuspendLayout();
			this.pDriverConfig.SuspendLayout();
			this.pBridgeControl.SuspendLayout();
			this.SuspendLayout();
			// 
			// pDriverInfo
			// 
			resources.ApplyResources(this.pDriverInfo, "pDriverInfo");
			this.pDriverInfo.Controls.Add(this.eDriverInf);
			this.pDriverInfo.Controls.Add(this.label3);
			this.pDriverInfo.Controls.Add(this.eDriverName);
			this.pDriverInfo.Controls.Add(this.label2);
			this.pDriverInfo.Controls.Add(this.ePcscReaders);
			this.pDriverInfo.Controls.Add(this.label1);
			this.pDriverInfo.Name = "pDriverInfo";
			// 
			// eDriverInf
			// 
			resources.ApplyResources(this.eDriverInf, "eDriverInf");
			this.eDriverInf.Name = "eDriverInf";
			this.eDriverInf.ReadOnly = true;
			// 
			// label3
			// 
			resources.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			// 
			// eDriverName
			// 
			resources.ApplyResources(this.eDriverName, "eDriverName");
			this.eDriverName.Name = "eDriverName";
			this.eDriverName.ReadOnly = true;
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// ePcscReaders
			// 
			resources.ApplyResources(this.ePcscReaders, "ePcscReaders");
			this.ePcscReaders.Name = "ePcscReaders";
			this.ePcscReaders.ReadOnly = true;
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// eConfigurationValue1
			// 
			resources.ApplyResources(this.eConfigurationValue1, "eConfigurationValue1");
			this.eConfigurationValue1.Name = "eConfigurationValue1";
			this.eConfigurationValue1.ReadOnly = true;
			// 
			// lbConfigurationTitle1
			// 
			resources.ApplyResources(this.lbConfigurationTitle1, "lbConfigurationTitle1");
			this.lbConfigurationTitle1.Name = "lbConfigurationTitle1";
			// 
			// eLinkType
			// 
			resources.ApplyResources(this.eLinkType, "eLinkType");
			this.eLinkType.Name = "eLinkType";
			this.eLinkType.ReadOnly = true;
			// 
			// lbConfigurationTitle2
			// 
			resources.ApplyResources(this.lbConfigurationTitle2, "lbConfigurationTitle2");
			this.lbConfigurationTitle2.Name = "lbConfigurationTitle2";
			// 
			// eConfigurationValue2
			// 
			resources.ApplyResources(this.eConfigurationValue2, "eConfigurationValue2");
			this.eConfigurationValue2.Name = "eConfigurationValue2";
			this.eConfigurationValue2.ReadOnly = true;
			// 
			// pBridgeStatus
			// 
			resources.ApplyResources(this.pBridgeStatus, "pBridgeStatus");
			this.pBridgeStatus.Controls.Add(this.lbLinkConnectedSince);
			this.pBridgeStatus.Controls.Add(this.eLinkConnectedSince);
			this.pBridgeStatus.Controls.Add(this.eRunningSince);
			this.pBridgeStatus.Controls.Add(this.lbRunningSince);
			this.pBridgeStatus.Controls.Add(this.eProcessID);
			this.pBridgeStatus.Controls.Add(this.lbProcessID);
			this.pBridgeStatus.Controls.Add(this.eProcessName);
			this.pBridgeStatus.Controls.Add(this.lbProcessName);
			this.pBridgeStatus.Controls.Add(this.eRuntimeMode);
			this.pBridgeStatus.Controls.Add(this.lbRuntimeMode);
			this.pBridgeStatus.Controls.Add(this.eBridgeStatus);
			this.pBridgeStatus.Controls.Add(this.eLinkDescription);
			this.pBridgeStatus.Controls.Add(this.lbLinkDescription);
			this.pBridgeStatus.Controls.Add(this.label9);
			this.pBridgeStatus.Name = "pBridgeStatus";
			// 
			// lbLinkConnectedSince
			// 
			resources.ApplyResources(this.lbLinkConnectedSince, "lbLinkConnectedSince");
			this.lbLinkConnectedSince.Name = "lbLinkConnectedSince";
			// 
			// eLinkConnectedSince
			// 
			resources.ApplyResources(this.eLinkConnectedSince, "eLinkConnectedSince");
			this.eLinkConnectedSince.Name = "eLinkConnectedSince";
			this.eLinkConnectedSince.ReadOnly = true;
			// 
			// eRunningSince
			// 
			resources.ApplyResources(this.eRunningSince, "eRunningSince");
			this.eRunningSince.Name = "eRunningSince";
			this.eRunningSince.ReadOnly = true;
			// 
			// lbRunningSince
			// 
			resources.ApplyResources(this.lbRunningSince, "lbRunningSince");
			this.lbRunningSince.Name = "lbRunningSince";
			// 
			// eProcessID
			// 
			resources.ApplyResources(this.eProcessID, "eProcessID");
			this.eProcessID.Name = "eProcessID";
			this.eProcessID.ReadOnly = true;
			// 
			// lbProcessID
			// 
			resources.ApplyResources(this.lbProcessID, "lbProcessID");
			this.lbProcessID.Name = "lbProcessID";
			// 
			// eProcessName
			// 
			resources.ApplyResources(this.eProcessName, "eProcessName");
			this.eProcessName.Name = "eProcessName";
			this.eProcessName.ReadOnly = true;
			// 
			// lbProcessName
			// 
			resources.ApplyResources(this.lbProcessName, "lbProcessName");
			this.lbProcessName.Name = "lbProcessName";
			// 
			// eRuntimeMode
			// 
			resources.ApplyResources(this.eRuntimeMode, "eRuntimeMode");
			this.eRuntimeMode.Name = "eRuntimeMode";
			this.eRuntimeMode.ReadOnly = true;
			// 
			// lbRuntimeMode
			// 
			resources.ApplyResources(this.lbRuntimeMode, "lbRuntimeMode");
			this.lbRuntimeMode.Name = "lbRuntimeMode";
			// 
			// eBridgeStatus
			// 
			resources.ApplyResources(this.eBridgeStatus, "eBridgeStatus");
			this.eBridgeStatus.Name = "eBridgeStatus";
			this.eBridgeStatus.ReadOnly = true;
			// 
			// eLinkDescription
			// 
			resources.ApplyResources(this.eLinkDescription, "eLinkDescription");
			this.eLinkDescription.Name = "eLinkDescription";
			this.eLinkDescription.ReadOnly = true;
			// 
			// lbLinkDescription
			// 
			resources.ApplyResources(this.lbLinkDescription, "lbLinkDescription");
			this.lbLinkDescription.Name = "lbLinkDescription";
			// 
			// label9
			// 
			resources.ApplyResources(this.label9, "label9");
			this.label9.Name = "label9";
			// 
			// btnPing
			// 
			resources.ApplyResources(this.btnPing, "btnPing");
			this.btnPing.Name = "btnPing";
			this.btnPing.UseVisualStyleBackColor = true;
			this.btnPing.Click += new System.EventHandler(this.btnPing_Click);
			// 
			// btnRemove
			// 
			resources.ApplyResources(this.btnRemove, "btnRemove");
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.UseVisualStyleBackColor = true;
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// cbExecDebug
			// 
			resources.ApplyResources(this.cbExecDebug, "cbExecDebug");
			this.cbExecDebug.Name = "cbExecDebug";
			this.cbExecDebug.UseVisualStyleBackColor = true;
			// 
			// btnStop
			// 
			resources.ApplyResources(this.btnStop, "btnStop");
			this.btnStop.Name = "btnStop";
			this.btnStop.UseVisualStyleBackColor = true;
			this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
			// 
			// btnStart
			// 
			resources.ApplyResources(this.btnStart, "btnStart");
			this.btnStart.Name = "btnStart";
			this.btnStart.UseVisualStyleBackColor = true;
			this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
			// 
			// pDriverConfig
			// 
			resources.ApplyResources(this.pDriverConfig, "pDriverConfig");
			this.pDriverConfig.Controls.Add(this.btnPing);
			this.pDriverConfig.Controls.Add(this.label7);
			this.pDriverConfig.Controls.Add(this.lbConfigurationTitle2);
			this.pDriverConfig.Controls.Add(this.eConfigurationValue1);
			this.pDriverConfig.Controls.Add(this.eConfigurationValue2);
			this.pDriverConfig.Controls.Add(this.lbConfigurationTitle1);
			this.pDriverConfig.Controls.Add(this.eLinkType);
			this.pDriverConfig.Name = "pDriverConfig";
			// 
			// label7
			// 
			resources.ApplyResources(this.label7, "label7");
			this.label7.Name = "label7";
			// 
			// pBridgeControl
			// 
			resources.ApplyResources(this.pBridgeControl, "pBridgeControl");
			this.pBridgeControl.Controls.Add(this.btnStart);
			this.pBridgeControl.Controls.Add(this.cbExecDebug);
			this.pBridgeControl.Controls.Add(this.btnRemove);
			this.pBridgeControl.Controls.Add(this.btnStop);
			this.pBridgeControl.Name = "pBridgeControl";
			// 
			// PcscBridgeInstanceControl
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.pBridgeStatus);
			this.Controls.Add(this.pDriverConfig);
			this.Controls.Add(this.pDriverInfo);
			this.Controls.Add(this.pBridgeControl);
			this.ForeColor = System.Drawing.Color.Black;
			this.Name = "PcscBridgeInstanceControl";
			this.pDriverInfo.ResumeLayout(false);
			this.pDriverInfo.PerformLayout();
			this.pBridgeStatus.ResumeLayout(false);
			this.pBridgeStatus.PerformLayout();
			this.pDriverConfig.ResumeLayout(false);
			this.pDriverConfig.PerformLayout();
			this.pBridgeControl.ResumeLayout(false);
			this.pBridgeControl.PerformLayout();
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.Panel pDriverInfo;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox ePcscReaders;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox eDriverInf;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox eDriverName;
		private System.Windows.Forms.TextBox eLinkType;
		private System.Windows.Forms.TextBox eConfigurationValue1;
		private System.Windows.Forms.Label lbConfigurationTitle1;
		private System.Windows.Forms.Label lbConfigurationTitle2;
		private System.Windows.Forms.TextBox eConfigurationValue2;
		private System.Windows.Forms.Panel pBridgeStatus;
		private System.Windows.Forms.TextBox eBridgeStatus;
		private System.Windows.Forms.TextBox eLinkDescription;
		private System.Windows.Forms.Label lbLinkDescription;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.TextBox eRunningSince;
		private System.Windows.Forms.Label lbRunningSince;
		private System.Windows.Forms.TextBox eProcessID;
		private System.Windows.Forms.Label lbProcessID;
		private System.Windows.Forms.TextBox eProcessName;
		private System.Windows.Forms.Label lbProcessName;
		private System.Windows.Forms.TextBox eRuntimeMode;
		private System.Windows.Forms.Label lbRuntimeMode;
		private System.Windows.Forms.Label lbLinkConnectedSince;
		private System.Windows.Forms.TextBox eLinkConnectedSince;
		private System.Windows.Forms.CheckBox cbExecDebug;
		private System.Windows.Forms.Button btnStop;
		private System.Windows.Forms.Button btnStart;
		private System.Windows.Forms.Panel pDriverConfig;
		private System.Windows.Forms.Button btnRemove;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Button btnPing;
		private System.Windows.Forms.Panel pBridgeControl;
	}
}

using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace VeldaNix.PCSC.Bridge.Forms
{
	public partial class PcscBridgeStatusForm
	{
		private IContainer components;

		private Panel pBottom;

		private Panel pButtons;

		private Button btnClose;

		private Panel pLeft;

		private Panel pImage;

		private PictureBox imgWizard;

		private Label lbSubTitle;

		private Label lbTitle;

		private Panel pMain;

		private ListView lvInstances;

		private ColumnHeader columnHeaderInstance;

		private ColumnHeader columnHeaderPcscReaders;

		private ColumnHeader columnHeaderBridgeStatus;

		private System.Windows.Forms.Timer timerRefresh;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(PcscBridgeStatusForm));
			pBottom = new Panel();
			pButtons = new Panel();
			btnClose = new Button();
			pLeft = new Panel();
			pImage = new Panel();
			imgWizard = new PictureBox();
			lbSubTitle = new Label();
			lbTitle = new Label();
			pMain = new Panel();
			lvInstances = new ListView();
			columnHeaderInstance = new ColumnHeader();
			columnHeaderBridgeStatus = new ColumnHeader();
			columnHeaderPcscReaders = new ColumnHeader();
			timerRefresh = new System.Windows.Forms.Timer(components);
			pBottom.SuspendLayout();
			pButtons.SuspendLayout();
			pLeft.SuspendLayout();
			pImage.SuspendLayout();
			((ISupportInitialize)imgWizard).BeginInit();
			pMain.SuspendLayout();
			SuspendLayout();
			componentResourceManager.ApplyResources(pBottom, "pBottom");
			pBottom.Controls.Add(pButtons);
			pBottom.Name = "pBottom";
			componentResourceManager.ApplyResources(pButtons, "pButtons");
			pButtons.Controls.Add(btnClose);
			pButtons.Name = "pButtons";
			componentResourceManager.ApplyResources(btnClose, "btnClose");
			btnClose.DialogResult = DialogResult.Cancel;
			btnClose.Name = "btnClose";
			btnClose.UseVisualStyleBackColor = true;
			btnClose.Click += new EventHandler(btnClose_Click);
			componentResourceManager.ApplyResources(pLeft, "pLeft");
			pLeft.BackColor = SystemColors.Window;
			pLeft.Controls.Add(pImage);
			pLeft.Controls.Add(lbSubTitle);
			pLeft.Controls.Add(lbTitle);
			pLeft.Name = "pLeft";
			componentResourceManager.ApplyResources(pImage, "pImage");
			pImage.Controls.Add(imgWizard);
			pImage.Name = "pImage";
			componentResourceManager.ApplyResources(imgWizard, "imgWizard");
			imgWizard.Name = "imgWizard";
			imgWizard.TabStop = false;
			componentResourceManager.ApplyResources(lbSubTitle, "lbSubTitle");
			lbSubTitle.Name = "lbSubTitle";
			componentResourceManager.ApplyResources(lbTitle, "lbTitle");
			lbTitle.Name = "lbTitle";
			componentResourceManager.ApplyResources(pMain, "pMain");
			pMain.Controls.Add(lvInstances);
			pMain.Name = "pMain";
			componentResourceManager.ApplyResources(lvInstances, "lvInstances");
			lvInstances.Columns.AddRange(new ColumnHeader[]
			{
				columnHeaderInstance,
				columnHeaderBridgeStatus,
				columnHeaderPcscReaders
			});
			lvInstances.FullRowSelect = true;
			lvInstances.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			lvInstances.HideSelection = false;
			lvInstances.MultiSelect = false;
			lvInstances.Name = "lvInstances";
			lvInstances.ShowGroups = false;
			lvInstances.UseCompatibleStateImageBehavior = false;
			lvInstances.View = View.Details;
			componentResourceManager.ApplyResources(columnHeaderInstance, "columnHeaderInstance");
			componentResourceManager.ApplyResources(columnHeaderBridgeStatus, "columnHeaderBridgeStatus");
			componentResourceManager.ApplyResources(columnHeaderPcscReaders, "columnHeaderPcscReaders");
			timerRefresh.Interval = 1000;
			timerRefresh.Tick += new EventHandler(timerRefresh_Tick);
			base.AcceptButton = btnClose;
			componentResourceManager.ApplyResources(this, "$this");
			base.AutoScaleMode = AutoScaleMode.Font;
			base.CancelButton = btnClose;
			base.Controls.Add(pMain);
			base.Controls.Add(pLeft);
			base.Controls.Add(pBottom);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "PcscBridgeStatusForm";
			base.FormClosed += new FormClosedEventHandler(PcscBridgeStatusForm_FormClosed);
			base.Shown += new EventHandler(PcscBridgeStatusForm_Shown);
			pBottom.ResumeLayout(false);
			pButtons.ResumeLayout(false);
			pLeft.ResumeLayout(false);
			pImage.ResumeLayout(false);
			((ISupportInitialize)imgWizard).EndInit();
			pMain.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}

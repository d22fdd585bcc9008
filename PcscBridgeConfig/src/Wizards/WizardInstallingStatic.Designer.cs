namespace PcscBridgeConfig.Wizards
{
    partial class WizardInstallingStatic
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardInstallingStatic));
            this.lbStatusInstall = new System.Windows.Forms.Label();
            this.lbCaptionInstall = new System.Windows.Forms.Label();
            this.lbCaptionDone = new System.Windows.Forms.Label();
            this.lbStatusDone = new System.Windows.Forms.Label();
            this.lbCaptionStart = new System.Windows.Forms.Label();
            this.lbStatusStart = new System.Windows.Forms.Label();
            this.lbCaptionConfig = new System.Windows.Forms.Label();
            this.lbStatusConfig = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbStatusInstall
            // 
            resources.ApplyResources(this.lbStatusInstall, "lbStatusInstall");
            this.lbStatusInstall.Name = "lbStatusInstall";
            // 
            // lbCaptionInstall
            // 
            resources.ApplyResources(this.lbCaptionInstall, "lbCaptionInstall");
            this.lbCaptionInstall.Name = "lbCaptionInstall";
            // 
            // lbCaptionDone
            // 
            resources.ApplyResources(this.lbCaptionDone, "lbCaptionDone");
            this.lbCaptionDone.Name = "lbCaptionDone";
            // 
            // lbStatusDone
            // 
            resources.ApplyResources(this.lbStatusDone, "lbStatusDone");
            this.lbStatusDone.Name = "lbStatusDone";
            // 
            // lbCaptionStart
            // 
            resources.ApplyResources(this.lbCaptionStart, "lbCaptionStart");
            this.lbCaptionStart.Name = "lbCaptionStart";
            // 
            // lbStatusStart
            // 
            resources.ApplyResources(this.lbStatusStart, "lbStatusStart");
            this.lbStatusStart.Name = "lbStatusStart";
            // 
            // lbCaptionConfig
            // 
            resources.ApplyResources(this.lbCaptionConfig, "lbCaptionConfig");
            this.lbCaptionConfig.Name = "lbCaptionConfig";
            // 
            // lbStatusConfig
            // 
            resources.ApplyResources(this.lbStatusConfig, "lbStatusConfig");
            this.lbStatusConfig.Name = "lbStatusConfig";
            // 
            // WizardInstallingStatic
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lbStatusInstall);
            this.Controls.Add(this.lbCaptionInstall);
            this.Controls.Add(this.lbCaptionDone);
            this.Controls.Add(this.lbStatusDone);
            this.Controls.Add(this.lbCaptionStart);
            this.Controls.Add(this.lbStatusStart);
            this.Controls.Add(this.lbCaptionConfig);
            this.Controls.Add(this.lbStatusConfig);
            this.Name = "WizardInstallingStatic";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lbStatusInstall;
        private System.Windows.Forms.Label lbCaptionInstall;
        private System.Windows.Forms.Label lbCaptionDone;
        private System.Windows.Forms.Label lbStatusDone;
        private System.Windows.Forms.Label lbCaptionStart;
        private System.Windows.Forms.Label lbStatusStart;
        private System.Windows.Forms.Label lbCaptionConfig;
        private System.Windows.Forms.Label lbStatusConfig;
    }
}

namespace PcscBridgeConfig.Wizards
{
    partial class WizardAddDevice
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardAddDevice));
            this.pHeader = new System.Windows.Forms.Panel();
            this.imgWizard = new System.Windows.Forms.PictureBox();
            this.lbSubTitle = new System.Windows.Forms.Label();
            this.lbTitle = new System.Windows.Forms.Label();
            this.pContent = new System.Windows.Forms.Panel();
            this.pBottom = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnPrevious = new System.Windows.Forms.Button();
            this.pHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgWizard)).BeginInit();
            this.pBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // pHeader
            // 
            resources.ApplyResources(this.pHeader, "pHeader");
            this.pHeader.BackColor = System.Drawing.SystemColors.Window;
            this.pHeader.Controls.Add(this.imgWizard);
            this.pHeader.Controls.Add(this.lbSubTitle);
            this.pHeader.Controls.Add(this.lbTitle);
            this.pHeader.Name = "pHeader";
            // 
            // imgWizard
            // 
            resources.ApplyResources(this.imgWizard, "imgWizard");
            this.imgWizard.Name = "imgWizard";
            this.imgWizard.TabStop = false;
            // 
            // lbSubTitle
            // 
            resources.ApplyResources(this.lbSubTitle, "lbSubTitle");
            this.lbSubTitle.Name = "lbSubTitle";
            // 
            // lbTitle
            // 
            resources.ApplyResources(this.lbTitle, "lbTitle");
            this.lbTitle.Name = "lbTitle";
            // 
            // pContent
            // 
            resources.ApplyResources(this.pContent, "pContent");
            this.pContent.Name = "pContent";
            // 
            // pBottom
            // 
            resources.ApplyResources(this.pBottom, "pBottom");
            this.pBottom.Controls.Add(this.btnCancel);
            this.pBottom.Controls.Add(this.btnNext);
            this.pBottom.Controls.Add(this.btnPrevious);
            this.pBottom.Name = "pBottom";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnNext
            // 
            resources.ApplyResources(this.btnNext, "btnNext");
            this.btnNext.Name = "btnNext";
            this.btnNext.UseVisualStyleBackColor = true;
            // 
            // btnPrevious
            // 
            resources.ApplyResources(this.btnPrevious, "btnPrevious");
            this.btnPrevious.Name = "btnPrevious";
            this.btnPrevious.UseVisualStyleBackColor = true;
            // 
            // WizardAddDevice
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pContent);
            this.Controls.Add(this.pBottom);
            this.Controls.Add(this.pHeader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WizardAddDevice";
            this.ShowInTaskbar = false;
            this.pHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgWizard)).EndInit();
            this.pBottom.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel pHeader;
        private System.Windows.Forms.PictureBox imgWizard;
        private System.Windows.Forms.Label lbSubTitle;
        private System.Windows.Forms.Label lbTitle;
        private System.Windows.Forms.Panel pContent;
        private System.Windows.Forms.Panel pBottom;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnPrevious;
    }
}

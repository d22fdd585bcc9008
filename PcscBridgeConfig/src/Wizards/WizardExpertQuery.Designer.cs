using System;
namespace PcscBridgeConfig.Wizards
{
    partial class WizardExpertQuery
    {
        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Each label name must be "lbStatus" or "lbCaption" plus a ProbeProgressStep member name.
        /// Each label must also be added directly to this form's Controls, because the code-behind
        /// finds them by Name through this.Controls.
        /// </summary>
        private System.Windows.Forms.Label lbStatusPing;
        private System.Windows.Forms.Label lbCaptionPing;
        private System.Windows.Forms.Label lbCaptionConnect;
        private System.Windows.Forms.Label lbStatusConnect;
        private System.Windows.Forms.Label lbCaptionHandshake;
        private System.Windows.Forms.Label lbStatusHandshake;
        private System.Windows.Forms.Label lbCaptionReadDescriptors;
        private System.Windows.Forms.Label lbStatusReadDescriptors;
        private System.Windows.Forms.Label lbCaptionVerifyDescriptors;
        private System.Windows.Forms.Label lbStatusVerifyDescriptors;
        private System.Windows.Forms.Label lbCaptionReadMetaData;
        private System.Windows.Forms.Label lbStatusReadMetaData;
        private System.Windows.Forms.Label lbCaptionSetConfiguration;
        private System.Windows.Forms.Label lbCaptionSuccess;
        private System.Windows.Forms.Label lbStatusSetConfiguration;
        private System.Windows.Forms.Label lbStatusSuccess;
        private System.Windows.Forms.Label lbCaptionResolve;
        private System.Windows.Forms.Label lbStatusResolve;
        /// <summary>
        /// Hidden by Run while a probe is running; shown again by Failed.
        /// </summary>
        private System.Windows.Forms.Button btnRetry;
        /// <summary>
        /// Made visible by Failed when the ping stage fails.
        /// </summary>
        private System.Windows.Forms.CheckBox cbIgnorePingError;

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Méthode nécessaire à la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardExpertQuery));
            this.lbStatusPing = new System.Windows.Forms.Label();
            this.lbCaptionPing = new System.Windows.Forms.Label();
            this.lbCaptionConnect = new System.Windows.Forms.Label();
            this.lbStatusConnect = new System.Windows.Forms.Label();
            this.lbCaptionHandshake = new System.Windows.Forms.Label();
            this.lbStatusHandshake = new System.Windows.Forms.Label();
            this.lbCaptionReadDescriptors = new System.Windows.Forms.Label();
            this.lbStatusReadDescriptors = new System.Windows.Forms.Label();
            this.lbCaptionVerifyDescriptors = new System.Windows.Forms.Label();
            this.lbStatusVerifyDescriptors = new System.Windows.Forms.Label();
            this.lbCaptionReadMetaData = new System.Windows.Forms.Label();
            this.lbStatusReadMetaData = new System.Windows.Forms.Label();
            this.lbCaptionSetConfiguration = new System.Windows.Forms.Label();
            this.lbCaptionSuccess = new System.Windows.Forms.Label();
            this.lbStatusSetConfiguration = new System.Windows.Forms.Label();
            this.lbStatusSuccess = new System.Windows.Forms.Label();
            this.lbCaptionResolve = new System.Windows.Forms.Label();
            this.lbStatusResolve = new System.Windows.Forms.Label();
            this.btnRetry = new System.Windows.Forms.Button();
            this.cbIgnorePingError = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // lbStatusPing
            // 
            resources.ApplyResources(this.lbStatusPing, "lbStatusPing");
            this.lbStatusPing.Name = "lbStatusPing";
            // 
            // lbCaptionPing
            // 
            resources.ApplyResources(this.lbCaptionPing, "lbCaptionPing");
            this.lbCaptionPing.Name = "lbCaptionPing";
            // 
            // lbCaptionConnect
            // 
            resources.ApplyResources(this.lbCaptionConnect, "lbCaptionConnect");
            this.lbCaptionConnect.Name = "lbCaptionConnect";
            // 
            // lbStatusConnect
            // 
            resources.ApplyResources(this.lbStatusConnect, "lbStatusConnect");
            this.lbStatusConnect.Name = "lbStatusConnect";
            // 
            // lbCaptionHandshake
            // 
            resources.ApplyResources(this.lbCaptionHandshake, "lbCaptionHandshake");
            this.lbCaptionHandshake.Name = "lbCaptionHandshake";
            // 
            // lbStatusHandshake
            // 
            resources.ApplyResources(this.lbStatusHandshake, "lbStatusHandshake");
            this.lbStatusHandshake.Name = "lbStatusHandshake";
            // 
            // lbCaptionReadDescriptors
            // 
            resources.ApplyResources(this.lbCaptionReadDescriptors, "lbCaptionReadDescriptors");
            this.lbCaptionReadDescriptors.Name = "lbCaptionReadDescriptors";
            // 
            // lbStatusReadDescriptors
            // 
            resources.ApplyResources(this.lbStatusReadDescriptors, "lbStatusReadDescriptors");
            this.lbStatusReadDescriptors.Name = "lbStatusReadDescriptors";
            // 
            // lbCaptionVerifyDescriptors
            // 
            resources.ApplyResources(this.lbCaptionVerifyDescriptors, "lbCaptionVerifyDescriptors");
            this.lbCaptionVerifyDescriptors.Name = "lbCaptionVerifyDescriptors";
            // 
            // lbStatusVerifyDescriptors
            // 
            resources.ApplyResources(this.lbStatusVerifyDescriptors, "lbStatusVerifyDescriptors");
            this.lbStatusVerifyDescriptors.Name = "lbStatusVerifyDescriptors";
            // 
            // lbCaptionReadMetaData
            // 
            resources.ApplyResources(this.lbCaptionReadMetaData, "lbCaptionReadMetaData");
            this.lbCaptionReadMetaData.Name = "lbCaptionReadMetaData";
            // 
            // lbStatusReadMetaData
            // 
            resources.ApplyResources(this.lbStatusReadMetaData, "lbStatusReadMetaData");
            this.lbStatusReadMetaData.Name = "lbStatusReadMetaData";
            // 
            // lbCaptionSetConfiguration
            // 
            resources.ApplyResources(this.lbCaptionSetConfiguration, "lbCaptionSetConfiguration");
            this.lbCaptionSetConfiguration.Name = "lbCaptionSetConfiguration";
            // 
            // lbCaptionSuccess
            // 
            resources.ApplyResources(this.lbCaptionSuccess, "lbCaptionSuccess");
            this.lbCaptionSuccess.Name = "lbCaptionSuccess";
            // 
            // lbStatusSetConfiguration
            // 
            resources.ApplyResources(this.lbStatusSetConfiguration, "lbStatusSetConfiguration");
            this.lbStatusSetConfiguration.Name = "lbStatusSetConfiguration";
            // 
            // lbStatusSuccess
            // 
            resources.ApplyResources(this.lbStatusSuccess, "lbStatusSuccess");
            this.lbStatusSuccess.Name = "lbStatusSuccess";
            // 
            // lbCaptionResolve
            // 
            resources.ApplyResources(this.lbCaptionResolve, "lbCaptionResolve");
            this.lbCaptionResolve.Name = "lbCaptionResolve";
            // 
            // lbStatusResolve
            // 
            resources.ApplyResources(this.lbStatusResolve, "lbStatusResolve");
            this.lbStatusResolve.Name = "lbStatusResolve";
            //
            // btnRetry
            //
            resources.ApplyResources(this.btnRetry, "btnRetry");
			this.btnRetry.Name = "btnRetry";
            this.btnRetry.UseVisualStyleBackColor = true;
            this.btnRetry.Click += new System.EventHandler(this.btnRetry_Click);
            //
            // cbIgnorePingError
            //
            resources.ApplyResources(this.cbIgnorePingError, "cbIgnorePingError");
            this.cbIgnorePingError.Name = "cbIgnorePingError";
            this.cbIgnorePingError.UseVisualStyleBackColor = true;
            // 
            // WizardExpertQuery
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cbIgnorePingError);
            this.Controls.Add(this.btnRetry);
            this.Controls.Add(this.lbStatusResolve);
            this.Controls.Add(this.lbCaptionResolve);
            this.Controls.Add(this.lbStatusSuccess);
            this.Controls.Add(this.lbStatusSetConfiguration);
            this.Controls.Add(this.lbCaptionSuccess);
            this.Controls.Add(this.lbCaptionSetConfiguration);
            this.Controls.Add(this.lbCaptionReadMetaData);
            this.Controls.Add(this.lbStatusReadMetaData);
            this.Controls.Add(this.lbCaptionVerifyDescriptors);
            this.Controls.Add(this.lbStatusVerifyDescriptors);
            this.Controls.Add(this.lbCaptionReadDescriptors);
            this.Controls.Add(this.lbStatusReadDescriptors);
            this.Controls.Add(this.lbCaptionHandshake);
            this.Controls.Add(this.lbStatusHandshake);
            this.Controls.Add(this.lbCaptionConnect);
            this.Controls.Add(this.lbStatusConnect);
            this.Controls.Add(this.lbCaptionPing);
            this.Controls.Add(this.lbStatusPing);
            this.Name = "WizardExpertQuery";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}

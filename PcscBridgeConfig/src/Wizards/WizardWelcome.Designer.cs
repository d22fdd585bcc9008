namespace PcscBridgeConfig.Wizards
{
    partial class WizardWelcome
    {
        /// <summary> 
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardWelcome));
            this.rbNetworkAuto = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.rbNetworkGroup = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lbNetworkManual = new System.Windows.Forms.Label();
            this.rbNetworkManual = new System.Windows.Forms.RadioButton();
            this.lbNetworkAuto = new System.Windows.Forms.Label();
            this.rbBLE = new System.Windows.Forms.RadioButton();
            this.lbBLE = new System.Windows.Forms.Label();
            this.rbExpert = new System.Windows.Forms.RadioButton();
            this.lbExpert = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // rbNetworkAuto
            // 
            resources.ApplyResources(this.rbNetworkAuto, "rbNetworkAuto");
            this.rbNetworkAuto.Name = "rbNetworkAuto";
            this.rbNetworkAuto.TabStop = true;
            this.rbNetworkAuto.UseVisualStyleBackColor = true;
            this.rbNetworkAuto.CheckedChanged += new System.EventHandler(this.rbNetwork_CheckedChanged);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // rbNetworkGroup
            // 
            resources.ApplyResources(this.rbNetworkGroup, "rbNetworkGroup");
            this.rbNetworkGroup.Name = "rbNetworkGroup";
            this.rbNetworkGroup.TabStop = true;
            this.rbNetworkGroup.UseVisualStyleBackColor = true;
            this.rbNetworkGroup.CheckedChanged += new System.EventHandler(this.rbGroup_CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.lbNetworkManual);
            this.panel1.Controls.Add(this.rbNetworkManual);
            this.panel1.Controls.Add(this.lbNetworkAuto);
            this.panel1.Controls.Add(this.rbNetworkAuto);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // lbNetworkManual
            // 
            resources.ApplyResources(this.lbNetworkManual, "lbNetworkManual");
            this.lbNetworkManual.Name = "lbNetworkManual";
            // 
            // rbNetworkManual
            // 
            resources.ApplyResources(this.rbNetworkManual, "rbNetworkManual");
            this.rbNetworkManual.Name = "rbNetworkManual";
            this.rbNetworkManual.TabStop = true;
            this.rbNetworkManual.UseVisualStyleBackColor = true;
            this.rbNetworkManual.CheckedChanged += new System.EventHandler(this.rbNetwork_CheckedChanged);
            // 
            // lbNetworkAuto
            // 
            resources.ApplyResources(this.lbNetworkAuto, "lbNetworkAuto");
            this.lbNetworkAuto.Name = "lbNetworkAuto";
            // 
            // rbBLE
            // 
            resources.ApplyResources(this.rbBLE, "rbBLE");
            this.rbBLE.Name = "rbBLE";
            this.rbBLE.TabStop = true;
            this.rbBLE.UseVisualStyleBackColor = true;
            this.rbBLE.CheckedChanged += new System.EventHandler(this.rbGroup_CheckedChanged);
            // 
            // lbBLE
            // 
            resources.ApplyResources(this.lbBLE, "lbBLE");
            this.lbBLE.Name = "lbBLE";
            // 
            // rbExpert
            // 
            resources.ApplyResources(this.rbExpert, "rbExpert");
            this.rbExpert.Name = "rbExpert";
            this.rbExpert.TabStop = true;
            this.rbExpert.UseVisualStyleBackColor = true;
            this.rbExpert.CheckedChanged += new System.EventHandler(this.rbGroup_CheckedChanged);
            // 
            // lbExpert
            // 
            resources.ApplyResources(this.lbExpert, "lbExpert");
            this.lbExpert.Name = "lbExpert";
            // 
            // WizardWelcome
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.rbExpert);
            this.Controls.Add(this.lbExpert);
            this.Controls.Add(this.rbBLE);
            this.Controls.Add(this.lbBLE);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.rbNetworkGroup);
            this.Controls.Add(this.label4);
            this.Name = "WizardWelcome";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.RadioButton rbNetworkAuto;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.RadioButton rbNetworkGroup;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label lbNetworkManual;
        private System.Windows.Forms.RadioButton rbNetworkManual;
        private System.Windows.Forms.Label lbNetworkAuto;
        private System.Windows.Forms.RadioButton rbBLE;
        private System.Windows.Forms.Label lbBLE;
        private System.Windows.Forms.RadioButton rbExpert;
        private System.Windows.Forms.Label lbExpert;
    }
}

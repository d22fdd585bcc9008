namespace PcscBridgeConfig.Wizards
{
    partial class WizardNetworkManual
    {
        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label label1;

        private System.Windows.Forms.TextBox eServer;

        private System.Windows.Forms.Button btnPing;

        private System.Windows.Forms.Label label2;

        private System.Windows.Forms.NumericUpDown udTcpPort;

        private System.Windows.Forms.CheckBox cbTcpPortDefault;

        private System.Windows.Forms.Button btnTest;

        private System.Windows.Forms.Label label4;

        private System.Windows.Forms.TextBox eAddress;

        private System.Windows.Forms.Button btnResolv;
        private System.Windows.Forms.RadioButton rbConfigHost;
        private System.Windows.Forms.RadioButton rbConfigAddr;
        private System.Windows.Forms.Label lbConfigHost;
        private System.Windows.Forms.Label lbConfigAddr;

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
            base.Dispose( disposing );
        }

        #region Code généré par le Concepteur de composants

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardNetworkManual));
            this.label1 = new System.Windows.Forms.Label();
            this.eServer = new System.Windows.Forms.TextBox();
            this.btnPing = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.udTcpPort = new System.Windows.Forms.NumericUpDown();
            this.cbTcpPortDefault = new System.Windows.Forms.CheckBox();
            this.btnTest = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.eAddress = new System.Windows.Forms.TextBox();
            this.btnResolv = new System.Windows.Forms.Button();
            this.rbConfigHost = new System.Windows.Forms.RadioButton();
            this.rbConfigAddr = new System.Windows.Forms.RadioButton();
            this.lbConfigHost = new System.Windows.Forms.Label();
            this.lbConfigAddr = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.udTcpPort)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // eServer
            // 
            resources.ApplyResources(this.eServer, "eServer");
            this.eServer.Name = "eServer";
            this.eServer.TextChanged += new System.EventHandler(this.eServer_TextChanged);
            // 
            // btnPing
            // 
            resources.ApplyResources(this.btnPing, "btnPing");
            this.btnPing.Name = "btnPing";
            this.btnPing.UseVisualStyleBackColor = true;
            this.btnPing.Click += new System.EventHandler(this.btnPing_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // udTcpPort
            // 
            resources.ApplyResources(this.udTcpPort, "udTcpPort");
            this.udTcpPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.udTcpPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.udTcpPort.Name = "udTcpPort";
            this.udTcpPort.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.udTcpPort.ValueChanged += new System.EventHandler(this.udTcpPort_ValueChanged);
            // 
            // cbTcpPortDefault
            // 
            resources.ApplyResources(this.cbTcpPortDefault, "cbTcpPortDefault");
            this.cbTcpPortDefault.Name = "cbTcpPortDefault";
            this.cbTcpPortDefault.UseVisualStyleBackColor = true;
            this.cbTcpPortDefault.CheckedChanged += new System.EventHandler(this.cbTcpPortDefault_CheckedChanged);
            // 
            // btnTest
            // 
            resources.ApplyResources(this.btnTest, "btnTest");
            this.btnTest.Name = "btnTest";
            this.btnTest.UseVisualStyleBackColor = true;
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // eAddress
            // 
            resources.ApplyResources(this.eAddress, "eAddress");
            this.eAddress.Name = "eAddress";
            this.eAddress.ReadOnly = true;
            // 
            // btnResolv
            // 
            resources.ApplyResources(this.btnResolv, "btnResolv");
            this.btnResolv.Name = "btnResolv";
            this.btnResolv.UseVisualStyleBackColor = true;
            this.btnResolv.Click += new System.EventHandler(this.btnResolv_Click);
            // 
            // rbConfigHost
            // 
            resources.ApplyResources(this.rbConfigHost, "rbConfigHost");
            this.rbConfigHost.Name = "rbConfigHost";
            this.rbConfigHost.TabStop = true;
            this.rbConfigHost.UseVisualStyleBackColor = true;
            // 
            // rbConfigAddr
            // 
            resources.ApplyResources(this.rbConfigAddr, "rbConfigAddr");
            this.rbConfigAddr.Name = "rbConfigAddr";
            this.rbConfigAddr.TabStop = true;
            this.rbConfigAddr.UseVisualStyleBackColor = true;
            // 
            // lbConfigHost
            // 
            resources.ApplyResources(this.lbConfigHost, "lbConfigHost");
            this.lbConfigHost.Name = "lbConfigHost";
            // 
            // lbConfigAddr
            // 
            resources.ApplyResources(this.lbConfigAddr, "lbConfigAddr");
            this.lbConfigAddr.Name = "lbConfigAddr";
            // 
            // WizardNetworkManual
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lbConfigAddr);
            this.Controls.Add(this.lbConfigHost);
            this.Controls.Add(this.rbConfigAddr);
            this.Controls.Add(this.rbConfigHost);
            this.Controls.Add(this.btnResolv);
            this.Controls.Add(this.eAddress);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.btnTest);
            this.Controls.Add(this.cbTcpPortDefault);
            this.Controls.Add(this.udTcpPort);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnPing);
            this.Controls.Add(this.eServer);
            this.Controls.Add(this.label1);
            this.Name = "WizardNetworkManual";
            ((System.ComponentModel.ISupportInitialize)(this.udTcpPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}

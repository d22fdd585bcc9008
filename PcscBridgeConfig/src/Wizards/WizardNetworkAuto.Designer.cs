namespace PcscBridgeConfig.Wizards
{
    partial class WizardNetworkAuto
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardNetworkAuto));
            this.timerLookup = new System.Windows.Forms.Timer(this.components);
            this.dataGridDiscovery = new System.Windows.Forms.DataGridView();
            this.columnType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnMAC = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnIP = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnInfo = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridDiscovery)).BeginInit();
            this.SuspendLayout();
            // 
            // timerLookup
            // 
            this.timerLookup.Tick += new System.EventHandler(this.timerLookup_Tick);
            // 
            // dataGridDiscovery
            // 
            resources.ApplyResources(this.dataGridDiscovery, "dataGridDiscovery");
            this.dataGridDiscovery.AllowUserToAddRows = false;
            this.dataGridDiscovery.AllowUserToDeleteRows = false;
            this.dataGridDiscovery.AllowUserToResizeColumns = false;
            this.dataGridDiscovery.AllowUserToResizeRows = false;
            this.dataGridDiscovery.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dataGridDiscovery.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dataGridDiscovery.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.columnType,
            this.columnMAC,
            this.columnIP,
            this.columnInfo,
            this.columnStatus});
            this.dataGridDiscovery.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dataGridDiscovery.MultiSelect = false;
            this.dataGridDiscovery.Name = "dataGridDiscovery";
            this.dataGridDiscovery.ReadOnly = true;
            this.dataGridDiscovery.RowHeadersVisible = false;
            this.dataGridDiscovery.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dataGridDiscovery.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridDiscovery.ShowCellErrors = false;
            this.dataGridDiscovery.ShowCellToolTips = false;
            this.dataGridDiscovery.ShowEditingIcon = false;
            this.dataGridDiscovery.ShowRowErrors = false;
            this.dataGridDiscovery.SelectionChanged += new System.EventHandler(this.dataGridDiscovery_SelectionChanged);
            // 
            // columnType
            // 
            resources.ApplyResources(this.columnType, "columnType");
            this.columnType.Name = "columnType";
            this.columnType.ReadOnly = true;
            this.columnType.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.columnType.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // columnMAC
            // 
            resources.ApplyResources(this.columnMAC, "columnMAC");
            this.columnMAC.Name = "columnMAC";
            this.columnMAC.ReadOnly = true;
            this.columnMAC.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.columnMAC.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // columnIP
            // 
            resources.ApplyResources(this.columnIP, "columnIP");
            this.columnIP.Name = "columnIP";
            this.columnIP.ReadOnly = true;
            this.columnIP.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.columnIP.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // columnInfo
            // 
            this.columnInfo.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.columnInfo, "columnInfo");
            this.columnInfo.Name = "columnInfo";
            this.columnInfo.ReadOnly = true;
            this.columnInfo.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.columnInfo.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // columnStatus
            // 
            resources.ApplyResources(this.columnStatus, "columnStatus");
            this.columnStatus.Name = "columnStatus";
            this.columnStatus.ReadOnly = true;
            this.columnStatus.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.columnStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // WizardNetworkAuto
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridDiscovery);
            this.Name = "WizardNetworkAuto";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WizardNetworkAuto_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridDiscovery)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Timer timerLookup;
        private System.Windows.Forms.DataGridView dataGridDiscovery;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnType;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnMAC;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnIP;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnInfo;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnStatus;
    }
}

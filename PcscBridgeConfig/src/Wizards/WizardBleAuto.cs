/*
 * Lists nearby Bluetooth LE devices in a grid on one wizard page so the user can pick one. Appear
 * starts a BledduManager whose callbacks are re-posted to the UI thread, where DevicePresent adds
 * a row for each device address or refreshes the existing one. A 10-second timer drops rows not
 * refreshed in the last 7 seconds. Next is enabled only while a single qualifying row is selected.
 * Leaving the page by Previous, Cancel or closing stops scanning, and an accepted Next copies the
 * chosen device's name and address into the shared wizard data.
 */
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC.Bridge.Legacy;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace PcscBridgeConfig.Wizards
{
	public class WizardBleAuto : Form, WizardChild
	{
		/// <summary>
		/// Per-row state kept in the grid row's Tag; when is the last time the device reported, and
		/// both flags must be true before Next is enabled.
		/// </summary>
		public class RowData
		{
			public BledduDevice device;
			public DateTime when;
			public bool compliant;
			public bool available;
		}

		/// <summary>
		/// Null while not scanning: StopBleddu stops, closes and clears it, so the next StartBleddu
		/// builds a fresh manager with both callbacks wired.
		/// </summary>
		private BledduManager bledduManager = null;

		private WizardAddDevice.Data Data;

		private WizardParent Wizard;

		private WizardChild Next;

		private IContainer components;

		private Timer timerLookup;

		private DataGridView dataGridDiscovery;

		private DataGridViewTextBoxColumn columnType;

		private DataGridViewTextBoxColumn columnBLE;

		private DataGridViewTextBoxColumn columnUUID;

		private DataGridViewTextBoxColumn columnInfo;

		private DataGridViewTextBoxColumn columnStatus;

		public WizardBleAuto()
		{
			InitializeComponent();
		}

		public void WizardizeChild(WizardParent Wizard)
		{
			this.Wizard = Wizard;
			this.Wizard.WizardizeChildForm(this);
		}

		public void AddNext(WizardChild Next)
		{
			this.Next = Next;
		}

		public WizardChild GetNext()
		{
			return Next;
		}

		public string GetTitle()
		{
			return T._("Looking for BLE devices...");
		}

		public string GetSubtitle()
		{
			return T._("The list below shows all the VeldaNix Bluetooth-compliants that are available. If the device you were expecting does not appear in the list, verify that Bluetooth is enabled.");
		}

		public void Disappear()
		{
			base.Visible = false;
		}

		/// <summary>
		/// Next is disabled before scanning starts, so it only comes on through
		/// dataGridDiscovery_SelectionChanged once a qualifying row is selected.
		/// </summary>
		public void Appear(object data)
		{
			Data = (WizardAddDevice.Data)data;
			base.Visible = true;
			Wizard.EnableCancel(WizardCancelText.Cancel);
			Wizard.EnablePrevious();
			Wizard.DisableNext();
			StartBleddu();
		}

		public void PreviousClicked(ref bool Accept)
		{
			StopBleddu();
			Accept = true;
		}

		/// <summary>
		/// Scanning stops before the selection is read so callbacks cannot change rows meanwhile;
		/// if the selection does not qualify, Accept stays false and scanning restarts so the list
		/// keeps updating.
		/// </summary>
		public void NextClicked(ref bool Accept)
		{
			StopBleddu();
			Accept = false;
			if (dataGridDiscovery.SelectedRows != null && dataGridDiscovery.SelectedRows.Count == 1 && dataGridDiscovery.SelectedRows[0].Tag != null)
			{
				RowData rowData = (RowData)dataGridDiscovery.SelectedRows[0].Tag;
				if (rowData.compliant && rowData.available)
				{
					Accept = true;
				}
				if (Accept)
				{
					// Server receives the device address as text, the same string form shown in
					// the BLE column.
					Data.NdduDeviceType = rowData.device._bt_name;
					Data.Server = "" + rowData.device._bt_address;
				}
			}
			if (!Accept)
			{
				StartBleddu();
			}
		}

		public void CancelClicked(ref WizardCancelAccept Accept)
		{
			StopBleddu();
			Accept = WizardCancelAccept.Accept;
		}

		/// <summary>
		/// Calling it when already stopped only disables the timer again.
		/// </summary>
		private void StopBleddu()
		{
			timerLookup.Enabled = false;
			if (bledduManager != null)
			{
				bledduManager.Stop();
				bledduManager.Close();
				bledduManager = null;
			}
		}

		/// <summary>
		/// An existing manager is reused; the timer is enabled only after Start returns, so if
		/// creating or starting throws, the message is shown and no pruning runs.
		/// </summary>
		private void StartBleddu()
		{
			try
			{
				if (bledduManager == null)
				{
					bledduManager = new BledduManager();
					bledduManager.OnLookup = OnLookup;
					bledduManager.OnDeviceData = OnDeviceData;
				}
				bledduManager.Start();
				timerLookup.Enabled = true;
			}
			catch
			{
				WinUtils.ShowMessage(T._("The wizard has been unable to bind to BLE reader. Please make sure that no other software is using this BLE device before retrying."));
			}
		}

		private void timerLookup_Tick(object sender, EventArgs e)
		{
			timerLookup.Interval = 10000;
			WatchDevices();
		}

		private void WatchDevices()
		{
			// Example: a row refreshed 8 seconds before this tick is older than the threshold and
			// removed; one refreshed 5 seconds before stays.
			DateTime threshold = DateTime.Now.Subtract(new TimeSpan(0, 0, 7));
			for (int i = 0; i < dataGridDiscovery.Rows.Count; i++)
			{
				RowData rowData = (RowData) dataGridDiscovery.Rows[i].Tag;
				if (rowData.when < threshold)
				{
					RemoveDevice("" + rowData.device._bt_address);
					// The next row has moved into slot i.
					i--;
				}
			}
		}

		/// <summary>
		/// Removes every row whose address text matches; RemoveAt(i--) re-examines the row that
		/// shifts into slot i.
		/// </summary>
		private void RemoveDevice(string address)
		{
			Console.WriteLine("Removing: " + address);
			for (int i = 0; i < dataGridDiscovery.Rows.Count; i++)
			{
				if ("" + ((RowData)dataGridDiscovery.Rows[i].Tag).device._bt_address == address)
				{
					dataGridDiscovery.Rows.RemoveAt(i--);
				}
			}
		}

		/// <summary>
		/// Lookup callbacks may arrive off the UI thread; BeginInvoke re-posts the call there
		/// without waiting.
		/// </summary>
		private void OnLookup(string info)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new BledduManager.OnLookupCallback(OnLookup), info);
			}
		}

		/// <summary>
		/// The call is re-posted to the UI thread before the grid is touched; devices with no
		/// address are ignored because rows are matched by address.
		/// </summary>
		private void OnDeviceData(BledduDevice device)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new BledduManager.OnDeviceDataCallback(OnDeviceData), device);
			}
			else
			{
				if (device._bt_address == null)
				{
					return;
				}
				Console.WriteLine("" + device._bt_address + " is present...");
				DevicePresent(device);
			}
		}

		/// <summary>
		/// Upsert: a row with the same address is overwritten with a fresh when, which keeps
		/// WatchDevices from pruning it; otherwise a new row is appended, so each address has at
		/// most one row.
		/// </summary>
		private void DevicePresent(BledduDevice device)
		{
			RowData rowData = new RowData();
			rowData.device = device;
			rowData.compliant = true;
			rowData.available = true;
			rowData.when = DateTime.Now;
			for (int i = 0; i < dataGridDiscovery.Rows.Count; i++)
			{
				if (((RowData)dataGridDiscovery.Rows[i].Tag).device._bt_address == rowData.device._bt_address)
				{
					UpdateDeviceRow(i, rowData);
					return;
				}
			}
			InsertDeviceRow(rowData);
		}

		private void InsertDeviceRow(RowData row_data)
		{
			Console.WriteLine("Insert: " + row_data.device._bt_address);
			// Cell order follows the columns Type, BLE, UUID, Info, Status, so the rssi value
			// lands in the Info column.
			int index = dataGridDiscovery.Rows.Add(row_data.device._bt_name, "" + row_data.device._bt_address, row_data.device._bt_uuid, row_data.device._bt_rssi, row_data.device._bt_status);
			dataGridDiscovery.Rows[index].Tag = row_data;
			// Row contents changed, so Next is re-evaluated against the current selection.
			dataGridDiscovery_SelectionChanged(null, null);
		}

		private void UpdateDeviceRow(int row_index, RowData row_data)
		{
			Console.WriteLine("Update: " + row_data.device._bt_address);
			dataGridDiscovery.Rows[row_index].Cells[0].Value = row_data.device._bt_name;
			dataGridDiscovery.Rows[row_index].Cells[1].Value = "" + row_data.device._bt_address;
			dataGridDiscovery.Rows[row_index].Cells[2].Value = row_data.device._bt_uuid;
			dataGridDiscovery.Rows[row_index].Cells[3].Value = row_data.device._bt_rssi;
			dataGridDiscovery.Rows[row_index].Cells[4].Value = row_data.device._bt_status;
			dataGridDiscovery.Rows[row_index].Tag = row_data;
			dataGridDiscovery_SelectionChanged(null, null);
		}

		/// <summary>
		/// With MultiSelect off and full-row selection, at most one row can be selected; Next needs
		/// that row to carry a RowData tag with both flags true.
		/// </summary>
		private void dataGridDiscovery_SelectionChanged(object sender, EventArgs e)
		{
			bool available = false;
			if (dataGridDiscovery.SelectedRows != null && dataGridDiscovery.SelectedRows.Count == 1 && dataGridDiscovery.SelectedRows[0].Tag != null)
			{
				RowData rowData = (RowData)dataGridDiscovery.SelectedRows[0].Tag;
				if (rowData.compliant && rowData.available)
				{
					available = true;
				}
			}
			if (available)
			{
				Wizard.EnableNext(WizardNextText.Next);
			}
			else
			{
				Wizard.DisableNext();
			}
		}

		/// <summary>
		/// Stops scanning when the form closes, in addition to the Previous, Next and Cancel paths.
		/// </summary>
		private void WizardBleAuto_FormClosing(object sender, FormClosingEventArgs e)
		{
			StopBleddu();
		}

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
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardBleAuto));
			this.timerLookup = new System.Windows.Forms.Timer(components);
			this.dataGridDiscovery = new System.Windows.Forms.DataGridView();
			this.columnType = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.columnBLE = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.columnUUID = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.columnInfo = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.columnStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)(this.dataGridDiscovery)).BeginInit();
			base.SuspendLayout();
			this.timerLookup.Interval = 10000;
			this.timerLookup.Tick += new System.EventHandler(timerLookup_Tick);
			this.dataGridDiscovery.AllowUserToAddRows = false;
			this.dataGridDiscovery.AllowUserToDeleteRows = false;
			this.dataGridDiscovery.AllowUserToResizeColumns = false;
			this.dataGridDiscovery.AllowUserToResizeRows = false;
			this.dataGridDiscovery.BackgroundColor = System.Drawing.SystemColors.Window;
			this.dataGridDiscovery.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			this.dataGridDiscovery.Columns.AddRange(this.columnType, this.columnBLE, this.columnUUID, this.columnInfo, this.columnStatus);
			resources.ApplyResources(this.dataGridDiscovery, "dataGridDiscovery");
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
			this.dataGridDiscovery.SelectionChanged += new System.EventHandler(dataGridDiscovery_SelectionChanged);
			resources.ApplyResources(this.columnType, "columnType");
			this.columnType.Name = "columnType";
			this.columnType.ReadOnly = true;
			this.columnType.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.columnType.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			resources.ApplyResources(this.columnBLE, "columnBLE");
			this.columnBLE.Name = "columnBLE";
			this.columnBLE.ReadOnly = true;
			this.columnBLE.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.columnBLE.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			resources.ApplyResources(this.columnUUID, "columnUUID");
			this.columnUUID.Name = "columnUUID";
			this.columnUUID.ReadOnly = true;
			this.columnUUID.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.columnUUID.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.columnInfo.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			resources.ApplyResources(this.columnInfo, "columnInfo");
			this.columnInfo.Name = "columnInfo";
			this.columnInfo.ReadOnly = true;
			this.columnInfo.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.columnInfo.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			resources.ApplyResources(this.columnStatus, "columnStatus");
			this.columnStatus.Name = "columnStatus";
			this.columnStatus.ReadOnly = true;
			this.columnStatus.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.columnStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			resources.ApplyResources(this, "$this");
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.Controls.Add(this.dataGridDiscovery);
			base.Name = "WizardBleAuto";
			base.FormClosing += new System.Windows.Forms.FormClosingEventHandler(WizardBleAuto_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.dataGridDiscovery)).EndInit();
			base.ResumeLayout(false);
		}
	}
}

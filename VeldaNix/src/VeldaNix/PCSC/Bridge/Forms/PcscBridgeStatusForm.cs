/*
 * Shows one status window at a time, listing each bridge driver instance with its run state and
 * reader, refilled from the driver and config stores when shown and then about every second by the
 * timer. The static field holds the open window; closing clears it so the next DoShowDetached
 * builds a new one instead of bringing a closed one forward.
 */
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using System;
using System.Windows.Forms;

namespace VeldaNix.PCSC.Bridge.Forms
{
	public partial class PcscBridgeStatusForm : Form
	{
		private static PcscBridgeStatusForm instance;

		public static void DoShowDetached()
		{
			if (instance == null)
			{
				instance = new PcscBridgeStatusForm();
				instance.Show();
				return;
			}
			instance.BringToFront();
		}

		public PcscBridgeStatusForm()
		{
			InitializeComponent();
		}

		private void RefreshStatus()
		{
			lvInstances.BeginUpdate();
			lvInstances.Items.Clear();
			// Rebuilt from scratch on each pass, so any row selection is dropped; BeginUpdate
			// keeps the emptied list from being painted in between.
			foreach (DriverAccess.DriverInfo driverInfo in DriverAccess.EnumDrivers(DriverAccess.AccessModeE.All))
			{
				ListViewItem listViewItem = null;
				DriverParameters driverParameters = DriverParameters.Load(driverInfo.InstanceNumber);
				BridgeConfig.InstanceRuntime instanceRuntime = BridgeConfig.InstanceRuntime.Load(driverInfo.InstanceNumber);
				BridgeConfig.StaticInstanceConfig staticInstanceConfig = BridgeConfig.StaticInstanceConfig.Load(driverInfo.InstanceNumber);
				// A row with missing driver parameters has only two columns; otherwise present
				// runtime data means the bridge runs, and its Connected flag picks active or
				// waiting.
				if (driverParameters == null)
				{
					listViewItem = new ListViewItem(string.Format("{0}", driverInfo.InstanceNumber));
					listViewItem.SubItems.Add("(Error, driver parameters not found)");
				}
				else if (staticInstanceConfig != null)
				{
					listViewItem = new ListViewItem(string.Format("{0}", driverInfo.InstanceNumber));
					if (instanceRuntime != null)
					{
						if (instanceRuntime.Connected)
						{
							listViewItem.SubItems.Add("Active");
						}
						else
						{
							listViewItem.SubItems.Add("Waiting for reader");
						}
					}
					else
					{
						listViewItem.SubItems.Add("Not running");
					}
					listViewItem.SubItems.Add(driverParameters.ReaderDescription);
				}
				else
				{
					listViewItem = new ListViewItem(string.Format("{0}", driverInfo.InstanceNumber));
					listViewItem.SubItems.Add("");
					listViewItem.SubItems.Add("(Error, dynamic instances not implemented)");
				}
				if (listViewItem != null)
				{
					lvInstances.Items.Add(listViewItem);
				}
			}
			lvInstances.EndUpdate();
		}

		private void PcscBridgeStatusForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			instance = null;
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void PcscBridgeStatusForm_Shown(object sender, EventArgs e)
		{
			RefreshStatus();
			timerRefresh.Enabled = true;
		}

		private void timerRefresh_Tick(object sender, EventArgs e)
		{
			// Re-enabling restarts the 1000 ms interval, so the next refresh comes a full second
			// after this one ends.
			timerRefresh.Enabled = false;
			RefreshStatus();
			timerRefresh.Enabled = true;
		}
	}
}

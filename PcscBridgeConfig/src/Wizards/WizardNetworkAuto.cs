using System;
using System.ServiceProcess;
using System.Windows.Forms;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Nddu;
using VeldaNix.LibCs.Windows;
using VeldaNix.LibCs.Windows.Forms;

using VeldaNix.PCSC.Bridge.Forms;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Link;

namespace PcscBridgeConfig.Wizards
{
    public partial class WizardNetworkAuto : Form, WizardChild
    {
        #region Data types
        /// <summary>
        /// One per grid row, kept in the row Tag. when is the last time the device answered,
        /// compliant means it accepts PC/SC use, and available means no known instance already uses
        /// its address.
        /// </summary>
        public class RowData
        {
            public NdduDevice device;
            public DateTime when;
            public bool compliant;
            public bool available;
        }
        #endregion

        /// <summary>
        /// Created in StartNddu and discarded in StopNddu. It is null whenever discovery is
        /// stopped.
        /// </summary>
        private NdduManager ndduManager = null;

        private WizardAddDevice.Data Data;
        private WizardParent Wizard;
        private WizardChild Next;

        public WizardNetworkAuto()
        {
            InitializeComponent();
        }

        #region WizardChild members

        /// <summary>
        /// Declaration that this form is a Wizard child (member of a Wizard)
        /// </summary>
        /// <param name="Wizard">Wizard that contains this child</param>
        public void WizardizeChild(WizardParent Wizard)
        {
            this.Wizard = Wizard;
            Wizard.WizardizeChildForm(this);
        }

        /// <summary>
        /// Link to the next Wizard Child
        /// </summary>
        /// <param name="Next">Next child</param>
        public void AddNext(WizardChild Next)
        {
            this.Next = Next;
        }

        /// <summary>
        /// Get the link to the next Wizard Child
        /// </summary>
        public WizardChild GetNext()
        {
            return Next;
        }

        /// <summary>
        /// Get the title of this wizard page
        /// </summary>
        public string GetTitle()
        {
            return T._("Looking for NDDU devices...");
        }

        /// <summary>
        /// Get the subtitle, that explain what is wanted in this wizard page
        /// </summary>
        public string GetSubtitle()
        {
            return T._("The list below shows all the VeldaNix NDDU-compliants that are available on the LAN. " +
                "If the device you were expecting does not appear in the list, verify that NDDU-server is enabled in its configuration. " +
                "If the device is not on the same IPv4 subnet, please use a manual installation instead.");
        }

        private void StopNddu()
        {
            // The timer stops first, so no tick calls Lookup on a manager being closed. When
            // already stopped, only this line has an effect.
            timerLookup.Enabled = false;

            if (ndduManager != null)
            {
                ndduManager.Stop();
                ndduManager.Close();
                ndduManager = null;
            }
        }

        private void StartNddu()
        {
            try
            {
                if (ndduManager == null)
                {
                    ndduManager = new NdduManager();
                    ndduManager.OnLookup = OnLookup;
                    ndduManager.OnDeviceData = OnDeviceData;
                }
                // If Start throws, the timer stays disabled. The list then never fills and Next
                // stays disabled.
                ndduManager.Start();
                timerLookup.Enabled = true;
            }
            catch
            {
                WinUtils.ShowMessage(T._("The wizard has been unable to bind to UDP port {0}. Please make sure that no other software is using this port before retrying.", NdduManager.Port));
            }
        }

        /// <summary>
        /// Leave this wizard child page
        /// </summary>
        public void Disappear()
        {
            Visible = false;
        }

        /// <summary>
        /// Enter this wizard child page
        /// </summary>
        public void Appear(object data)
        {
            Data = (WizardAddDevice.Data)data;
            Visible = true;
            Wizard.EnableCancel(WizardCancelText.Cancel);
            Wizard.EnablePrevious();
            // Next starts disabled. Only dataGridDiscovery_SelectionChanged enables it, once a
            // compliant, available row is selected.
            Wizard.DisableNext();
            StartNddu();
        }

        /// <summary>
        /// The previous button has been clicked
        /// </summary>
        public void PreviousClicked(ref bool Accept)
        {
            StopNddu();
            Accept = true;
        }

        /// <summary>
        /// Try to go to the next step
        /// </summary>
        /// <param name="Accept">Change to false to keep in the current step of the wizard</param>
        public void NextClicked(ref bool Accept)
        {
            // Discovery pauses so the grid does not change under the selection or the dialog. It
            // restarts below if the page stays.
            StopNddu();
            Accept = false;

            // Check that one device is selected
            if (dataGridDiscovery.SelectedRows != null && dataGridDiscovery.SelectedRows.Count == 1 && dataGridDiscovery.SelectedRows[0].Tag != null)
            {
                RowData row_data = (RowData)dataGridDiscovery.SelectedRows[0].Tag;
                if (row_data.compliant && row_data.available)
                {
                    Accept = true;
                }

                // The warning is shown only for a row that already qualifies. The default button
                // is No, and any answer but Yes keeps the page.
                if (Accept && row_data.device.DhcpEnable && MessageBox.Show(this, T._("Using PC/SC Bridge with a DHCP-enabled reader is NOT RECOMMENDED, because the reader is likely to get a new IP address in the future.") + "\n\n" +
                    T._("Please assign a static IP-address to the reader before installing it.") + "\n\n" +
                    T._("If you are REALLY SURE that you want to install this reader with its current DHCP address, you may proceed anyway.") + "\n\n" +
                    T._("Install this reader anyway?"),
                    T._("This device has a DHCP address"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    Accept = false;
                }

                if (Accept)
                {
                    Data.NdduDeviceType = row_data.device.Type;
                    Data.Server = row_data.device.Ipv4Address;
                    // The device's own port; 0 (none or unparsable) is the 3999 default.
                    int.TryParse(row_data.device.Port, out Data.TcpPort);
                }
            }

            // If the page is kept, discovery restarts and the existing rows stay listed.
            if (!Accept)
            {
                StartNddu();
            }
        }

        /// <summary>
        /// The cancel button has been clicked
        /// </summary>
        /// <param name="Accept">Tells whether the Wizard can be cancelled now</param>
        public void CancelClicked(ref WizardCancelAccept Accept)
        {
            StopNddu();
            Accept = WizardCancelAccept.Accept;
        }

        #endregion

        #region NDDU

        private void timerLookup_Tick(object sender, EventArgs e)
        {
            // The first tick uses the designer interval, the Windows Forms default of 100 ms.
            // Every later tick comes one second apart.
            timerLookup.Interval = 1000;
            WatchDevices();
            if (ndduManager != null)
            {
                ndduManager.Lookup();
            }
        }

        /// <summary>
        /// Browse all devices in the list, and remove the ones that have not been seen recently
        /// </summary>
        private void WatchDevices()
        {
            // A row not refreshed for 7 seconds is dropped. With a lookup each second, that is
            // about seven unanswered lookups.
            DateTime threshold = DateTime.Now.Subtract(new TimeSpan(0, 0, 7));

            // When a row is removed, the next row shifts into index i, so i is stepped back to
            // check it too.
            for (int i = 0; i < dataGridDiscovery.Rows.Count; i++)
            {
                RowData row_data = (RowData)dataGridDiscovery.Rows[i].Tag;
                if (row_data.when < threshold)
                {
                    RemoveDevice(row_data.device.MacAddress);
                    i--;
                }
            }
        }

        /// <summary>
        /// Remove a device from the list
        /// </summary>
        private void RemoveDevice(string mac)
        {
            Console.WriteLine("Removing: " + mac);
            for (int i = 0; i < dataGridDiscovery.Rows.Count; i++)
            {
                if (((RowData)dataGridDiscovery.Rows[i].Tag).device.MacAddress == mac)
                {
                    // Stepping i back makes the row that moved into slot i get compared too, so
                    // every row with this MAC is removed.
                    dataGridDiscovery.Rows.RemoveAt(i--);
                    continue;
                }
            }
        }

        private void WizardNetworkAuto_FormClosing(object sender, FormClosingEventArgs e)
        {
            StopNddu();
        }

        /// <summary>
        /// Called by NDDU, when a "lookup status" message is received
        /// </summary>
        private void OnLookup(string info)
        {
            if (InvokeRequired)
            {
                // BeginInvoke posts without waiting, so the calling thread is not held up by the
                // UI.
                BeginInvoke(new NdduManager.OnLookupCallback(OnLookup), new object[] { info });
                return;
            }

            // nothing
        }

        /// <summary>
        /// Called by NDDU, when a "device data" message is received
        /// </summary>
        private void OnDeviceData(NdduDevice device)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new NdduManager.OnDeviceDataCallback(OnDeviceData), new object[] { device });
                return;
            }

            // The MAC is the row key, so devices without one are ignored.
            if (device.MacAddress != null)
            {
                Console.WriteLine(device.MacAddress + " is present...");
                DevicePresent(device);
            }
        }

        /// <summary>
        /// Called when a device appears
        /// </summary>
        private void DevicePresent(NdduDevice device)
        {
            // Representation of the device for our gridview

            RowData row_data = new RowData();
            row_data.device = device;
            row_data.compliant = false;

            // Filter the device being an VeldaNix reader, ans supporting PC/SC

            if (!String.IsNullOrEmpty(device.Mode))
            {
                VeldaNix.LibCs.Logger.Debug("Device mode set: {0}", device.Mode);
                string s = device.Mode.ToUpper();
                if ((s == "CCID") || (s == "PC/SC"))
                {
                    row_data.compliant = true;
                }
            }
            else
            {
                VeldaNix.LibCs.Logger.Debug("Device mode not set, analysing type: {0}", device.Type);
                string s = device.Type.ToUpper();
                if (!s.Contains("/RDR"))
                {
                    if (s.Contains("CCID") || s.Contains("PCSC") || s.Contains("PC/SC"))
                    {
                        row_data.compliant = true;
                    }
                    else if (device.Type == "VeldaNix E663")
                    {
                        row_data.compliant = true;
                    }
                }
            }

            int port;
            // A missing, unparsable or zero port becomes 3999. For example, "" gives 3999 and
            // "4000" gives 4000.
            if (!int.TryParse(row_data.device.Port, out port))
            {
                port = 0;
            }
            if (port == 0)
            {
                port = BridgeLink.DefaultTcpPort;
            }

            // Availability depends on the wizard's current link type as well as the address.
            row_data.available = IsAvailable(row_data.device.Ipv4Address, port);

            row_data.when = DateTime.Now;

            // Search for the device in the grid view

            for (int i = 0; i < dataGridDiscovery.Rows.Count; i++)
            {
                if (((RowData)dataGridDiscovery.Rows[i].Tag).device.MacAddress == row_data.device.MacAddress)
                {
                    UpdateDeviceRow(i, row_data);
                    return;
                }
            }

            InsertDeviceRow(row_data);
        }

        private void InsertDeviceRow(RowData row_data)
        {
            Console.WriteLine("Insert: " + row_data.device.MacAddress);

            // Cell order must match the designer columns: Type, MAC, IP, Info, Status.
            string[] new_row = new string[dataGridDiscovery.Columns.Count];
            new_row[0] = row_data.device.Type;
            new_row[1] = row_data.device.MacAddress;
            new_row[2] = row_data.device.Ipv4Address;
            if (row_data.device.SupportsDhcp && row_data.device.DhcpEnable)
            {
                new_row[2] += String.Format(" ({0})", T._("DHCP"));
            }
            else
            {
                new_row[2] += String.Format(" ({0})", T._("static"));
            }
            new_row[3] = row_data.device.Info;
            new_row[4] = DeviceStatus(row_data);

            int n = dataGridDiscovery.Rows.Add(new_row);
            dataGridDiscovery.Rows[n].Tag = row_data;

            // The new or changed row may affect whether Next is allowed. The handler ignores its
            // arguments, so nulls are passed.
            dataGridDiscovery_SelectionChanged(null, null);
        }

        private void UpdateDeviceRow(int row_index, RowData row_data)
        {
            Console.WriteLine("Update: " + row_data.device.MacAddress);

            dataGridDiscovery.Rows[row_index].Cells[0].Value = row_data.device.Type;
            dataGridDiscovery.Rows[row_index].Cells[1].Value = row_data.device.MacAddress;
            string ip = row_data.device.Ipv4Address;
            if (row_data.device.SupportsDhcp && row_data.device.DhcpEnable)
            {
                ip += String.Format(" ({0})", T._("DHCP"));
            }
            else
            {
                ip += String.Format(" ({0})", T._("static"));
            }
            dataGridDiscovery.Rows[row_index].Cells[2].Value = ip;
            dataGridDiscovery.Rows[row_index].Cells[3].Value = row_data.device.Info;
            dataGridDiscovery.Rows[row_index].Cells[4].Value = DeviceStatus(row_data);
            // The new Tag carries the fresh timestamp that WatchDevices compares.
            dataGridDiscovery.Rows[row_index].Tag = row_data;

            dataGridDiscovery_SelectionChanged(null, null);
        }

        /// <summary>
        /// Returns false when a known id starts with "&lt;LinkType&gt;:&lt;ip&gt;:". The prefix test
        /// covers the exact match with the port, so any port on that address counts as installed.
        /// </summary>
        private bool IsAvailable(string IpAddress, int TcpPort)
        {
            string instance = Data.LinkType + ":" + IpAddress;
            string instance_port = instance + ":" + TcpPort.ToString();
            foreach (string knownInstId in Data.KnownInstanceIds)
            {
                if (knownInstId.Equals(instance_port))
                {
                    return false;
                }
                if (knownInstId.StartsWith(instance + ":"))
                {
                    return false;
                }
            }

            return true;
        }

        private string DeviceStatus(RowData row_data)
        {
            // "Not supported" takes precedence over "Already installed".
            if (!row_data.compliant)
            {
                return T._("Not supported");
            }
            if (!row_data.available)
            {
                return T._("Already installed");
            }
            return T._("Available");
        }

        /// <summary>
        /// The grid allows single selection only, so Next needs exactly one tagged row that is both
        /// compliant and available.
        /// </summary>
        private void dataGridDiscovery_SelectionChanged(object sender, EventArgs e)
        {
            bool available = false;

            // Check that one device is selected
            if (dataGridDiscovery.SelectedRows != null && dataGridDiscovery.SelectedRows.Count == 1 && dataGridDiscovery.SelectedRows[0].Tag != null)
            {
                RowData row_data = (RowData)dataGridDiscovery.SelectedRows[0].Tag;
                if (row_data.compliant && row_data.available)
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
        #endregion
    }
}

/*
 * Wizard page that collects a target device's host name or IP address and TCP port, and allows
 * Next only after three checks have passed in order: resolve, ping, then TCP connect. Each button
 * handler sets its own flag and calls UpdateState, which enables only the next check and enables
 * Next only when all three flags are true. Editing the server text clears all three flags, and
 * changing the port clears only the connect flag. Appear loads the port from the shared Data
 * object, and NextClicked writes the chosen server and port back after checking them against the
 * already known instance ids.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;

using VeldaNix.PCSC.Bridge.Forms;
using VeldaNix.PCSC.Bridge.Link;

namespace PcscBridgeConfig.Wizards
{
    public partial class WizardNetworkManual : Form, WizardChild
    {
        /// <summary>
        /// Shared wizard state received in Appear; the cast there throws if any other type is
        /// passed.
        /// </summary>
        private WizardAddDevice.Data Data;
        private WizardParent Wizard;
        private WizardChild Next;
        /// <summary>
        /// Step flags. resolved is set only by btnResolv_Click, pinged only by btnPing_Click and
        /// connected only by btnTest_Click, and UpdateState reads them to unlock each step in turn.
        /// </summary>
        private bool resolved, pinged, connected;
        /// <summary>
        /// True when the typed text parsed as a literal IP address; UpdateState then forces the
        /// address option.
        /// </summary>
        private bool is_address;

        public WizardNetworkManual()
        {
            InitializeComponent();
        }

        public void WizardizeChild(WizardParent Wizard)
        {
            // Appear and UpdateState call into this.Wizard, so this method must run before the
            // page is first shown.
            this.Wizard = Wizard;
            this.Wizard.WizardizeChildForm(this);
        }

        public void AddNext(WizardChild Next)
        {
            this.Next = Next;
        }

        public WizardChild GetNext()
        {
            return this.Next;
        }

        public string GetTitle()
        {
            return T._("Please identify the target device.");
        }

        public string GetSubtitle()
        {
            return T._("Enter the IP address or the host name of the target device, then verify that the network communication is OK before proceeding with installation.");
        }

        public void Disappear()
        {
            this.Visible = false;
        }

        public void Appear(object data)
        {
            this.Data = ((WizardAddDevice.Data)data);

            // A stored port of 0 means the default port, shown as BridgeLink.DefaultTcpPort in a
            // disabled box. Any other stored value must lie in the box's 1 to 65535 range, or the
            // NumericUpDown Value setter throws.
            if (this.Data.TcpPort == 0)
            {
                this.cbTcpPortDefault.Checked = true;
                this.udTcpPort.Enabled = false;
                this.udTcpPort.Value = BridgeLink.DefaultTcpPort;
            }
            else
            {
                this.cbTcpPortDefault.Checked = false;
                this.udTcpPort.Enabled = true;
                this.udTcpPort.Value = this.Data.TcpPort;
            }

            this.Visible = true;
            this.Wizard.EnableCancel(WizardCancelText.Cancel);
            this.Wizard.EnablePrevious();
            this.UpdateState();
        }

        public void PreviousClicked(ref bool Accept)
        {
            Accept = true;
        }

        public void NextClicked(ref bool Accept)
        {
            // Repeats the UpdateState gate, so Next is refused even if it was somehow clicked with
            // a check still pending.
            if (!this.resolved || !this.pinged || !this.connected)
            {
                Accept = false;
                return;
            }

            // The address option stores the resolved numeric address and the host option stores
            // the typed name; if neither is checked, the page is refused.
            if (this.rbConfigAddr.Checked)
                this.Data.Server = this.eAddress.Text;
            else if (this.rbConfigHost.Checked)
                this.Data.Server = this.eServer.Text;
            else
            {
                Accept = false;
                return;
            }

            string TestInstanceId = this.Data.LinkType + ":" + this.eAddress.Text;
            string InstanceIdToAppend = TestInstanceId;

            // The default port is saved as 0, but the id uses the real default number, so choosing
            // the default and typing that same number yield the same id.
            if (this.cbTcpPortDefault.Checked)
            {
                // default port
                this.Data.TcpPort = 0;
                InstanceIdToAppend = InstanceIdToAppend + ":" + BridgeLink.DefaultTcpPort.ToString();
            }
            else
            {
                this.Data.TcpPort = (int)this.udTcpPort.Value;
                InstanceIdToAppend = InstanceIdToAppend + ":" + this.Data.TcpPort.ToString();
            }

            // An exact match always blocks. A match on link type and address alone, which means a
            // different port, only asks the user, with No as the default button.
            foreach (string InstanceId in this.Data.KnownInstanceIds)
            {
                if (InstanceId.Equals(InstanceIdToAppend))
                {
                    MessageBox.Show(this,
                        T._("Host {0} is already associated to an existing PC/SC Bridge, with the very same connection parameters.", this.eServer.Text) + "\n\n" +
                        T._("You can't install the same devices twice."),
                        T._("Device is already installed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Accept = false;
                    return;
                }

                // This is reached only after the exact test has failed, so it never fires for the
                // identical id.
                if (InstanceId.StartsWith(TestInstanceId + ":"))
                {
                    DialogResult Result = MessageBox.Show(this,
                        T._("Host {0} is already associated to an existing PC/SC Bridge (connection parameters: {1}).", eServer.Text, InstanceId) + "\n\n" +
                        T._("You shouln't installed the same devices twice, unless you know exactly what you are doing.") + "\n" +
                        T._("Ignore this error and proceed anyway?"),
                        T._("Device is already installed"), MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2);

                    if (Result != DialogResult.Yes)
                    {
                        Accept = false;
                        return;
                    }
                }
            }

            Accept = true;
        }

        public void CancelClicked(ref WizardCancelAccept Accept)
        {
            Accept = WizardCancelAccept.Accept;
        }

        private void UpdateState()
        {
            // The address box is emptied whenever resolution is not valid, so ping and test never
            // run against a stale address.
            this.btnResolv.Enabled = !this.resolved;
            if (!this.resolved)
                this.eAddress.Text = "";

            // Each check unlocks the next one: ping needs a resolved address, and test needs both
            // resolve and ping.
            this.btnPing.Enabled = this.resolved && !this.pinged;

            this.btnTest.Enabled = this.resolved
                && this.pinged &&
                !this.connected;

            if (this.resolved)
            {
                // For a literal address, a host name option has no meaning, so the address option
                // is forced and both options are locked.
                if (this.is_address)
                {
                    this.rbConfigAddr.Enabled = false;
                    this.rbConfigAddr.Checked = true;
                    this.lbConfigAddr.Enabled = false;

                    this.rbConfigHost.Enabled = false;
                    this.rbConfigHost.Checked = false;
                    this.lbConfigHost.Enabled = false;
                }
                else
                {
                    this.rbConfigAddr.Enabled = true;
                    this.lbConfigAddr.Enabled = true;
                    this.rbConfigHost.Enabled = true;
                    this.lbConfigHost.Enabled = true;
                    // For a host name, both options are offered, and host is the default unless
                    // the user already picked address.
                    if (!this.rbConfigAddr.Checked)
                        this.rbConfigHost.Checked = true;
                }
            }
            else
            {
                this.rbConfigAddr.Enabled = false;
                this.rbConfigAddr.Checked = false;
                this.lbConfigAddr.Enabled = false;

                this.rbConfigHost.Enabled = false;
                this.rbConfigHost.Checked = false;
                this.lbConfigHost.Enabled = false;
            }

            // Next is enabled only when all three checks have passed.
            if (this.resolved && this.pinged && this.connected)
                this.Wizard.EnableNext(WizardNextText.Next);
            else
                this.Wizard.DisableNext();
        }

        private void eServer_TextChanged(object sender, EventArgs e)
        {
            // Any edit invalidates every earlier check, which also clears the address box through
            // UpdateState.
            this.resolved = false;
            this.pinged = false;
            this.connected = false;
            this.UpdateState();
        }

        private void btnResolv_Click(object sender, EventArgs e)
        {
            this.resolved = false;
            this.is_address = false;

            IPAddress Address;

            // A literal is accepted as typed, whatever its address family; only the DNS branch
            // below keeps IPv4 addresses alone.
            if (IPAddress.TryParse(this.eServer.Text, out Address))
            {
                this.eAddress.Text = Address.ToString();
                this.is_address = true;
                this.resolved = true;
            }
            else
            {
                Address = null;

                try
                {
                    Logger.Debug("Resolving address {0}", this.eServer.Text);
                    // An empty name is refused here: DNS would resolve it to this computer.
                    IPHostEntry HostInfo = String.IsNullOrWhiteSpace(this.eServer.Text) ? null : Dns.GetHostEntry(this.eServer.Text);

                    // An empty or blank name gives a null HostInfo here and is reported as a host
                    // that does not exist.
                    if (HostInfo == null || HostInfo.AddressList == null || HostInfo.AddressList.Length == 0)
                    {
                        MessageBox.Show(this,
                            T._("Host {0} does not exist.", this.eServer.Text) + "\n\n" +
                            T._("Please verify that the information you've entered are correct, and try again."),
                            T._("DNS resolution failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        foreach (IPAddress Entry in HostInfo.AddressList)
                        {
                            Logger.Debug("\t- {0}", Entry);
                            if (Entry.AddressFamily == AddressFamily.InterNetwork && Address == null)
                            {
                                Address = Entry;
                            }
                        }

                        if (Address != null)
                        {
                            this.eAddress.Text = Address.ToString();
                            this.resolved = true;
                        }
                        else
                        {
                            MessageBox.Show(this,
                                T._("Host {0} does not have any IPv4 address.", this.eServer.Text) + "\n\n" +
                                T._("Please verify that the information you've entered are correct, and try again."),
                                T._("DNS resolution failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Resolution errors thrown by Dns.GetHostEntry end up here; resolved stays
                    // false, so later steps stay locked.
                    MessageBox.Show(this,
                        T._("Failed to resolve host name {0} with error {1}.", this.eServer.Text, ex.Message) + "\n\n" +
                        T._("Please verify that the information you've entered are correct, and try again."),
                        T._("DNS resolution failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // Runs on every outcome, so a failed resolution empties the address box and disables
            // ping and test.
            this.UpdateState();
        }

        private void btnPing_Click(object sender, EventArgs e)
        {
            this.pinged = false;
            // Pings the resolved address shown in eAddress, not the typed text.
            if (!Network.Ping(this.eAddress.Text))
            {
                MessageBox.Show(this,
                    T._("Please verify that the address you've entered is correct, coherent with your network mask and routing tables, and that the device is up and running."),
                    T._("Ping failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                this.pinged = true;
            }

            this.UpdateState();
        }

        private void cbTcpPortDefault_CheckedChanged(object sender, EventArgs e)
        {
            // Switching between default and manual port invalidates a passed connection test.
            this.connected = false;

            if (this.cbTcpPortDefault.Checked)
            {
                // default port
                this.udTcpPort.Enabled = false;
                // Setting Value raises udTcpPort_ValueChanged, which ignores it because the box is
                // already checked.
                this.udTcpPort.Value = BridgeLink.DefaultTcpPort;
            }
            else
            {
                this.udTcpPort.Enabled = true;
            }

            this.UpdateState();
        }

        private void btnTest_Click(object sender, EventArgs e)
        {
            this.connected = false;

            // Connects to the resolved address using the box's current value, which holds the
            // default port while the checkbox is checked.
            BridgeLink.TcpClient Client = new BridgeLink.TcpClient(this.eAddress.Text, (int)this.udTcpPort.Value, null);

            // Disconnect is called on both outcomes, and on failure it runs before the error
            // dialog is shown.
            if (!Client.Connect(1000))
            {
                Client.Disconnect();

                MessageBox.Show(this,
                    T._("Please verify that the port you've entered is correct, and that the device is configured accordingly."),
                    T._("Connection failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                Client.Disconnect();

                this.connected = true;
            }

            this.UpdateState();
        }

        private void udTcpPort_ValueChanged(object sender, EventArgs e)
        {
            // While the default box is checked, value changes come only from code that sets the
            // default, so only manual-mode edits reset the connection test.
            if (!this.cbTcpPortDefault.Checked)
            {
                this.connected = false;
                this.UpdateState();
            }
        }
    }
}

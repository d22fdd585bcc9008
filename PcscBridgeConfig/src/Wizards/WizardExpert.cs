/*
 * Wizard page where the user picks how a device and the PC/SC Bridge connect (TCP with the device
 * as server or client, or a named pipe in either role) and proves the choice works before
 * finishing. The parent wizard calls WizardizeChild, then Appear with a WizardAddDevice.Data
 * object that this page fills in. UpdateState copies the mode and port into Data, enables only the
 * controls of the chosen mode, and allows Done only when resolved, pinged and connected are all
 * true. Every GUI handler first sets or clears some of those three flags and then calls
 * UpdateState, so the Next button always follows the latest check. NextClicked writes the host or
 * pipe name and device type into Data last.
 */
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC.Bridge.Link;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace PcscBridgeConfig.Wizards
{
    /// <summary>
    /// A wizard page hosted by a WizardParent; the parent drives it through the WizardChild calls
    /// below.
    /// </summary>
    public class WizardExpert : Form, WizardChild
    {
        /// <summary>
        /// True once the TCP host text counts as usable: an IP literal, a name with an IPv4
        /// address, or any text in store-name mode. The pipe and TCP server tests set it directly.
        /// </summary>
        private bool resolved;
        /// <summary>
        /// True after a successful ping of the current host text; cleared whenever the text or
        /// lookup mode changes.
        /// </summary>
        private bool pinged;
        /// <summary>
        /// Set by the resolve step only when the text parses as an IP literal.
        /// </summary>
        private bool is_address;
        /// <summary>
        /// True after a successful test connection; together with resolved and pinged it gates the
        /// Done button.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Signalled from the TCP server's connect callback and awaited in btnTcpServerTest_Click.
        /// As an auto-reset event it lets one wait through and then clears itself.
        /// </summary>
        private AutoResetEvent clientConnected = new AutoResetEvent(false);

        /// <summary>
        /// Shared settings object handed in by Appear. It is null until then, and UpdateState
        /// writes to it, so Appear must run before any handler that reaches UpdateState.
        /// </summary>
        private WizardAddDevice.Data Data;

        #region WizardChild implementation
        /// <summary>
        /// Set by WizardizeChild; Appear and UpdateState call it to switch the navigation buttons.
        /// </summary>
        private WizardParent Wizard;
        private WizardChild Next;

        public WizardExpert()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called before Appear, which uses the stored parent straight away.
        /// </summary>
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
            return T._("Advanced expert settings...");
        }

        public string GetSubtitle()
        {
            return T._("The list below shows all the VeldaNix advanced settings that are available for expert user.");
        }

        #endregion

        /// <summary>
        /// Only hides the form; Data and the three check flags are kept, so coming back shows the
        /// earlier results.
        /// </summary>
        public void Disappear()
        {
            Visible = false;
        }

        /// <summary>
        /// Called after every change; the order matters because the per-button Enabled values at
        /// the end override the blanket ones set just before.
        /// </summary>
        private void UpdateState()
        {
            // Upate the Data structure

            if (rbModeTcpClient.Checked)
            {
                // The port follows the same rule as the test button: with "Use default" ticked the
                // up-down value is ignored.
                Data.LinkType = "TcpClient";

                if (cbTcpClientDefaultPort.Checked)
                    Data.TcpPort = BridgeLink.DefaultTcpPort;
                else
                    Data.TcpPort = (int)udTcpClientPort.Value;
            }
            else if (rbModeTcpServer.Checked)
            {
                Data.LinkType = "TcpServer";
                // With neither listen radio checked, ServerOpen ends up false, the same as
                // localhost-only.
                Data.ServerOpen = rbTcpServerOpen.Checked;

                if (cbTcpServerDefaultPort.Checked)
                    Data.TcpPort = BridgeLink.DefaultTcpPort;
                else
                    Data.TcpPort = (int)udTcpServerPort.Value;
            }
            else if (rbModePipeClient.Checked)
            {
                Data.LinkType = "PipeClient";
            }
            else if (rbModePipeServer.Checked)
            {
                Data.LinkType = "PipeServer";
            }

            // Chained assignments run right to left, so every control gets the state of the TCP
            // client mode radio.
            rbTcpClientStoreName.Enabled = rbTcpClientStoreAddress.Enabled = eTcpClientServerNameOrAddress.Enabled = udTcpClientPort.Enabled = cbTcpClientDefaultPort.Enabled =
                btnTcpClientResolve.Enabled = TcpClientPing.Enabled = btnTcpClientTest.Enabled = label3.Enabled = label4.Enabled =
                rbModeTcpClient.Checked;

            udTcpServerPort.Enabled = cbTcpServerDefaultPort.Enabled = btnTcpServerTest.Enabled =
                rbTcpServerClosed.Enabled = rbTcpServerOpen.Enabled =
                label5.Enabled =
                rbModeTcpServer.Checked;

            // One name box serves both pipe roles.
            ePipeName.Enabled = btnPipeTest.Enabled = label6.Enabled = rbModePipeClient.Checked || rbModePipeServer.Checked;

            // Buttons and navigation

            if (rbModeTcpClient.Checked)
            {
                // Only in TCP client mode are the steps chained: resolve, then ping, then test.
                // For example, resolved true and pinged false enables only Ping.
                btnTcpClientResolve.Enabled = !resolved;
                TcpClientPing.Enabled = resolved && !pinged;
                btnTcpClientTest.Enabled = resolved && pinged && !connected;
            }

            // The gate applies to all four modes; pipe and TCP server modes can pass it only
            // through their Test buttons.
            if (resolved && pinged && connected)
                Wizard.EnableNext(WizardNextText.Done);
            else
                Wizard.DisableNext();
        }

        public void Appear(object data)
        {
            // Throws if the caller passes anything other than a WizardAddDevice.Data.
            Data = (WizardAddDevice.Data)data;
            Visible = true;

            Wizard.EnableCancel(WizardCancelText.Quit);
            Wizard.EnablePrevious();
            Wizard.DisableNext();

            // For a preset expert mode, checking its radio fires rbGroup_CheckedChanged, whose
            // UpdateState disables Next. EnableNext(Done) then runs after it, so Done is on
            // without any test. Any other mode keeps the current radios and flags, so Done shows
            // only if earlier checks passed.
            switch (Data.WizardMode)
            {
                case WizardAddDevice.Mode.ExpertTcpServer:
                    rbModeTcpServer.Checked = true;
                    rbModeTcpClient.Checked = false;
                    rbModePipeServer.Checked = false;
                    rbModePipeClient.Checked = false;
                    Wizard.EnableNext(WizardNextText.Done);
                    break;

                case WizardAddDevice.Mode.ExpertTcpClient:
                    rbModeTcpServer.Checked = false;
                    rbModeTcpClient.Checked = true;
                    rbModePipeServer.Checked = false;
                    rbModePipeClient.Checked = false;
                    Wizard.EnableNext(WizardNextText.Done);
                    break;

                case WizardAddDevice.Mode.ExpertPipeServer:
                    rbModeTcpServer.Checked = false;
                    rbModeTcpClient.Checked = false;
                    rbModePipeServer.Checked = true;
                    rbModePipeClient.Checked = false;
                    Wizard.EnableNext(WizardNextText.Done);
                    break;

                case WizardAddDevice.Mode.ExpertPipeClient:
                    rbModeTcpServer.Checked = false;
                    rbModeTcpClient.Checked = false;
                    rbModePipeServer.Checked = false;
                    rbModePipeClient.Checked = true;
                    Wizard.EnableNext(WizardNextText.Done);
                    break;

                default:
                    UpdateState();
                    break;
            }
        }

        /// <summary>
        /// Going back is always allowed; nothing is saved or reset.
        /// </summary>
        public void PreviousClicked(ref bool Accept)
        {
            Accept = true;
        }

        /// <summary>
        /// The port and listen choices have no change handlers of their own, so UpdateState copies
        /// them into Data here. This step then fills in the host, pipe name and device type.
        /// </summary>
        public void NextClicked(ref bool Accept)
        {
            UpdateState();

            if (rbModeTcpClient.Checked)
            {
                // The typed text is stored as entered, whether it is a name or an address.
                Data.NdduDeviceType = eTcpClientServerNameOrAddress.Text;
                Data.Server = eTcpClientServerNameOrAddress.Text;
            }
            else if (rbModeTcpServer.Checked)
            {
                // Open listening maps to "Any", otherwise "LocalHost". If neither radio is
                // checked, the result is "LocalHost".
                if (rbTcpServerOpen.Checked)
                    Data.NdduDeviceType = Data.Server = "Any";
                else
                    Data.NdduDeviceType= Data.Server = "LocalHost";
            }
            else if (rbModePipeClient.Checked)
            {
                // Both pipe roles store the same values; the role itself is already in
                // Data.LinkType from UpdateState.
                Data.NdduDeviceType = ePipeName.Text;
                Data.PipeName = Data.Server = ePipeName.Text;
            }
            else if (rbModePipeServer.Checked)
            {
                Data.NdduDeviceType = ePipeName.Text;
                Data.PipeName = Data.Server = ePipeName.Text;
            }

            Accept = true;
        }

        /// <summary>
        /// Cancel is always accepted with no confirmation.
        /// </summary>
        public void CancelClicked(ref WizardCancelAccept Accept)
        {
            Accept = WizardCancelAccept.Accept;
        }

        #region GUI events handling

        private void p_Paint(object sender, PaintEventArgs e)
        {

        }

        private void WizardExpert_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Wired to all four mode radios, so a single switch runs it twice: once for the radio
        /// losing the check and once for the one gaining it.
        /// </summary>
        private void rbGroup_CheckedChanged(object sender, EventArgs e)
        {
            if (rbModeTcpClient.Checked)
            {
                // Entering TCP client mode forces the resolve-now choice. If that radio changes,
                // its handler clears resolved, pinged and connected, so the user must resolve
                // again.
                rbTcpClientStoreAddress.Checked = true;
            }

            UpdateState();
        }

        private void TcpClientPing_Click(object sender, EventArgs e)
        {
            // Cleared first so that a failed ping leaves the flag false.
            pinged = false;

            if (!Network.Ping(eTcpClientServerNameOrAddress.Text))
                MessageBox.Show(this, T._("Please verify that the address you've entered is correct, coherent with your network mask and routing tables, and that the device is up and running."),
                    T._("Ping failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                pinged = true;

            UpdateState();
        }

        private void eTcpClientServerNameOrAddress_TextChanged(object sender, EventArgs e)
        {
            // In store-name mode the text needs no lookup, so it counts as resolved at once. In
            // store-address mode any edit means a new resolve.
            resolved = !rbTcpClientStoreAddress.Checked;
            pinged = false;
            connected = false;
            UpdateState();
        }

        private void btnTcpClientResolve_Click(object sender, EventArgs e)
        {
            resolved = false;
            is_address = false;

            IPAddress addr;
            // An IP literal is accepted without any DNS query.
            if (IPAddress.TryParse(eTcpClientServerNameOrAddress.Text, out addr))
            {
                is_address = true;
                resolved = true;
            }
            else
            {
                addr = null;

                try
                {
                    Logger.Debug("Resolving address {0}", eTcpClientServerNameOrAddress.Text);
                    // An empty name is refused here: DNS would resolve it to this computer.
                    IPHostEntry hostInfo = String.IsNullOrWhiteSpace(eTcpClientServerNameOrAddress.Text) ? null : Dns.GetHostEntry(eTcpClientServerNameOrAddress.Text);
                    if ((hostInfo != null) && (hostInfo.AddressList != null) && (hostInfo.AddressList.Length > 0))
                    {
                        foreach (IPAddress a in hostInfo.AddressList)
                        {
                            Logger.Debug("\t- {0}", a);
                            // Only the first IPv4 address counts. A host with only IPv6 addresses
                            // gets the warning below and stays unresolved.
                            if ((a.AddressFamily == AddressFamily.InterNetwork) && (addr == null))
                                addr = a;
                        }

                        if (addr != null)
                            resolved = true;
                        else
                            MessageBox.Show(this, T._("Host {0} does not have any IPv4 address.", eTcpClientServerNameOrAddress.Text) + "\n\n" + T._("Please verify that the information you've entered are correct, and try again."),
                                T._("DNS resolution failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                        MessageBox.Show(this, T._("Host {0} does not exist.", eTcpClientServerNameOrAddress.Text) + "\n\n" + T._("Please verify that the information you've entered are correct, and try again."),
                            T._("DNS resolution failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, T._("Failed to resolve host name {0} with error {1}.", eTcpClientServerNameOrAddress.Text, ex.Message) + "\n\n" + T._("Please verify that the information you've entered are correct, and try again."),
                        T._("DNS resolution failed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            UpdateState();
        }

        private void btnTcpClientTest_Click(object sender, EventArgs e)
        {
            // Cleared before the attempt so a failure cannot keep an earlier success.
            connected = false;

            int port = cbTcpClientDefaultPort.Checked ? BridgeLink.DefaultTcpPort : (int)udTcpClientPort.Value;
            BridgeLink.TcpClient link = new BridgeLink.TcpClient(eTcpClientServerNameOrAddress.Text, port, null);

            // The link is closed in both branches, so the test leaves no connection open.
            if (!link.Connect(1000))
            {
                link.Disconnect();

                MessageBox.Show(this, T._("Please verify that the port you've entered is correct, and that the device is configured accordingly."),
                    T._("Connection failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                link.Disconnect();
                connected = true;
            }

            UpdateState();
        }

        /// <summary>
        /// A port change affects only the connection test, so resolved and pinged stay as they are.
        /// </summary>
        private void udTcpClientPort_ValueChanged(object sender, EventArgs e)
        {
            // With "Use default" ticked the up-down value is not used, so changing it changes
            // nothing.
            if (!cbTcpClientDefaultPort.Checked)
            {
                connected = false;
                Data.TcpPort = (int)udTcpClientPort.Value;
                UpdateState();
            }
        }

        private void rbTcpClientStoreName_CheckedChanged(object sender, EventArgs e)
        {
            if (rbTcpClientStoreName.Checked)
            {
                // UpdateState then recomputes these Enabled values from the flags. With resolved
                // true, Resolve ends up disabled and Ping enabled.
                resolved = true;
                btnTcpClientResolve.Enabled = false;
                TcpClientPing.Enabled = btnTcpClientTest.Enabled = true;
                pinged = connected = false;
                UpdateState();
            }
        }

        private void rbTcpClientStoreAddress_CheckedChanged(object sender, EventArgs e)
        {
            if (rbTcpClientStoreAddress.Checked)
            {
                // A lookup is now required, so the earlier result is dropped along with ping and
                // test.
                resolved = false;
                btnTcpClientResolve.Enabled = TcpClientPing.Enabled = btnTcpClientTest.Enabled = true;
                    pinged = connected = false;
                UpdateState();
            }
        }

        private void btnPipeTest_Click(object sender, EventArgs e)
        {
            BridgeLink bridge = null;

            // In server role, creating the pipe and disconnecting it counts as success; no client
            // is waited for.
            if (rbModePipeServer.Checked)
            {
                bridge = new BridgeLink.PipeServer(ePipeName.Text, null);
                if (bridge == null)
                    return;

                bridge.Disconnect();
                resolved = pinged = connected = true;
            }
            else if (rbModePipeClient.Checked)
            {
                BridgeLink.PipeClient client = new BridgeLink.PipeClient(ePipeName.Text, null);
                bridge = client;
                if (bridge == null)
                    return;

                // A failed client connect shows no message and leaves the flags as they were.
                if (client.Connect())
                {
                    bridge.Disconnect();
                    resolved = pinged = connected = true;
                }
            }

            UpdateState();
        }

        /// <summary>
        /// Runs as the bridge's OnConnected callback. If the callback comes while no one is
        /// waiting, the event stays set until the next WaitOne.
        /// </summary>
        private void OnWaitClient()
        {
            clientConnected.Set();
        }

        private void btnTcpServerTest_Click(object sender, EventArgs e)
        {
            BridgeLink.TcpServer bridge = null;

            // The listen scope comes from the open radio: with neither radio checked, the value
            // passed is false.
            if (cbTcpServerDefaultPort.Checked)
                bridge = new BridgeLink.TcpServer(BridgeLink.DefaultTcpPort, rbTcpServerOpen.Checked, null);
            else
                bridge = new BridgeLink.TcpServer((int)udTcpServerPort.Value, rbTcpServerOpen.Checked, null);

            if (bridge == null)
                return;

            // The callback is set before listening starts, so a device already waiting to connect
            // is not missed. The wait happens only if the listener started. It blocks this handler
            // for up to 5000 ms until a device connects.
            bridge.OnConnected = OnWaitClient;
            if (bridge.Start())
            {
                // A timeout shows no message, and the flags keep their earlier values.
                if (clientConnected.WaitOne(5000))
                {
                    resolved = pinged = connected = true;
                }

                // The listener is stopped first and then disconnected, whether or not a device
                // connected.
                bridge.Stop();
                bridge.Disconnect();
            }

            UpdateState();
        }

        #endregion

        #region Windows Form Designer generated code

        private IContainer components;
        private Label label1;
        private RadioButton rbModeTcpClient;
        private RadioButton rbModeTcpServer;
        private RadioButton rbModePipeClient;
        private RadioButton rbModePipeServer;
        private Panel pMode;
        private Panel pTcpClient;
        private Label label3;
        private Label label2;
        private RadioButton rbTcpClientStoreName;
        private RadioButton rbTcpClientStoreAddress;
        private TextBox eTcpClientServerNameOrAddress;
        /// <summary>
        /// The designer sets the range 0 to 65535, so the user can pick port 0.
        /// </summary>
        private NumericUpDown udTcpClientPort;
        private CheckBox cbTcpClientDefaultPort;
        private Label label4;
        private Panel pTcpServer;
        private NumericUpDown udTcpServerPort;
        private CheckBox cbTcpServerDefaultPort;
        private Label label5;
        private Label label7;
        private Button TcpClientPing;
        private Button btnTcpClientResolve;
        /// <summary>
        /// Has no change handler; UpdateState and NextClicked read its state only when they run.
        /// </summary>
        private RadioButton rbTcpServerOpen;
        private RadioButton rbTcpServerClosed;
        private Panel panel1;
        private Button btnPipeTest;
        private TextBox ePipeName;
        private Label label6;
        private Label label8;
        private Button btnTcpClientTest;
        private Button btnTcpServerTest;

        /// <summary>
        /// Designer dispose: frees the components container when disposing, then the base form.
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
        /// Designer layout. All four mode radios sit in pMode, so they act as one exclusive group
        /// and share rbGroup_CheckedChanged. The port check boxes, the TCP server port and the
        /// listen radios have no handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.rbModeTcpClient = new RadioButton();
            this.rbModeTcpServer = new RadioButton();
            this.rbModePipeClient = new RadioButton();
            this.rbModePipeServer = new RadioButton();
            this.pMode = new Panel();
            this.pTcpClient = new Panel();
            this.btnTcpClientTest = new Button();
            this.TcpClientPing = new Button();
            this.btnTcpClientResolve = new Button();
            this.udTcpClientPort = new NumericUpDown();
            this.cbTcpClientDefaultPort = new CheckBox();
            this.label4 = new Label();
            this.eTcpClientServerNameOrAddress = new TextBox();
            this.label3 = new Label();
            this.label2 = new Label();
            this.rbTcpClientStoreName = new RadioButton();
            this.rbTcpClientStoreAddress = new RadioButton();
            this.pTcpServer = new Panel();
            this.btnTcpServerTest = new Button();
            this.rbTcpServerOpen = new RadioButton();
            this.rbTcpServerClosed = new RadioButton();
            this.udTcpServerPort = new NumericUpDown();
            this.cbTcpServerDefaultPort = new CheckBox();
            this.label5 = new Label();
            this.label7 = new Label();
            this.panel1 = new Panel();
            this.btnPipeTest = new Button();
            this.ePipeName = new TextBox();
            this.label6 = new Label();
            this.label8 = new Label();
            this.pMode.SuspendLayout();
            this.pTcpClient.SuspendLayout();
            ((ISupportInitialize)(this.udTcpClientPort)).BeginInit();
            this.pTcpServer.SuspendLayout();
            ((ISupportInitialize)(this.udTcpServerPort)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new Size(375, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Communication mode between the device and the PC/SC Bridge:";
            // 
            // rbModeTcpClient
            // 
            this.rbModeTcpClient.AutoSize = true;
            this.rbModeTcpClient.Location = new Point(15, 38);
            this.rbModeTcpClient.Name = "rbModeTcpClient";
            this.rbModeTcpClient.Size = new Size(293, 17);
            this.rbModeTcpClient.TabIndex = 0;
            this.rbModeTcpClient.TabStop = true;
            this.rbModeTcpClient.Text = "TCP, the device is the server (PC/SC Bridge is the client)";
            this.rbModeTcpClient.UseVisualStyleBackColor = true;
            this.rbModeTcpClient.CheckedChanged += new EventHandler(this.rbGroup_CheckedChanged);
            // 
            // rbModeTcpServer
            // 
            this.rbModeTcpServer.AutoSize = true;
            this.rbModeTcpServer.Location = new Point(15, 61);
            this.rbModeTcpServer.Name = "rbModeTcpServer";
            this.rbModeTcpServer.Size = new Size(293, 17);
            this.rbModeTcpServer.TabIndex = 1;
            this.rbModeTcpServer.TabStop = true;
            this.rbModeTcpServer.Text = "TCP, the device is the client (PC/SC Bridge is the server)";
            this.rbModeTcpServer.UseVisualStyleBackColor = true;
            this.rbModeTcpServer.CheckedChanged += new EventHandler(this.rbGroup_CheckedChanged);
            // 
            // rbModePipeClient
            // 
            this.rbModePipeClient.AutoSize = true;
            this.rbModePipeClient.Location = new Point(371, 38);
            this.rbModePipeClient.Name = "rbModePipeClient";
            this.rbModePipeClient.Size = new Size(329, 17);
            this.rbModePipeClient.TabIndex = 2;
            this.rbModePipeClient.TabStop = true;
            this.rbModePipeClient.Text = "Named pipe, the device is the server (PC/SC Bridge is the client)";
            this.rbModePipeClient.UseVisualStyleBackColor = true;
            this.rbModePipeClient.CheckedChanged += new EventHandler(this.rbGroup_CheckedChanged);
            // 
            // rbModePipeServer
            // 
            this.rbModePipeServer.AutoSize = true;
            this.rbModePipeServer.Location = new Point(371, 61);
            this.rbModePipeServer.Name = "rbModePipeServer";
            this.rbModePipeServer.Size = new Size(329, 17);
            this.rbModePipeServer.TabIndex = 3;
            this.rbModePipeServer.TabStop = true;
            this.rbModePipeServer.Text = "Named pipe, the device is the client (PC/SC Bridge is the server)";
            this.rbModePipeServer.UseVisualStyleBackColor = true;
            this.rbModePipeServer.CheckedChanged += new EventHandler(this.rbGroup_CheckedChanged);
            // 
            // pMode
            // 
            this.pMode.Controls.Add(this.label1);
            this.pMode.Controls.Add(this.rbModePipeServer);
            this.pMode.Controls.Add(this.rbModeTcpClient);
            this.pMode.Controls.Add(this.rbModePipeClient);
            this.pMode.Controls.Add(this.rbModeTcpServer);
            this.pMode.Dock = DockStyle.Top;
            this.pMode.Location = new Point(0, 0);
            this.pMode.Name = "pMode";
            this.pMode.Size = new Size(784, 94);
            this.pMode.TabIndex = 0;
            // 
            // pTcpClient
            // 
            this.pTcpClient.Controls.Add(this.btnTcpClientTest);
            this.pTcpClient.Controls.Add(this.TcpClientPing);
            this.pTcpClient.Controls.Add(this.btnTcpClientResolve);
            this.pTcpClient.Controls.Add(this.udTcpClientPort);
            this.pTcpClient.Controls.Add(this.cbTcpClientDefaultPort);
            this.pTcpClient.Controls.Add(this.label4);
            this.pTcpClient.Controls.Add(this.eTcpClientServerNameOrAddress);
            this.pTcpClient.Controls.Add(this.label3);
            this.pTcpClient.Controls.Add(this.label2);
            this.pTcpClient.Controls.Add(this.rbTcpClientStoreName);
            this.pTcpClient.Controls.Add(this.rbTcpClientStoreAddress);
            this.pTcpClient.Dock = DockStyle.Top;
            this.pTcpClient.Location = new Point(0, 94);
            this.pTcpClient.Name = "pTcpClient";
            this.pTcpClient.Size = new Size(784, 170);
            this.pTcpClient.TabIndex = 1;
            this.pTcpClient.Paint += new PaintEventHandler(this.p_Paint);
            // 
            // btnTcpClientTest
            // 
            this.btnTcpClientTest.Location = new Point(484, 136);
            this.btnTcpClientTest.Name = "btnTcpClientTest";
            this.btnTcpClientTest.Size = new Size(75, 23);
            this.btnTcpClientTest.TabIndex = 7;
            this.btnTcpClientTest.Text = "Test";
            this.btnTcpClientTest.UseVisualStyleBackColor = true;
            this.btnTcpClientTest.Click += new EventHandler(this.btnTcpClientTest_Click);
            // 
            // TcpClientPing
            // 
            this.TcpClientPing.Location = new Point(484, 105);
            this.TcpClientPing.Name = "TcpClientPing";
            this.TcpClientPing.Size = new Size(75, 23);
            this.TcpClientPing.TabIndex = 4;
            this.TcpClientPing.Text = "Ping";
            this.TcpClientPing.UseVisualStyleBackColor = true;
            this.TcpClientPing.Click += new EventHandler(this.TcpClientPing_Click);
            // 
            // btnTcpClientResolve
            // 
            this.btnTcpClientResolve.Location = new Point(403, 105);
            this.btnTcpClientResolve.Name = "btnTcpClientResolve";
            this.btnTcpClientResolve.Size = new Size(75, 23);
            this.btnTcpClientResolve.TabIndex = 3;
            this.btnTcpClientResolve.Text = "Resolve";
            this.btnTcpClientResolve.UseVisualStyleBackColor = true;
            this.btnTcpClientResolve.Click += new EventHandler(this.btnTcpClientResolve_Click);
            // 
            // udTcpClientPort
            // 
            this.udTcpClientPort.Location = new Point(139, 139);
            this.udTcpClientPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.udTcpClientPort.Name = "udTcpClientPort";
            this.udTcpClientPort.Size = new Size(85, 20);
            this.udTcpClientPort.TabIndex = 5;
            this.udTcpClientPort.ValueChanged += new EventHandler(this.udTcpClientPort_ValueChanged);
            // 
            // cbTcpClientDefaultPort
            // 
            this.cbTcpClientDefaultPort.AutoSize = true;
            this.cbTcpClientDefaultPort.Location = new Point(307, 140);
            this.cbTcpClientDefaultPort.Name = "cbTcpClientDefaultPort";
            this.cbTcpClientDefaultPort.Size = new Size(80, 17);
            this.cbTcpClientDefaultPort.TabIndex = 6;
            this.cbTcpClientDefaultPort.Text = "Use default";
            this.cbTcpClientDefaultPort.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 141);
            this.label4.Name = "label4";
            this.label4.Size = new Size(117, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "TCP port on the server:";
            // 
            // eTcpClientServerNameOrAddress
            // 
            this.eTcpClientServerNameOrAddress.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.eTcpClientServerNameOrAddress.Location = new Point(15, 107);
            this.eTcpClientServerNameOrAddress.Name = "eTcpClientServerNameOrAddress";
            this.eTcpClientServerNameOrAddress.Size = new Size(372, 20);
            this.eTcpClientServerNameOrAddress.TabIndex = 2;
            this.eTcpClientServerNameOrAddress.TextChanged += new EventHandler(this.eTcpClientServerNameOrAddress_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 91);
            this.label3.Name = "label3";
            this.label3.Size = new Size(113, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Host name or address:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new Point(12, 12);
            this.label2.Name = "label2";
            this.label2.Size = new Size(232, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Options for TCP (client) communication:";
            // 
            // rbTcpClientStoreName
            // 
            this.rbTcpClientStoreName.AutoSize = true;
            this.rbTcpClientStoreName.Location = new Point(15, 38);
            this.rbTcpClientStoreName.Name = "rbTcpClientStoreName";
            this.rbTcpClientStoreName.Size = new Size(209, 17);
            this.rbTcpClientStoreName.TabIndex = 0;
            this.rbTcpClientStoreName.TabStop = true;
            this.rbTcpClientStoreName.Text = "Store the host name, resolve at runtime";
            this.rbTcpClientStoreName.UseVisualStyleBackColor = true;
            this.rbTcpClientStoreName.CheckedChanged += new EventHandler(this.rbTcpClientStoreName_CheckedChanged);
            // 
            // rbTcpClientStoreAddress
            // 
            this.rbTcpClientStoreAddress.AutoSize = true;
            this.rbTcpClientStoreAddress.Location = new Point(15, 61);
            this.rbTcpClientStoreAddress.Name = "rbTcpClientStoreAddress";
            this.rbTcpClientStoreAddress.Size = new Size(244, 17);
            this.rbTcpClientStoreAddress.TabIndex = 1;
            this.rbTcpClientStoreAddress.TabStop = true;
            this.rbTcpClientStoreAddress.Text = "Resolve the host name now, store the address";
            this.rbTcpClientStoreAddress.UseVisualStyleBackColor = true;
            this.rbTcpClientStoreAddress.CheckedChanged += new EventHandler(this.rbTcpClientStoreAddress_CheckedChanged);
            // 
            // pTcpServer
            // 
            this.pTcpServer.Controls.Add(this.btnTcpServerTest);
            this.pTcpServer.Controls.Add(this.rbTcpServerOpen);
            this.pTcpServer.Controls.Add(this.rbTcpServerClosed);
            this.pTcpServer.Controls.Add(this.udTcpServerPort);
            this.pTcpServer.Controls.Add(this.cbTcpServerDefaultPort);
            this.pTcpServer.Controls.Add(this.label5);
            this.pTcpServer.Controls.Add(this.label7);
            this.pTcpServer.Dock = DockStyle.Top;
            this.pTcpServer.Location = new Point(0, 264);
            this.pTcpServer.Name = "pTcpServer";
            this.pTcpServer.Size = new Size(784, 118);
            this.pTcpServer.TabIndex = 2;
            // 
            // btnTcpServerTest
            // 
            this.btnTcpServerTest.Location = new Point(484, 32);
            this.btnTcpServerTest.Name = "btnTcpServerTest";
            this.btnTcpServerTest.Size = new Size(75, 23);
            this.btnTcpServerTest.TabIndex = 2;
            this.btnTcpServerTest.Text = "Test";
            this.btnTcpServerTest.UseVisualStyleBackColor = true;
            this.btnTcpServerTest.Click += new EventHandler(this.btnTcpServerTest_Click);
            // 
            // rbTcpServerOpen
            // 
            this.rbTcpServerOpen.AutoSize = true;
            this.rbTcpServerOpen.Location = new Point(15, 89);
            this.rbTcpServerOpen.Name = "rbTcpServerOpen";
            this.rbTcpServerOpen.Size = new Size(271, 17);
            this.rbTcpServerOpen.TabIndex = 4;
            this.rbTcpServerOpen.TabStop = true;
            this.rbTcpServerOpen.Text = "Accept connections from devices on the LAN/WAN";
            this.rbTcpServerOpen.UseVisualStyleBackColor = true;
            // 
            // rbTcpServerClosed
            // 
            this.rbTcpServerClosed.AutoSize = true;
            this.rbTcpServerClosed.Location = new Point(15, 66);
            this.rbTcpServerClosed.Name = "rbTcpServerClosed";
            this.rbTcpServerClosed.Size = new Size(335, 17);
            this.rbTcpServerClosed.TabIndex = 3;
            this.rbTcpServerClosed.TabStop = true;
            this.rbTcpServerClosed.Text = "Listen on localhost only (virtual device is running on the computer)";
            this.rbTcpServerClosed.UseVisualStyleBackColor = true;
            // 
            // udTcpServerPort
            // 
            this.udTcpServerPort.Location = new Point(139, 35);
            this.udTcpServerPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.udTcpServerPort.Name = "udTcpServerPort";
            this.udTcpServerPort.Size = new Size(85, 20);
            this.udTcpServerPort.TabIndex = 0;
            // 
            // cbTcpServerDefaultPort
            // 
            this.cbTcpServerDefaultPort.AutoSize = true;
            this.cbTcpServerDefaultPort.Location = new Point(307, 36);
            this.cbTcpServerDefaultPort.Name = "cbTcpServerDefaultPort";
            this.cbTcpServerDefaultPort.Size = new Size(80, 17);
            this.cbTcpServerDefaultPort.TabIndex = 1;
            this.cbTcpServerDefaultPort.Text = "Use default";
            this.cbTcpServerDefaultPort.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(12, 37);
            this.label5.Name = "label5";
            this.label5.Size = new Size(79, 13);
            this.label5.TabIndex = 6;
            this.label5.Text = "TCP listen port:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new Point(12, 12);
            this.label7.Name = "label7";
            this.label7.Size = new Size(236, 13);
            this.label7.TabIndex = 0;
            this.label7.Text = "Options for TCP (server) communication:";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnPipeTest);
            this.panel1.Controls.Add(this.ePipeName);
            this.panel1.Controls.Add(this.label6);
            this.panel1.Controls.Add(this.label8);
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 382);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(784, 84);
            this.panel1.TabIndex = 3;
            // 
            // btnPipeTest
            // 
            this.btnPipeTest.Location = new Point(484, 48);
            this.btnPipeTest.Name = "btnPipeTest";
            this.btnPipeTest.Size = new Size(75, 23);
            this.btnPipeTest.TabIndex = 1;
            this.btnPipeTest.Text = "Test";
            this.btnPipeTest.UseVisualStyleBackColor = true;
            this.btnPipeTest.Click += new EventHandler(this.btnPipeTest_Click);
            // 
            // ePipeName
            // 
            this.ePipeName.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.ePipeName.Location = new Point(15, 51);
            this.ePipeName.Name = "ePipeName";
            this.ePipeName.Size = new Size(372, 20);
            this.ePipeName.TabIndex = 0;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(12, 35);
            this.label6.Name = "label6";
            this.label6.Size = new Size(73, 13);
            this.label6.TabIndex = 6;
            this.label6.Text = "Name of pipe:";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label8.Location = new Point(12, 12);
            this.label8.Name = "label8";
            this.label8.Size = new Size(189, 13);
            this.label8.TabIndex = 0;
            this.label8.Text = "Options for pipe communication:";
            // 
            // WizardExpert
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 761);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pTcpServer);
            this.Controls.Add(this.pTcpClient);
            this.Controls.Add(this.pMode);
            this.Name = "WizardExpert";
            this.Text = "WizardExpert";
            this.Load += new EventHandler(this.WizardExpert_Load);
            this.pMode.ResumeLayout(false);
            this.pMode.PerformLayout();
            this.pTcpClient.ResumeLayout(false);
            this.pTcpClient.PerformLayout();
            ((ISupportInitialize)(this.udTcpClientPort)).EndInit();
            this.pTcpServer.ResumeLayout(false);
            this.pTcpServer.PerformLayout();
            ((ISupportInitialize)(this.udTcpServerPort)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}

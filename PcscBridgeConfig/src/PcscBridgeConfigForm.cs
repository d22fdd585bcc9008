/*
 * Windows Forms window that shows the state of the PC/SC Bridge service and of each installed
 * Bridge driver instance, and starts, stops or installs them through PcscBridgeInvoker commands.
 * On Shown it checks the license, may loop through the license dialog, then calls UpdateStatus and
 * starts a timer that repeats UpdateStatus once per second (Interval 1000 in the designer).
 * UpdateStatus reads the service state into the status labels and buttons, then syncs a dictionary
 * of per-instance controls, each wrapped in an expander inside pStatic, with the drivers currently
 * enumerated. A background thread waits on an optional stop event; setting that event from
 * elsewhere closes the form, and FormClosing sets it so the thread can end. Handlers that open
 * modal dialogs pause the timer and re-arm it afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.LibCs.Windows.Forms;

using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Forms;
using VeldaNix.PCSC.Bridge.Link;

using PcscBridgeConfig.Wizards;
using License = VeldaNix.PCSC.Bridge.License;

namespace PcscBridgeConfig
{
    public partial class PcscBridgeConfigForm : Form
    {
        /// <summary>
        /// Sentinel for "service not installed": the defined ServiceControllerStatus members start
        /// at Stopped = 1, so 0 never matches a real state, and it falls into the default branch of
        /// ShowServiceStatus.
        /// </summary>
        private const ServiceControllerStatus ServiceStatusNotInstalled = 0;

        private static readonly string DefaultTitle = T._("PC/SC Bridge Configuration");
        /// <summary>
        /// Starts as DefaultTitle; miLicense_Click writes it back to Text after a license change.
        /// </summary>
        private string Title = DefaultTitle;
        private Logger logger = new Logger(Program.logger, typeof(PcscBridgeConfigForm).FullName);

        /// <summary>
        /// Shared with the StopProc thread. StopProc closes and nulls it when it is set from
        /// outside; FormClosing and the license failure paths in Shown set it.
        /// </summary>
        private EventWaitHandle stopEvent;
        private Thread stopThread;

        private bool admin;

        private List<string> alreadyInstalledDevices = new List<string>();
        /// <summary>
        /// Keyed by driver instance number. Each control's hExpander is the wrapper that was added
        /// to pStatic, and removal and Resize rely on that link.
        /// </summary>
        private Dictionary<int, PcscBridgeInstanceControl> installedDriverControls = new Dictionary<int, PcscBridgeInstanceControl>();
        /// <summary>
        /// Rebuilt on every UpdateDriverList pass from the runtime or default connection IDs, then
        /// handed to the add-device wizard.
        /// </summary>
        private List<string> knownInstanceIds = new List<string>();

        private BridgeConfig config;

        /// <summary>
        /// licenseValid covers both free and full licenses; licenseOpen is true only for a full
        /// license. Both are reset at the start of each ValidateLicense call.
        /// </summary>
        private bool licenseValid = false;
        private bool licenseOpen = false;
        private bool serviceRunning = false;
        private bool serviceInstalled = false;
        /// <summary>
        /// Set in FormClosing before the stop event is signalled, so StopProc can tell that the
        /// form is closing on its own and should not call Close again.
        /// </summary>
        private bool closing = false;

        /// <summary>
        /// When true, the service commands use verbose, pausing variants. It starts false.
        /// </summary>
        private bool debug = false;

        public PcscBridgeConfigForm(bool admin, BridgeConfig config, EventWaitHandle stopEvent)
        {
            InitializeComponent();

            this.admin = admin;
            this.config = config;
            this.stopEvent = stopEvent;

            // The watcher thread exists only when a stop event was passed in; the form works
            // without one.
            if (stopEvent != null)
            {
                stopThread = new Thread(new ThreadStart(StopProc));
                stopThread.Start();
            }

            // The bulk-action buttons stay disabled until the first UpdateDriverList pass sets
            // them from the real driver counts.
            btnInstallNew.Enabled = false;
            btnStopAll.Enabled = false;
            btnStartAll.Enabled = false;
        }

        private void StopProc()
        {
            logger.debug("Background thread is now waiting for stop event...");
            // Blocks until the event is set, either by another party or by this form's
            // FormClosing.
            stopEvent.WaitOne();
            logger.info("Stop event catched!");

            // External stop: release the handle and null the field, then close on the UI thread.
            // FormClosing's later Set call on the null field fails inside its own try/catch.
            if (!closing)
            {
                stopEvent.Close();
                stopEvent = null;

                logger.trace("Closing the form");
                // Invoke runs Close on the UI thread, because Close must not be called from this
                // worker thread. The empty catch drops failures such as the form's handle already
                // being gone.
                try { Invoke(new Action(() => { Close(); })); } catch { }
            }
            else
            {
                logger.trace("Form is already closing");
            }
        }

        /// <summary>
        /// Sets licenseValid and licenseOpen from License.Verify and writes the result into
        /// lbLicense. It returns false only for Invalid or an unknown result. NoLicense returns
        /// true with licenseValid still false, so callers must check the flag as well as the return
        /// value.
        /// </summary>
        private bool ValidateLicense(bool showMessage)
        {
            licenseValid = false;
            licenseOpen = false;

            string message;
            License.VerifyE verify = License.Verify(config, out message);

            // Test switches override the real result: SimulateNoLicense always forces NoLicense,
            // and SimulateFreeLicense downgrades only a full license to free.
            if (config.SimulateNoLicense)
                verify = License.VerifyE.NoLicense;
            if (config.SimulateFreeLicense && verify == License.VerifyE.FullLicense)
                verify = License.VerifyE.FreeLicense;

            switch (verify)
            {
                case License.VerifyE.FullLicense:
                    lbLicense.Text = T._("Open license");
                    licenseValid = true;
                    licenseOpen = true;
                    break;

                case License.VerifyE.FreeLicense:
                    lbLicense.Text = T._("Free license");
                    licenseValid = true;
                    licenseOpen = false;
                    break;

                case License.VerifyE.NoLicense:
                    lbLicense.Text = T._("EVALUATION - NO LICENSE");
                    break;

                case License.VerifyE.Invalid:
                    lbLicense.Text = T._("BAD LICENSE");
                    if (showMessage)
                    {
                        // Repaints so the updated license label is visible behind the modal
                        // message box.
                        Refresh();

                        MessageBox.Show(this,
                            T._("An invalid license has been found.") + "\n"
                                + T._("Error message is: \"{0}\"", message) + "\n"
                                + T._("Please respect the licenses statement and get a valid license from VeldaNix."),
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    return false;

                default:
                    lbLicense.Text = T._("UNSUPPORTED LICENSE LIBRARY");
                    if (showMessage)
                    {
                        Refresh();

                        MessageBox.Show(this,
                            T._("The license Library is corrupt.") + "\n"
                                + T._("Error message is: \"{0}\"", message) + "\n"
                                + T._("Please respect the licenses statement and get a valid license from VeldaNix."),
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the caption from ConfigTitle, or DefaultTitle when that is empty, plus a license
        /// suffix. For example, an empty ConfigTitle with a full license gives "PC/SC Bridge
        /// Configuration [Open edition]". A free license adds no suffix, and no license adds
        /// "[Unlicensed]".
        /// </summary>
        private void SetTitle()
        {
            string title = config.ConfigTitle;
            if (string.IsNullOrEmpty(title))
                title = DefaultTitle;

            if (licenseValid)
            {
                if (licenseOpen)
                    title = title + string.Format(" [{0}]", T._("Open edition"));
            }
            else
            {
                title = title + string.Format(" [{0}]", T._("Unlicensed"));
            }

            Text = title;
        }
        
        private void PcscBridgeConfigForm_Load(object sender, EventArgs e)
        {
            string provider = config.ApplicationProvider;
            // The provider label stays blank for "veldanix" in any letter case.
            if (string.IsNullOrEmpty(provider) || provider.ToLower() == "veldanix")
                lbProvidedBy.Text = "";
            else
                lbProvidedBy.Text = provider;

            // The service panels show only if the config enables the service or records it as
            // installed; miOptions_Click recomputes this after the options dialog.
            if (!config.ServiceEnabled && !config.ServiceInstalled)
            {
                pServiceTitle.Visible = false;
                pServiceState.Visible = false;
            }
        }

        private void PcscBridgeConfigForm_Shown(object sender, EventArgs e)
        {
            // A bad or unsupported license sets the stop event; StopProc then sees closing still
            // false and closes the form. The timer is never started on this path.
            if (!ValidateLicense(true))
            {
                logger.fatal("License is invalid -- exiting");
                Refresh();
                stopEvent.Set();
                return;
            }
            SetTitle();

            // Loops until a license is accepted, the user picks Cancel, or the no-license test
            // switch lets the app run unlicensed after a Retry.
            while (!licenseValid)
            {
                PcscBridgeTray.PcscBridgeLicenseForm f = new PcscBridgeTray.PcscBridgeLicenseForm(config);
                f.ShowDialog(this);
                ValidateLicense(false);
                SetTitle();

                if (licenseValid)
                {
                    // Engines are restarted so that running instances pick up the newly entered
                    // license.
                    PcscBridgeInvoker.Execute("stop --all", false);
                    PcscBridgeInvoker.Execute("start --all", false);

                    MessageBox.Show(this,
                            T._("A valid license has been entered. The PC/SC Bridge engines are restarting."),
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    break;
                }

                if (MessageBox.Show(this,
                            T._("This application requires a valid license.") + "\n"
                                + T._("Please retry entering your license, or click Cancel to exit the application."),
                            Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1)
                            == DialogResult.Cancel)
                {
                    // Cancel exits the same way as an invalid license: the stop thread closes the
                    // form.
                    stopEvent.Set();
                    return;
                }

                if (config.SimulateNoLicense)
                {
                    logger.info("Running without a license (internal tests only)");
                    break;
                }
            }

            lbLicense.Focus();

            // Once licensed, the license menu item is no longer needed; miLicense_Click also
            // returns early when the license is valid.
            if (licenseValid)
                miLicense.Visible = false;

            // The first refresh runs before the timer is armed, so the lists are filled right away
            // rather than one second later.
            UpdateStatus();
            timerUpdate.Enabled = true;
        }

        /// <summary>
        /// Each state has a lit label and a gray "Off" twin, and exactly one of each pair is
        /// visible. Paused and pending states show all three gray labels. Buttons follow the state:
        /// Install only when not installed, Uninstall and Start only when Stopped, Stop only when
        /// Running. It also caches serviceInstalled and serviceRunning for the wizard and the
        /// options dialog.
        /// </summary>
        private void ShowServiceStatus(ServiceControllerStatus status)
        {
            lbServiceNotInstalled.Visible = (status == ServiceStatusNotInstalled);
            lbServiceNotInstalledOff.Visible = (status != ServiceStatusNotInstalled);

            lbServiceNotStarted.Visible = (status == ServiceControllerStatus.Stopped);
            lbServiceNotStartedOff.Visible = (status != ServiceControllerStatus.Stopped);

            lbServiceStarted.Visible = (status == ServiceControllerStatus.Running);
            lbServiceStartedOff.Visible = (status != ServiceControllerStatus.Running);

            string msg;
            switch (status)
            {
                case ServiceControllerStatus.Running:
                    msg = T._("Running");
                    break;

                case ServiceControllerStatus.Paused:
                    msg = T._("Paused");
                    break;

                case ServiceControllerStatus.Stopped:
                    msg = T._("Stopped");
                    break;

                case ServiceControllerStatus.StartPending:
                    msg = T._("Starting...");
                    break;

                case ServiceControllerStatus.PausePending:
                    msg = T._("Entering pause state...");
                    break;

                case ServiceControllerStatus.ContinuePending:
                    msg = T._("Resuming from pause state...");
                    break;

                case ServiceControllerStatus.StopPending:
                    msg = T._("Stopping...");
                    break;

                default:
                    msg = T._("Not installed");
                    break;
            }

            lbServiceStatus.Text = string.Format(T._("PC/SC Bridge Service is {0}"), msg);
            btnServiceInstall.Enabled = (status == ServiceStatusNotInstalled);
            btnServiceUninstall.Enabled = (status == ServiceControllerStatus.Stopped);
            btnServiceStart.Enabled = (status == ServiceControllerStatus.Stopped);
            btnServiceStop.Enabled = (status == ServiceControllerStatus.Running);

            serviceInstalled = (status != ServiceStatusNotInstalled);
            serviceRunning = (status == ServiceControllerStatus.Running);
        }

        private void UpdateServiceStatus()
        {
            // Any failure leaves the sentinel in place, so the service is then shown as not
            // installed.
            ServiceControllerStatus status = ServiceStatusNotInstalled;

            try
            {
                using ServiceController controller = new ServiceController("VeldaNixPcscBridge");
                // Reading Status for a service name that does not exist throws
                // InvalidOperationException; that is logged at debug level as "not found", and
                // other exceptions as warnings.
                status = controller.Status;
                Logger.Debug("Status of service {0} is: {1}", "VeldaNixPcscBridge", status.ToString());
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException)
                    Logger.Debug("Service {0} not found", "VeldaNixPcscBridge");
                else
                    Logger.Warning("Exception {0} while trying to access service {1}", ex.Message, "VeldaNixPcscBridge");
            }

            ShowServiceStatus(status);
        }

        /// <summary>
        /// Syncs the per-instance controls with the drivers now enumerated. Existing controls are
        /// refreshed in place; new instances get a control wrapped in an expander; controls for
        /// vanished instances are removed and disposed. It then sets the summary label and enables
        /// the bulk actions from the counts.
        /// </summary>
        private void UpdateDriverList()
        {
            logger.debug("Listing drivers...");

            int driverCount = 0;
            int runningInstanceCount = 0;

            List<int> instanceNumbers = new List<int>();
            List<int> controlsToRemove = new List<int>();

            knownInstanceIds.Clear();

            List<DriverAccess.DriverInfo> drivers = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List);
            // A null list is treated like an empty one: no drivers, and every existing control is
            // removed below.
            if (drivers != null)
            {
                foreach (DriverAccess.DriverInfo driver in drivers)
                {
                    logger.debug("Found driver instance #{0}", driver.InstanceNumber);
                    driverCount++;

                    instanceNumbers.Add(driver.InstanceNumber);

                    PcscBridgeInstanceControl control;
                    if (installedDriverControls.ContainsKey(driver.InstanceNumber))
                    {
                        logger.debug("Driver instance #{0} already has a control", driver.InstanceNumber);
                        control = installedDriverControls[driver.InstanceNumber];
                    }
                    else
                    {
                        logger.debug("Driver instance #{0} is new", driver.InstanceNumber);
                        control = new PcscBridgeInstanceControl();

                        control.Parent = pStatic;
                    }

                    logger.debug("Refreshing control for instance #{0}", driver.InstanceNumber);

                    // The running state feeds both the summary counts and whether runtime data is
                    // shown for this instance.
                    bool running = BridgeEngine.IsRunning(driver.InstanceNumber);
                    if (running)
                        runningInstanceCount++;

                    BridgeConfig.StaticInstanceConfig instanceConfig = BridgeConfig.StaticInstanceConfig.Load(driver.InstanceNumber);
                    BridgeConfig.InstanceRuntime instanceRuntime = BridgeConfig.InstanceRuntime.Load(driver.InstanceNumber);

                    // The connection ID comes from runtime data first and falls back to the
                    // config's default ID. Instances with neither add nothing to knownInstanceIds.
                    string connectionId = null;
                    if (instanceRuntime != null)
                        connectionId = instanceRuntime.ConnectionId;

                    if (string.IsNullOrEmpty(connectionId))
                    {
                        if (instanceConfig != null)
                            connectionId = instanceConfig.GetDefaultInstanceId();
                    }
                    if (!string.IsNullOrEmpty(connectionId))
                        knownInstanceIds.Add(connectionId);

                    control.SetDriverInfo(driver);
                    control.SetInstanceConfig(instanceConfig);
                    // Runtime data is shown only for running instances; a stopped instance gets
                    // null so stale runtime values are cleared.
                    if (running)
                        control.SetInstanceRuntime(instanceRuntime, false);
                    else
                        control.SetInstanceRuntime(null, false);

                    if (!installedDriverControls.ContainsKey(driver.InstanceNumber))
                    {
                        logger.debug("Adding driver instance #{0} to the GUI", driver.InstanceNumber);
                        control.Dock = DockStyle.Top;

                        // The header shows the instance number as four hex digits, e.g. instance
                        // 26 gives "#001A". The null-conditional operators leave the link type and
                        // server empty when no instance config was loaded.
                        AddDriverEntry(string.Format("#{0:X04}  {1}  {2}",
                            driver.InstanceNumber,
                            instanceConfig?.LinkType,
                            instanceConfig?.Server),
                            running, 
                            control);

                        installedDriverControls[driver.InstanceNumber] = control;
                    }
                }
            }

            // Stale keys are gathered first because removing entries from a Dictionary while
            // enumerating it throws.
            foreach (KeyValuePair<int, PcscBridgeInstanceControl> kvp in installedDriverControls)
            {
                if (!instanceNumbers.Contains(kvp.Key))
                {
                    controlsToRemove.Add(kvp.Key);
                }
            }

            foreach (int instanceNumber in controlsToRemove)
            {
                logger.debug("Removing control for (lost) instance #{0}", instanceNumber);
                // The expander, not the control, is the child that AddExpanderInPanel put into
                // pStatic, so the expander is removed and disposed along with the control.
                pStatic.Controls.Remove(installedDriverControls[instanceNumber].hExpander);
                installedDriverControls[instanceNumber].hExpander.Dispose();
                installedDriverControls[instanceNumber].Dispose();
                installedDriverControls.Remove(instanceNumber);
            }

            string msg;
            if (driverCount == 0)
            {
                msg = T._("No Bridge driver, click \"Install New\" to add one");
            }
            else if (driverCount == 1)
            {
                // One driver uses its own wording: "1 Bridge driver, running" or "1 Bridge driver,
                // not running".
                msg = T._("{0} Bridge driver, {1}running", driverCount,
                    (runningInstanceCount == 0) ? T._("not") + " " : "");
            }
            else
            {
                msg = T._("{0} Bridge drivers, {1} running", driverCount, runningInstanceCount);
            }

            // Skips rewriting an unchanged label on each one-second tick.
            if (lbInstanceCount.Text != msg)
                lbInstanceCount.Text = msg;

            // Example: with 3 drivers and 1 running, Install New is on if licensed (3 < 10), Stop
            // All is on (1 > 0), and Start All is on (1 < 3). With 10 drivers, Install New turns
            // off.
            miInstallNew.Enabled = btnInstallNew.Enabled = (driverCount < 10) && licenseValid;
            miStopAll.Enabled = btnStopAll.Enabled = (driverCount > 0) && (runningInstanceCount > 0);
            miStartAll.Enabled = btnStartAll.Enabled = (driverCount > 0) && (runningInstanceCount < driverCount);
        }

        private void PcscBridgeConfigForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer is stopped first so no refresh runs during shutdown.
            timerUpdate.Enabled = false;
            closing = true;

            // Wakes StopProc so its thread can end. When StopProc already nulled the field, the
            // call fails and the catch absorbs it.
            try { stopEvent.Set(); }
            catch { }
        }

        private void UpdateStatus()
        {
            UpdateServiceStatus();
            UpdateDriverList();
        }

        private void timerUpdate_Tick(object sender, EventArgs e)
        {
            // Pauses the timer during the refresh so no further tick fires while it runs, then
            // re-arms it.
            timerUpdate.Enabled = false;
            logger.debug("Timer update");
            UpdateStatus();
            timerUpdate.Enabled = true;
        }

        private void btnInstallNew_Click(object sender, EventArgs e)
        {
            if (!licenseValid)
                return;

            // The timer is paused while the wizard is open so the list is not rebuilt behind it. A
            // true result from the wizard triggers an immediate refresh.
            timerUpdate.Enabled = false;
            if (WizardAddDevice.Run(this, config, serviceRunning, knownInstanceIds, (licenseValid && licenseOpen)))
                UpdateStatus();
            timerUpdate.Enabled = true;
        }

        private void btnStopAll_Click(object sender, EventArgs e)
        {
            // Disabled at once to block repeat clicks; the next UpdateDriverList pass sets the
            // buttons again from the real counts.
            miStopAll.Enabled = btnStopAll.Enabled = false;
            if (debug)
                PcscBridgeInvoker.Execute("stop --all", false);
            else
                PcscBridgeInvoker.Execute("stop --all", false);
        }

        private void btnStartAll_Click(object sender, EventArgs e)
        {
            // Same pattern as Stop All: disabled now, re-enabled by the next refresh if any
            // instance is still stopped.
            miStartAll.Enabled = btnStartAll.Enabled = false;
            if (debug)
                PcscBridgeInvoker.Execute("start --all", false);
            else
                PcscBridgeInvoker.Execute("start --all", false);
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            timerUpdate.Enabled = false;
            AboutForm.DoShowDialog(this, FormStyle.Application);
            timerUpdate.Enabled = true;
        }

        private void btnServiceInstall_Click(object sender, EventArgs e)
        {
            // Each service button disables itself on click; ShowServiceStatus re-enables the right
            // buttons on the next tick, once the service state has changed.
            btnServiceInstall.Enabled = false;
            if (debug)
                PcscBridgeInvoker.Execute("service-install --verbose=6 --pause", true);
            else
                PcscBridgeInvoker.Execute("service-install", false);
        }

        private void btnServiceUninstall_Click(object sender, EventArgs e)
        {
            btnServiceUninstall.Enabled = false;
            if (debug)
                PcscBridgeInvoker.Execute("service-uninstall --verbose=6 --pause", true);
            else
                PcscBridgeInvoker.Execute("service-uninstall", false);
        }

        private void btnServiceStop_Click(object sender, EventArgs e)
        {
            btnServiceStop.Enabled = false;
            if (debug)
                PcscBridgeInvoker.Execute("service-stop --verbose=6 --pause", true);
            else
                PcscBridgeInvoker.Execute("service-stop", false);
        }

        private void btnServiceStart_Click(object sender, EventArgs e)
        {
            btnServiceStart.Enabled = false;
            if (debug)
                PcscBridgeInvoker.Execute("service-start --verbose=6 --pause", true);
            else
                PcscBridgeInvoker.Execute("service-start", false);
        }

        /// <summary>
        /// Manual license entry. ValidateLicense(false) also returns true for NoLicense, so
        /// licenseValid is checked again before hiding the menu and restarting the engines.
        /// </summary>
        private void miLicense_Click(object sender, EventArgs e)
        {
            if (licenseValid)
                return;

            timerUpdate.Enabled = false;

            PcscBridgeTray.PcscBridgeLicenseForm f = new PcscBridgeTray.PcscBridgeLicenseForm(config);
            f.ShowDialog(this);
            if (ValidateLicense(false))
            {
                Text = Title;

                if (licenseValid)
                {
                    miLicense.Visible = false;

                    PcscBridgeInvoker.Execute("stop --all", false);
                    PcscBridgeInvoker.Execute("start --all", false);

                    MessageBox.Show(this,
                            T._("A valid license has been entered. The PC/SC Bridge engines are restarting."),
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                }
            }

            timerUpdate.Enabled = true;
        }

        private void miOptions_Click(object sender, EventArgs e)
        {
            timerUpdate.Enabled = false;
            // The options dialog may change config.ServiceEnabled; the checks after it use the
            // cached serviceInstalled from the last status poll.
            PcscBridgeOptionsForm f = new PcscBridgeOptionsForm(config, serviceInstalled);
            f.ShowDialog(this);

            pServiceTitle.Visible = config.ServiceEnabled || serviceInstalled;
            pServiceState.Visible = config.ServiceEnabled || serviceInstalled;

            // Enabling the service when it is not yet installed shows the not-installed state at
            // once and runs "service-setup"; later ticks report the real state.
            if (config.ServiceEnabled && !serviceInstalled)
            {
                ShowServiceStatus(ServiceStatusNotInstalled);
                if (debug)
                    PcscBridgeInvoker.Execute("service-setup --verbose=6 --pause", true);
                else
                    PcscBridgeInvoker.Execute("service-setup", false);
            }

            timerUpdate.Enabled = true;
        }

        private void miExit_Click(object sender, EventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Wraps an instance control in a collapsed expander sized to the control, with a pink
        /// header that carries the header text and the control's bridgeInstanceStatus. It stores
        /// the expander in entry.hExpander for later removal and redraw. It always returns true.
        /// </summary>
        public bool AddDriverEntry(string header, bool run, PcscBridgeInstanceControl entry)
        {
            PcscBridgeExpanderApp.PcscBridgeExpander exp = new PcscBridgeExpanderApp.PcscBridgeExpander();

            exp.Size = new Size(entry.Width, entry.Height);
            exp.Left = 0;
            exp.Top = 0;
            exp.BorderStyle = BorderStyle.FixedSingle;

            Color clBackground;
            clBackground = Color.FromArgb(250, 223, 225);

            new PcscBridgeExpanderApp.ExpanderHelper().CreateToolStripHeader(exp, header, clBackground, entry.bridgeInstanceStatus, null, null, 25, null);
            exp.Content = entry;
            exp.Dock = DockStyle.Top;
            exp.Collapse();

            entry.hExpander = exp;

            AddExpanderInPanel(exp);

            return true;
        }

        private delegate void AddExpanderInPanelInvoker(PcscBridgeExpanderApp.PcscBridgeExpander exp);
        /// <summary>
        /// Can be called from any thread: off the UI thread it reposts itself with BeginInvoke and
        /// returns at once, so the expander is added to pStatic asynchronously.
        /// </summary>
        private void AddExpanderInPanel(PcscBridgeExpanderApp.PcscBridgeExpander exp)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new AddExpanderInPanelInvoker(AddExpanderInPanel), new object[] { exp });
                return;
            }

            pStatic.Controls.Add(exp);
        }

        private void PcscBridgeConfigForm_Resize(object sender, EventArgs e)
        {
            // Each expander is redrawn after a resize; every control in the dictionary was given
            // an hExpander by AddDriverEntry.
            foreach (KeyValuePair<int, PcscBridgeInstanceControl> kvp in installedDriverControls)
            {
                kvp.Value.hExpander.Redraw();
            }
        }
    }
}

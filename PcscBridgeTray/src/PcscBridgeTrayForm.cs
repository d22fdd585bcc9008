/*
 * Runs a borderless tray form that shows a splash image, checks the bridge licence, starts every
 * PC/SC Bridge engine once shown and offers a notify-icon menu for status, configuration, licence,
 * about and exit. Shutdown goes through one path: the Exit item, a failed licence check, or
 * anything else that signals the stop event wakes a background thread, which closes the form on
 * the UI thread; FormClosing then stops the running engines unless the VeldaNixPcscBridge service
 * is running. Engines are suspended and resumed on system power events. Without a valid licence, a
 * one-shot timer stops the engines after ten minutes and asks for a licence, restarting them if
 * one is entered.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using System.ServiceProcess;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;

using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Forms;
using static VeldaNix.PCSC.Bridge.Library;
using License = VeldaNix.PCSC.Bridge.License;

namespace PcscBridgeTray
{
    public partial class PcscBridgeTrayForm : Form
    {
        static readonly string DefaultTitle = T._("VeldaNix PC/SC Bridge");
        /// <summary>
        /// Caption for this form's message boxes. ValidateLicense replaces it with the default
        /// title plus an "Open" or "Evaluation" tag, so dialogs shown before that call use the
        /// plain default.
        /// </summary>
        string Title = PcscBridgeTrayForm.DefaultTitle;
        private Logger logger = new Logger(Program.logger, typeof(PcscBridgeTrayForm).FullName);
        /// <summary>
        /// Signalled to request shutdown. Shared by the constructor, which starts the waiting
        /// thread only when it is non-null, by StopProc, which waits on it and releases it, and by
        /// the Exit item and Load, which set it.
        /// </summary>
        private EventWaitHandle stopEvent;
        private Thread stopThread;
        private BridgeConfig config;
        private string configExePath;
        private bool quiet;
        private bool admin;
        private bool show_splash;
        /// <summary>
        /// Set only by ValidateLicense. Evaluation mode (NoLicense) leaves both flags false, and
        /// licenseOpen is true only for a full licence.
        /// </summary>
        bool licenseValid;
        bool licenseOpen;

        /// <summary>
        /// In seconds. NotifyUser multiplies it by 1000 when a caller passes a timeout of 0.
        /// </summary>
        public int DefaultNotificationTime = 5;

        public PcscBridgeTrayForm(bool admin, BridgeConfig config, EventWaitHandle stopEvent, bool quiet)
        {
            InitializeComponent();
            this.lbLibraryVersion.Text = ModuleInfo.LongVersion;

            this.admin = admin;
            this.config = config;
            this.stopEvent = stopEvent;
            this.quiet = quiet;

            // With no stop event there is no waiting thread, so nothing in this class closes the
            // form through StopProc.
            if (stopEvent != null)
            {
                stopThread = new Thread(StopProc);
                stopThread.Start();
            }


            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            notifyIcon.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            // The splash stays hidden when it is turned off from the command line or in
            // configuration; show_splash is read in Load to pick the hide delay.
            if (quiet)
            {
                logger.debug("Splash screen disabled by command line");
            }
            else if (config.DisableSplashScreen)
            {
                logger.debug("Splash screen disabled by configuration");
            }
            else
            {
                show_splash = true;
            }

            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        #region Background thread that waits for stop order

        /// <summary>
        /// Runs on a worker thread and blocks until the stop event is set. Close must run on the UI
        /// thread, so it is marshalled with Invoke; any exception, such as one from a form that is
        /// already gone, is swallowed so the thread always ends.
        /// </summary>
        private void StopProc()
        {
            logger.debug("Background thread is now waiting for stop event...");
            stopEvent.WaitOne();

            logger.info("Stop event catched!");
            stopEvent.Close();
            stopEvent = null;

            logger.trace("Closing the tray");
            try
            {
                this.Invoke(new Action(() =>
                {
                    Close();
                }));
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// On resume or suspend, only engines that are currently running are resumed or suspended;
        /// status-change events are only logged.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    logger.info("Power mode changed -> Resume");
                    ResumeAllInstances();
                    break;

                case PowerModes.Suspend:
                    logger.trace("Power mode changed -> Suspend");
                    SuspendAllInstances();
                    break;

                case PowerModes.StatusChange:
                    logger.trace("PowerModes.StatusChange event {0}", e.ToString());
                    break;
            }

            logger.trace("{0}", e.Mode);
        }

        /// <summary>
        /// A timeout of -1 shows a modal message box; any other value shows a balloon tip for that
        /// many seconds, with 0 meaning DefaultNotificationTime, so 0 gives 5 × 1000 = 5000 ms. The
        /// icon name is matched case-insensitively ("Warning" and "warning" both match), and any
        /// other name gives no icon. Because ToLower is called on it, icon must not be null.
        /// </summary>
        public void NotifyUser(int timeout, string title, string text, string icon)
        {
            Logger.Trace("User notification (title={0}, text={1}, icon={2}, timeout={3})", title, text, icon, timeout);

            if (String.IsNullOrEmpty(title))
            {
                title = Title;
            }

            if (timeout == -1)
            {
                MessageBoxIcon msgBoxicon;
                switch (icon.ToLower())
                {
                    case "info":
                        msgBoxicon = MessageBoxIcon.Asterisk;
                        break;
                    case "warning":
                        msgBoxicon = MessageBoxIcon.Exclamation;
                        break;
                    case "error":
                        msgBoxicon = MessageBoxIcon.Error;
                        break;
                    default:
                        msgBoxicon = MessageBoxIcon.None;
                        break;
                }
                MessageBox.Show(this, text, title, MessageBoxButtons.OK, msgBoxicon, MessageBoxDefaultButton.Button1);
            }
            else
            {
                ToolTipIcon tipIcon;
                switch (icon.ToLower())
                {
                    case "info":
                        tipIcon = ToolTipIcon.Info;
                        break;
                    case "warning":
                        tipIcon = ToolTipIcon.Warning;
                        break;
                    case "error":
                        tipIcon = ToolTipIcon.Error;
                        break;
                    default:
                        tipIcon = ToolTipIcon.None;
                        break;
                }
                if (timeout == 0)
                {
                    timeout = DefaultNotificationTime;
                }
                notifyIcon.ShowBalloonTip(1000 * timeout, title, text, tipIcon);
            }
        }

        #region Actions on menus

        private void miStatus_Click(object sender, EventArgs e)
        {
            PcscBridgeStatusForm.DoShowDetached();
        }

        private void miAbout_Click(object sender, EventArgs e)
        {
            AboutForm.DoShowDetached();
        }

        private void miClose_Click(object sender, EventArgs e)
        {
            // The confirmation defaults to No (Button2), so pressing Enter does not exit. The tray
            // closes only after a Yes, through StopProc.
            if (!config.DisableExitConfirm)
            {
                if (MessageBox.Show(this, T._("Exiting VeldaNix PC/SC Bridge tray with prevent all the applications to access the corresponding PC/SC readers. Are you sure you want to exit?"),
                                    Title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            logger.trace("Setting close event...");
            stopEvent.Set();
        }

        /// <summary>
        /// One-shot: the timer is disabled before hiding so the form is hidden once. Load sets its
        /// delay, which is 10 ms when the form was moved off-screen and 3000 ms when the splash is
        /// shown.
        /// </summary>
        private void timerHide_Tick(object sender, EventArgs e)
        {
            timerHide.Enabled = false;
            Hide();
        }

        /// <summary>
        /// Returns false only for Invalid and Corrupt, after optionally showing an error box.
        /// NoLicense returns true with licenseValid false, so callers that need a usable licence
        /// must also test licenseValid. Any verify result not handled in the switch also returns
        /// true.
        /// </summary>
        private bool ValidateLicense(bool showMessage)
        {
            licenseValid = false;
            licenseOpen = false;

            string msg;

            License.VerifyE validity = License.Verify(config, out msg);

            switch (validity)
            {
                case License.VerifyE.FreeLicense:
                    lbLicense.Text = "";
                    Title = DefaultTitle;
                    licenseValid = true;
                    licenseOpen = false;
                    break;

                case License.VerifyE.FullLicense:
                    Title = String.Format("{0} [{1}]", DefaultTitle, T._("Open"));
                    licenseValid = true;
                    licenseOpen = true;
                    lbLicense.Text = T._("Open edition");
                    break;

                case License.VerifyE.NoLicense:
                    Title = String.Format("{0} [{1}]", DefaultTitle, T._("Evaluation"));
                    lbLicense.Text = T._("EVALUATION - NO LICENSE");
                    break;

                case License.VerifyE.Invalid:
                    lbLicense.Text = T._("BAD LICENSE");
                    if (showMessage)
                    {
                        // Repaints first so the new licence label is visible behind the modal box,
                        // which blocks painting until it is dismissed.
                        Refresh();
                        MessageBox.Show(this,
                            T._("An invalid license has been found.") + "\n" +
                            T._("Error message is: \"{0}\"", msg) + "\n" +
                            T._("Please respect the licenses statement and get a valid license from VeldaNix."),
                            Title, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    return false;

                case License.VerifyE.Corrupt:
                    lbLicense.Text = T._("UNSUPPORTED LICENSE LIBRARY");
                    if (showMessage)
                    {
                        Refresh();
                        MessageBox.Show(this,
                            T._("The license Library is corrupt.") + "\n" +
                            T._("Error message is: \"{0}\"", msg) + "\n" +
                            T._("Please respect the licenses statement and get a valid license from VeldaNix."),
                            Title, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Appends the licence state to the form text. For example, an empty TrayTitle with an open
        /// licence gives "VeldaNix PC/SC Bridge [Open]".
        /// </summary>
        private void SetTitle()
        {
            string title = config.TrayTitle;

            if (String.IsNullOrEmpty(title))
                title = DefaultTitle;

            // Invalid and Corrupt licences never reach this in Load, which stops first, so
            // "Unlicensed" is what evaluation mode shows in the form text.
            if (licenseValid)
            {
                if (licenseOpen)
                {
                    title = title + String.Format(" [{0}]", T._("Open"));
                }
                else
                {
                    title = title + String.Format(" [{0}]", T._("Free"));
                }
            }
            else
            {
                title = title + String.Format(" [{0}]", T._("Unlicensed"));
            }

            Text = title;
        }

        #endregion

        private void PcscBridgeTrayForm_Load(object sender, EventArgs e)
        {
            string provider = config.ApplicationProvider;
            // The provider label stays empty for "veldanix" in any letter case.
            if (String.IsNullOrEmpty(provider) || (provider.ToLower() == "veldanix"))
            {
                lbProvidedBy.Text = "";
            }
            else
            {
                lbProvidedBy.Text = provider;
            }

            // An invalid or corrupt licence signals shutdown and skips the remaining setup; the
            // form then closes through StopProc.
            if (!ValidateLicense(true))
            {
                logger.fatal("License is invalid -- exiting");
                stopEvent.Set();
                return;
            }
            SetTitle();

            bool allowMenuConfig = true;
            bool allowMenuExit = true;


            // The two DisableXxxIfNotAdmin settings apply only in user mode; an admin always keeps
            // both menus, unless the configuration tool is missing.
            if (admin)
            {
                logger.trace("Admin mode");
            }
            else
            {
                logger.trace("User mode");

                if (config.DisableConfigIfNotAdmin)
                {
                    allowMenuConfig = false;
                }

                if (config.DisableExitIfNotAdmin)
                {
                    allowMenuExit = false;
                }
            }

            if (licenseValid)
            {
                logger.trace("License menu is hidden");
                this.miLicense.Visible = false;
            }
            else
            {
                logger.trace("License menu is visible");
                this.miLicense.Visible = true;
            }

            // The configuration item can only be enabled when this executable exists next to the
            // application, because miConfiguration_Click launches this exact path.
            configExePath = Path.Combine(AppInfo.ExecutionDirectory, "PcscBridgeConfig.exe");
            if (!File.Exists(configExePath))
            {
                logger.warning("{0} not found", configExePath);
                allowMenuConfig = false;
            }
            else
            {
                logger.debug("{0} found", configExePath);
            }

            if (!allowMenuConfig)
            {
                logger.trace("Disabling config menu");
                miConfiguration.Enabled = false;
            }
            else
            {
                logger.trace("Enabling config menu");
                miConfiguration.Enabled = true;
            }

            if (!allowMenuExit)
            {
                logger.trace("Disabling exit menu");
                miClose.Enabled = false;
            }
            else
            {
                logger.trace("Enabling exit menu");

                this.miClose.Enabled = true;
            }

            // With a valid licence and no splash, the form is placed 10 pixels beyond the top-left
            // screen edge and hidden after 10 ms, so it never appears. Otherwise it stays visible
            // for 3 seconds, so evaluation mode always shows the splash.
            if (licenseValid && !show_splash)
            {
                Top = 0 - 10 - Height;
                Left = 0 - 10 - Width;
                timerHide.Interval = 10;
            }
            else
            {
                timerHide.Interval = 3000;
            }

            if (!licenseValid)
            {
                logger.info("No license -- Execution will stop after {0} minutes", 10);
                // 10 × 60 × 1000 = 600000 ms, matching the ten minutes that are logged.
                timerLicense.Interval = 10 * 60 * 1000;
                timerLicense.Enabled = true;
            }
        }

        /// <summary>
        /// Starting the engines here rather than in Load means a failure box appears over the
        /// splash form once it is displayed.
        /// </summary>
        private void PcscBridgeTrayForm_Shown(object sender, EventArgs e)
        {
            logger.info("Starting all instances");
            if (!PcscBridgeInvoker.Execute("start --all", false))
            {
                logger.error("Failed to start all instances");
                MessageBox.Show(this,
                                T._("The application has been unable to start the PC/SC Bridge engines. The PC/SC reader will not be available until the problem is fixed."),
                                Title, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            else
            {
                logger.trace("Start OK");
            }
        }

        #region Calls to BridgeEngine library

        /// <summary>
        /// The three loops below share one pattern: enumerate drivers in LocalSystem mode (a null
        /// list does nothing), skip instances that are not running, and log a failure without
        /// stopping the loop.
        /// </summary>
        private void SuspendAllInstances()
        {
            logger.info("Suspending all instances");
            var list = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.LocalSystem);
            if (list != null)
            {
                foreach (var desc in list)
                {
                    if (BridgeEngine.IsRunning(desc.InstanceNumber))
                    {
                        logger.trace("Suspending instance {0}", desc.InstanceNumber);
                        if (!BridgeEngine.Suspend(desc.InstanceNumber))
                        {
                            logger.error("Failed to suspend instance {0}", desc.InstanceNumber);
                        }
                    }
                }
            }
        }

        private void ResumeAllInstances()
        {
            logger.info("Resuming all instances");
            var list = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.LocalSystem);
            if (list != null)
            {
                foreach (var desc in list)
                {
                    if (BridgeEngine.IsRunning(desc.InstanceNumber))
                    {
                        logger.trace("Resuming instance {0}", desc.InstanceNumber);
                        if (!BridgeEngine.Resume(desc.InstanceNumber))
                        {
                            logger.error("Failed to resume instance {0}", desc.InstanceNumber);
                        }
                    }
                }
            }
        }

        private void StopAllInstances()
        {
            logger.info("Stopping all instances");
            var list = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.LocalSystem);
            if (list != null)
            {
                foreach (var desc in list)
                {
                    if (BridgeEngine.IsRunning(desc.InstanceNumber))
                    {
                        logger.trace("Stopping instance {0}", desc.InstanceNumber);
                        if (!BridgeEngine.Stop(desc.InstanceNumber))
                        {
                            logger.error("Failed to stop instance {0}", desc.InstanceNumber);
                        }
                    }
                }
            }
        }
        #endregion

        private void PcscBridgeTrayForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            logger.trace("Closing...");

            // Stays false if the service lookup throws for any reason, so in that case the engines
            // are stopped as if no service existed.
            bool svc_pcsc_bridge_is_running = false;

            try
            {
                var svc = new ServiceController("VeldaNixPcscBridge");
                var status = svc.Status;
                logger.debug("Status of service {0} is: {1}", "VeldaNixPcscBridge", status.ToString());
                svc_pcsc_bridge_is_running = (status == ServiceControllerStatus.Running);
            }
            catch (Exception x)
            {
                if (x is System.InvalidOperationException)
                {
                    Logger.Debug("Service {0} not found", "VeldaNixPcscBridge");
                }
                else
                {
                    Logger.Warning("Exception {0} while trying to access service {1}", x.Message, "VeldaNixPcscBridge");
                }
            }

            // While the VeldaNixPcscBridge service is running, its engines are left to it. Only
            // without the service does the tray stop them on exit.
            if (!svc_pcsc_bridge_is_running)
            {
                StopAllInstances();
            }

            logger.trace("Done closing");
        }

        private void PcscBridgeTrayForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            logger.info("Closed");
            // Removes the tray icon now: under Mono the closed form is not disposed, and the icon's
            // finalizer would remove it after the display connection is gone, failing the exit.
            notifyIcon.Dispose();
        }

        /// <summary>
        /// One-shot: it is not re-enabled, so this runs once per Load. If a licence was added since
        /// Load, only the menu is hidden. Otherwise the engines are stopped, and they are restarted
        /// only if the licence dialog leaves a valid licence; if not, they stay stopped.
        /// </summary>
        private void timerLicense_Tick(object sender, EventArgs e)
        {
            timerLicense.Enabled = false;

            if (!licenseValid)
            {
                ValidateLicense(false);

                if (licenseValid)
                {
                    miLicense.Visible = false;
                    return;
                }
            }

            logger.info("No valid license -- stopping the bridge");
            PcscBridgeInvoker.Execute("stop --all", false);

            /* Open the license dialog */
            PcscBridgeLicenseForm frm = new PcscBridgeLicenseForm(config);
            frm.ShowDialog();

            /* Check license again, and restart the instances if operational now */
            if (ValidateLicense(false) && licenseValid)
            {
                miLicense.Visible = false;

                PcscBridgeInvoker.Execute("start --all", false);

                MessageBox.Show(this, T._("A valid license has been entered. The PC/SC Bridge engines are restarting."),
                                Title, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Does nothing once a valid licence is known. After a successful entry, the engines are
        /// stopped and started so they run under the new licence.
        /// </summary>
        private void miLicense_Click(object sender, EventArgs e)
        {
            if (licenseValid)
                return;

            /* Open the license dialog */
            PcscBridgeLicenseForm frm = new PcscBridgeLicenseForm(config);
            frm.ShowDialog();

            /* Check license again, and restart the instances if operational now */
            if (ValidateLicense(false) && licenseValid)
            {
                miLicense.Visible = false;

                PcscBridgeInvoker.Execute("stop --all", false);
                PcscBridgeInvoker.Execute("start --all", false);

                MessageBox.Show(this, T._("A valid license has been entered. The PC/SC Bridge engines are restarting."),
                                Title, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
        }

        private void miConfiguration_Click(object sender, EventArgs e)
        {
            // The path was checked for existence in Load, and the menu item is disabled when the
            // file is missing.
            PcscBridgeInvoker.Execute(configExePath, null, true);
        }

        /// <summary>
        /// The first run comes 5000 ms after start, as set in the designer, and later runs every
        /// 3600 × 1000 = 3600000 ms. The timer is disabled during the run and re-enabled after it,
        /// so each hour is counted from the end of the previous run.
        /// </summary>
        private void timerHouseKeeping_Tick(object sender, EventArgs e)
        {
            timerHouseKeeping.Enabled = false;

            VeldaNix.PCSC.Bridge.Utils.Tools.DirectoryHousekeeping(logger, config.LogDirectory, config.LogRotate);

            timerHouseKeeping.Interval = 3600 * 1000;
            timerHouseKeeping.Enabled = true;
        }

        private void contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            logger.trace("Menu is popping up!");
        }
    }
}

/*
 * Shows a BridgeConfig in an options dialog and writes each control change back into that object
 * at once, with no separate apply step. Load copies config values into the controls while the
 * loading flag is raised, so the change events it triggers do not write half-filled state back.
 * After load, every control event funnels into SaveState, which copies the controls into config
 * and then calls UpdateState to enable or grey out dependent controls. Closing is refused while
 * file logging is on and the chosen log directory does not exist.
 */
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Config;
using System;
using System.IO;
using System.Windows.Forms;

namespace PcscBridgeConfig
{
    public partial class PcscBridgeOptionsForm : Form
    {
        BridgeConfig config;
        bool serviceInstalled;
        /// <summary>
        /// Raised only for the span of the Load handler; SaveState returns early while it is true.
        /// </summary>
        bool loading;

        public PcscBridgeOptionsForm(BridgeConfig config, bool serviceInstalled)
        {
            InitializeComponent();
            this.config = config;
            this.serviceInstalled = serviceInstalled;
        }

        private void PcscBridgeOptionsForm_Load(object sender, EventArgs e)
        {
            Logger.Debug("Showing current config...");

            // Setting Checked or Value below raises the CheckedChanged and ValueChanged handlers;
            // without this flag each would run SaveState against controls not yet filled in.
            loading = true;

            Logger.Debug("\tDisableExitIfNotAdmin");
            cbDisableExitIfNotAdmin.Checked = config.DisableExitIfNotAdmin;
            Logger.Debug("\tDisableConfigIfNotAdmin");
            cbDisableConfigIfNotAdmin.Checked = config.DisableConfigIfNotAdmin;
            Logger.Debug("\tDisableSplashScreen");
            cbDisableSplashScreen.Checked = config.DisableSplashScreen;
            Logger.Debug("\tDisableExitConfirm");
            cbDisableExitConfirm.Checked = config.DisableExitConfirm;

            Logger.Debug("\tLogToFile");
            cbLogToFile.Checked = config.LogToFile;
            Logger.Debug("\tLogLevel");
            // The tests run from Debug downward: a level at or above Debug shows Debug, one at or
            // above Trace shows Trace, and anything lower falls through to Info.
            if (config.LogLevel >= Logger.Level.Debug)
                rbLogLevelDebug.Checked = true;
            else if (config.LogLevel >= Logger.Level.Trace)
                rbLogLevelTrace.Checked = true;
            else
                rbLogLevelInfo.Checked = true;
            Logger.Debug("\tLogDirectory");
            eLogDirectory.Text = config.LogDirectory;
            Logger.Debug("\tLogByProcess");
            cbLogByProcess.Checked = config.LogByProcess;
            Logger.Debug("\tLogByDate");
            cbLogByDate.Checked = config.LogByDate;
            Logger.Debug("\tLogRotate");
            // A rotation count of zero or less means rotation is off, and the spinner then keeps
            // its designer default of 30. A positive count must lie within the spinner's 1 to 999
            // range, because NumericUpDown throws ArgumentOutOfRangeException for a value outside
            // Minimum and Maximum.
            if (config.LogRotate > 0)
            {
                cbRotateLogs.Checked = true;
                udRotateLogs.Value = config.LogRotate;
            }
            else
            {
                cbRotateLogs.Checked = false;
            }

            Logger.Debug("\tLogToSyslog");
            cbSyslog.Checked = config.LogToSyslog;

            Logger.Debug("\tServiceEnabled");
            // An installed service forces the box on, even when config.ServiceEnabled is false.
            cbServiceEnabled.Checked = (config.ServiceEnabled || serviceInstalled);
            Logger.Debug("\tDynamicEnabled");
            cbDynamicEnabled.Checked = config.DynamicEnabled;

            // Runs before loading is cleared so the enabled states match the values just loaded.
            UpdateState();
            loading = false;
        }

        private void UpdateState()
        {
            Logger.Debug("Updating form state...");

            // Every file-logging control follows the LogToFile box; the rotation spinner and its
            // label also need the rotate box, so with logging on and rotation off only those two
            // are greyed.
            rbLogLevelDebug.Enabled = cbLogToFile.Checked;
            rbLogLevelTrace.Enabled = cbLogToFile.Checked;
            rbLogLevelInfo.Enabled = cbLogToFile.Checked;
            eLogDirectory.Enabled = cbLogToFile.Checked;
            btnLogBrowse.Enabled = cbLogToFile.Checked;
            cbLogByProcess.Enabled = cbLogToFile.Checked;
            cbLogByDate.Enabled = cbLogToFile.Checked;
            cbRotateLogs.Enabled = cbLogToFile.Checked;
            udRotateLogs.Enabled = cbLogToFile.Checked && cbRotateLogs.Checked;
            lbRotateDays.Enabled = cbLogToFile.Checked && cbRotateLogs.Checked;

            // The service box is locked once the service is installed, and the dynamic option is
            // offered only while the service box is checked.
            cbServiceEnabled.Enabled = !serviceInstalled;
            cbDynamicEnabled.Enabled = cbServiceEnabled.Checked;
        }

        private void SaveState()
        {
            if (loading)
                return;

            Logger.Debug("Saving updated config...");

            config.DisableExitIfNotAdmin = cbDisableExitIfNotAdmin.Checked;
            config.DisableConfigIfNotAdmin = cbDisableConfigIfNotAdmin.Checked;
            config.DisableSplashScreen = cbDisableSplashScreen.Checked;
            config.DisableExitConfirm = cbDisableExitConfirm.Checked;

            config.LogToFile = cbLogToFile.Checked;
            // With file logging off, level, directory, per-process, per-date and rotation settings
            // are left at their previous values rather than cleared.
            if (cbLogToFile.Checked)
            {
                if (rbLogLevelDebug.Checked)
                    config.LogLevel = Logger.Level.Debug;
                else if (rbLogLevelTrace.Checked)
                    config.LogLevel = Logger.Level.Trace;
                else
                    config.LogLevel = Logger.Level.Info;
                config.LogDirectory = eLogDirectory.Text;
                config.LogByProcess = cbLogByProcess.Checked;
                config.LogByDate = cbLogByDate.Checked;
                if (cbRotateLogs.Checked)
                {
                    config.LogRotate = (int)udRotateLogs.Value;
                }
                else
                {
                    // Zero is the value Load reads back as rotation switched off.
                    config.LogRotate = 0;
                }
            }

            config.LogToSyslog = cbSyslog.Checked;

            // This Enabled state stands for "service not installed". DynamicEnabled is written
            // only while the service box is checked (an installed service keeps it checked), so
            // unchecking the service keeps the stored dynamic value.
            if (cbServiceEnabled.Enabled)
            {
                config.ServiceEnabled = cbServiceEnabled.Checked;
            }
            if (cbServiceEnabled.Checked)
            {
                config.DynamicEnabled = cbDynamicEnabled.Checked;
            }

            // Re-run after every save so dependent controls follow the change just made.
            UpdateState();
        }

        private void cbDisableExitIfNotAdmin_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbDisableConfigIfNotAdmin_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbDisableSplashScreen_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbDisableExitConfirm_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbLogToFile_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        /// <summary>
        /// Switching radio buttons raises CheckedChanged on both the button being cleared and the
        /// one being set, so SaveState runs twice; the second run writes the same values.
        /// </summary>
        private void rbLogLevelInfo_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void rbLogLevelTrace_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void rbLogLevelDebug_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void btnLogBrowse_Click(object sender, EventArgs e)
        {
            // The text box is read-only, so this dialog is the only way to change the directory;
            // it opens on the current path.
            dialogSelectFolder.SelectedPath = eLogDirectory.Text;
            if (dialogSelectFolder.ShowDialog() == DialogResult.OK)
            {
                config.LogDirectory = dialogSelectFolder.SelectedPath;
                eLogDirectory.Text = dialogSelectFolder.SelectedPath;
            }
            // Runs even when the dialog is cancelled; it then rewrites the unchanged settings.
            SaveState();
        }

        private void cbLogByProcess_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbLogByDate_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbRotateLogs_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void udRotateLogs_ValueChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbSyslog_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbServiceEnabled_CheckedChanged(object sender, EventArgs e)
        {
            SaveState();
        }

        private void cbDynamicEnabled_CheckedChanged(object sender, EventArgs e)
        {
            // The warning appears only for a user turning the option on, not for a value restored
            // during load; its default button is the second one, No.
            if ((!loading) && cbDynamicEnabled.Checked)
            {
                if (MessageBox.Show(
                    this,
                    T._("Dynamic PC/SC Bridges are still experimental.")
                        + "\n" + T._("VeldaNix does not recommend using them right now (and more than that, it is likely that you don't need them at all).")
                        + "\n\n" + T._("Activate this feature anyway?"),
                    T._("This feature is experimental"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    // Clearing the box re-enters this handler with Checked false, which skips the
                    // prompt and runs SaveState.
                    cbDynamicEnabled.Checked = false;
                    // The nested SaveState does not write DynamicEnabled while the service box is
                    // unchecked, so it is cleared here as well.
                    config.DynamicEnabled = false;
                    // Returning here skips the outer SaveState, since the nested call has already
                    // saved.
                    return;
                }
            }

            SaveState();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, so the directory check below can still keep the form open.
            Close();
        }

        private void PcscBridgeOptionsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Logger.Debug("Closing?");
            // Reads config rather than the checkbox; they agree because SaveState writes LogToFile
            // on every change after load.
            if (config.LogToFile)
            {
                Logger.Debug("Log directory is {0}", config.LogDirectory);
                // Directory.Exists also returns false for an empty or null path, so an unset
                // directory blocks closing as well.
                if (!Directory.Exists(config.LogDirectory))
                {
                    Logger.Warning("Log directory {0} does not exist", config.LogDirectory);
                    MessageBox.Show(
                        this,
                        T._("The specified directory does not exist.")
                            + "\n" + T._("Please click \"Browse\" to select another directory."),
                        T._("Invalid directory"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    Logger.Debug("Do not close!");
                    // Cancelling the close keeps the dialog open until Browse picks an existing
                    // folder or file logging is switched off.
                    e.Cancel = true;
                    return;
                }
            }
            Logger.Debug("Actually closing");
        }
    }
}

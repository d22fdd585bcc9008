/*
 * Runs the last step of the add-device wizard for a static bridge: it installs the PC/SC Bridge
 * driver, fills in the instance configuration from the shared wizard data and starts the bridge,
 * showing each stage on a status label and a caption label. Appear stores the data and calls Run,
 * which resets the four stages (Install, Config, Start, Done) and starts RunProc on a worker
 * thread. RunProc takes the stages in order and reports through SetPending, SetSuccess and
 * SetError, which marshal onto the UI thread with Invoke, so each label update finishes before the
 * worker goes on. The run ends in Success or Failed, which re-enable the cancel button; Next and
 * Previous are always refused.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.LibCs.Windows.Forms;

using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Forms;

namespace PcscBridgeConfig.Wizards
{
    public partial class WizardInstallingStatic : Form, WizardChild
    {
        /// <summary>
        /// Shared wizard data, set by Appear; RunProc reads the reader, slot and link fields from
        /// it, and Success sets InstallationOk on it.
        /// </summary>
        private WizardAddDevice.Data Data;
        /// <summary>
        /// Parent wizard, set by WizardizeChild; Failed and Success use it to re-enable the cancel
        /// button, so WizardizeChild must run before the page is shown.
        /// </summary>
        private WizardParent Wizard;
        private WizardChild Next;

        /// <summary>
        /// Worker running RunProc; it stays null until Run starts it, and CancelClicked treats null
        /// as not installing.
        /// </summary>
        private Thread thread;

        public WizardInstallingStatic()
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
            return T._("Performing installation...");
        }

        /// <summary>
        /// Get the subtitle, that explain what is wanted in this wizard page
        /// </summary>
        public string GetSubtitle()
        {
            return T._("Please wait while the Wizard installs the new PC/SC Bridge driver, save its configuration, and activate the new Bridge.");
        }

        /// <summary>
        /// Enter this wizard child page
        /// </summary>
        public void Appear(object data)
        {
            // The cast throws if the wizard passes anything other than WizardAddDevice.Data; Run
            // needs Data set before it starts.
            Data = (WizardAddDevice.Data)data;
            Visible = true;
            // The installation starts as soon as the page is entered, since this page asks for no
            // input.
            Run();
        }

        /// <summary>
        /// Leave this wizard child page
        /// </summary>
        public void Disappear()
        {
            Visible = false;
        }

        /// <summary>
        /// The cancel button has been clicked
        /// </summary>
        /// <param name="accept">Tells whether the Wizard can be cancelled now</param>
        public void CancelClicked(ref WizardCancelAccept accept)
        {
            // This page refuses Cancel, Next and Previous while it installs. Failed and Success
            // re-enable the cancel button with the Cancel or Close caption, and from then on
            // Cancel is accepted.
            accept = ((thread != null) && thread.IsAlive && !Data.InstallationOk) ? WizardCancelAccept.Refuse : WizardCancelAccept.Accept;
        }

        /// <summary>
        /// The next button has been clicked
        /// </summary>
        /// <param name="accept">Change to false to keep in the current step of the wizard</param>
        public void NextClicked(ref bool accept)
        {
            // Always refused, so the wizard stays on this page; Failed and Success offer the
            // cancel button instead.
            accept = false;
        }

        /// <summary>
        /// The previous button has been clicked
        /// </summary>
        /// <param name="accept">Change to false to keep in the current step of the wizard</param>
        public void PreviousClicked(ref bool accept)
        {
            // Refused for the same reason: this page never lets the wizard go back.
            accept = false;
        }

        #endregion
        #region Installation steps

        /// <summary>
        /// Puts a stage in its waiting state: the status label gets a glyph in a symbol font, and
        /// the caption goes back to the form's regular font without a trailing "...". Label names
        /// are built from the step, so step must be Install, Config, Start or Done to match the
        /// designer's lbStatus and lbCaption labels.
        /// </summary>
        private void SetTodo(string step)
        {
            // From the worker thread, the method re-enters itself on the UI thread through Invoke,
            // which blocks the worker until the update is done, and then returns.
            if (InvokeRequired)
            {
                Invoke(new SetInvoker(SetTodo), new object[] { step });
                return;
            }

            string ctl_name_status;
            string ctl_name_caption;

            ctl_name_status = String.Format("lbStatus{0}", step);
            try
            {
                // Controls[name] yields null for an unknown name, so a bad step fails on the Font
                // assignment and lands in the catch, which only logs; the caption label is still
                // tried.
                Label lb = (Label)Controls[ctl_name_status];
                lb.Font = new Font("Wingdings 3", 12, FontStyle.Bold);
                lb.Text = "w";
            }
            catch
            {
                Logger.Error("No control named {0}", ctl_name_status);
            }

            ctl_name_caption = String.Format("lbCaption{0}", step);
            try
            {
                Label lb = (Label)Controls[ctl_name_caption];
                lb.Font = Font;
                // Undoes the suffix SetPending adds, e.g. "Copy..." back to "Copy"; a caption
                // without it is left as is.
                if (lb.Text.EndsWith("..."))
                {
                    lb.Text = lb.Text.Substring(0, lb.Text.Length - 3);
                }
            }
            catch
            {
                Logger.Error("No control named {0}", ctl_name_caption);
            }
        }

        /// <summary>
        /// Marks a stage as running: a different glyph in the same symbol font, and a bold caption
        /// ending in "...".
        /// </summary>
        private void SetPending(string step)
        {
            if (InvokeRequired)
            {
                Invoke(new SetInvoker(SetPending), new object[] { step });
                return;
            }

            string ctl_name_status;
            string ctl_name_caption;

            ctl_name_status = String.Format("lbStatus{0}", step);
            try
            {
                Label lb = (Label)Controls[ctl_name_status];
                lb.Font = new Font("Wingdings 3", 12, FontStyle.Bold);
                lb.Text = "u";
            }
            catch
            {
                Logger.Error("No control named {0}", ctl_name_status);
            }

            ctl_name_caption = String.Format("lbCaption{0}", step);
            try
            {
                Label lb = (Label)Controls[ctl_name_caption];
                lb.Font = new Font(Font, FontStyle.Bold);
                // The check keeps the suffix single if a stage is set pending twice: "Copy..."
                // stays "Copy..." instead of becoming "Copy......".
                if (!lb.Text.EndsWith("..."))
                {
                    lb.Text += "...";
                }
            }
            catch
            {
                Logger.Error("No control named {0}", ctl_name_caption);
            }
        }

        /// <summary>
        /// Marks a failed stage with a glyph in a second symbol font and a bold caption without the
        /// "...", so the failed stage stays highlighted.
        /// </summary>
        private void SetError(string step)
        {
            if (InvokeRequired)
            {
                Invoke(new SetInvoker(SetError), new object[] { step });
                return;
            }

            string ctl_name_status;
            string ctl_name_caption;

            ctl_name_status = String.Format("lbStatus{0}", step);
            try
            {
                Label lb = (Label)Controls[ctl_name_status];
                lb.Font = new Font("Webdings", 12, FontStyle.Bold);
                lb.Text = "r";
            }
            catch
            {
                Logger.Error("No control named {0}", ctl_name_status);
            }

            ctl_name_caption = String.Format("lbCaption{0}", step);
            try
            {
                Label lb = (Label)Controls[ctl_name_caption];
                lb.Font = new Font(Font, FontStyle.Bold);
                if (lb.Text.EndsWith("..."))
                {
                    lb.Text = lb.Text.Substring(0, lb.Text.Length - 3);
                }
            }
            catch
            {
                Logger.Error("No control named {0}", ctl_name_caption);
            }
        }

        /// <summary>
        /// Marks a finished stage with its own glyph and returns the caption to the regular font
        /// without the "...".
        /// </summary>
        private void SetSuccess(string step)
        {
            if (InvokeRequired)
            {
                Invoke(new SetInvoker(SetSuccess), new object[] { step });
                return;
            }

            string ctl_name_status;
            string ctl_name_caption;

            ctl_name_status = String.Format("lbStatus{0}", step);
            try
            {
                Label lb = (Label)Controls[ctl_name_status];
                lb.Font = new Font("Webdings", 12, FontStyle.Bold);
                lb.Text = "a";
            }
            catch
            {
                Logger.Error("No control named {0}", ctl_name_status);
            }

            ctl_name_caption = String.Format("lbCaption{0}", step);
            try
            {
                Label lb = (Label)Controls[ctl_name_caption];
                lb.Font = Font;
                if (lb.Text.EndsWith("..."))
                {
                    lb.Text = lb.Text.Substring(0, lb.Text.Length - 3);
                }
            }
            catch
            {
                Logger.Error("No control named {0}", ctl_name_caption);
            }
        }

        /// <summary>
        /// Delegate types used here to re-invoke these methods on the UI thread.
        /// </summary>
        public delegate void FailedInvoker();
        public delegate void SetInvoker(string step);
        public delegate void SuccessInvoker();

        /// <summary>
        /// Reports a failed run: shows a modal error box, then re-enables cancel with the Cancel
        /// caption. Because the worker reaches this through Invoke, it waits until the user closes
        /// the box.
        /// </summary>
        public void Failed()
        {
            if (InvokeRequired)
            {
                Invoke(new FailedInvoker(Failed));
                return;
            }

            MessageBox.Show(this, T._("The Wizard has been unable to install the PC/SC Bridge.") + "\n\n" +
                T._("Please try again, running the application in verbose mode to create a log and investigate the error."),
                T._("Bridge installation Failed"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);

            Wizard.EnableCancel(WizardCancelText.Cancel);
        }

        public void Success()
        {
            if (InvokeRequired)
            {
                Invoke(new SuccessInvoker(Success));
                return;
            }

            // InstallationOk is set before the button is re-enabled, so a click on the Close
            // caption is accepted even while the worker thread is still alive finishing
            // LeaveExclusive.
            Data.InstallationOk = true;
            SetSuccess("Done");
            Wizard.EnableCancel(WizardCancelText.Close);
        }

        /// <summary>
        /// Worker-thread body. On a failure it marks that stage as an error, calls Failed and
        /// returns, so the later stages keep their waiting state. Once EnterExclusive succeeds,
        /// every exit path calls LeaveExclusive.
        /// </summary>
        public void RunProc()
        {
            SetPending("Install");

            // Nothing has been entered when this fails, so this path has no LeaveExclusive.
            if (!DriverInstaller.EnterExclusive())
            {
                Logger.Error("Failed to prepare the installation of the PC/SC driver");
                SetError("Install");
                Failed();
                return;
            }
            // Set by Install; it keys both the instance configuration and the start command below.
            int instance;
            // The driver parameters subtree is created first: a machine where no driver was ever
            // installed does not have it yet.
            if (!DriverParameters.Prepare() || !DriverInstaller.Install(false, Data.ReaderName, Data.SlotNames, out instance))
            {
                Logger.Error("Failed to install the PC/SC driver, error {0}", DriverInstaller.LastError);
                // Released before Failed, so the exclusive section is free while the error box is
                // still open.
                DriverInstaller.LeaveExclusive();
                SetError("Install");
                Failed();
                return;
            }
            Logger.Info("Driver installed as instance {0}", instance);
            SetSuccess("Install");
            SetPending("Config");

            // Configuration for the new instance; LinkType is copied first because the branches
            // below read it back to choose which fields to fill.
            BridgeConfig.StaticInstanceConfig instanceConfig = BridgeConfig.StaticInstanceConfig.Create(instance);
            instanceConfig.LinkType = Data.LinkType;

            // Link types are matched by case-insensitive substring, so one value can hit several
            // branches. A type containing "tcp" and "client" sets Server and TcpPort. A TCP type
            // without "client" sets only TcpPort and whether it listens beyond this computer.
            if (instanceConfig.LinkType.ToLower().Contains("tcp"))
            {
                if (instanceConfig.LinkType.ToLower().Contains("client"))
                {
                    instanceConfig.Server = Data.Server;
                }
                instanceConfig.TcpPort = Data.TcpPort;
                instanceConfig.TcpServerOpen = Data.ServerOpen;
            }

            if (instanceConfig.LinkType.ToLower().Contains("pipe"))
            {
                // Pipe links take both the pipe name and the server.
                instanceConfig.PipeName = Data.PipeName;
                instanceConfig.Server = Data.Server;
            }

            // A BLE link takes the server only when its type also contains "client".
            if (instanceConfig.LinkType.ToLower().Contains("ble") && instanceConfig.LinkType.ToLower().Contains("client"))
            {
                instanceConfig.Server = Data.Server;
            }
            // The Config stage has no failure branch: it is marked done once the fields are
            // assigned.
            SetSuccess("Config");
            SetPending("Start");

            // For instance 2 the arguments are "start --instance=2  --verbose=6".
            if (!PcscBridgeInvoker.Execute(String.Format("start --instance={0}  --verbose=6", instance), false))
            {
                Logger.Error("Failed to start the PC/SC Bridge {0}", instance);
                DriverInstaller.LeaveExclusive();
                SetError("Start");
                Failed();
                return;
            }
            SetSuccess("Start");
            // Done is set pending and then successful at once; Success marks it again on the UI
            // thread.
            SetPending("Done");
            SetSuccess("Done");
            Success();
            // Released after Success, so the Close caption may already be shown while the
            // exclusive section is still held.
            DriverInstaller.LeaveExclusive();
        }

        /// <summary>
        /// Called on the UI thread from Appear. DeviceOk is cleared and all four stages are reset,
        /// so a page entered again starts clean. The worker is started only after the reset, so
        /// none of its label updates can race it.
        /// </summary>
        public void Run()
        {
            Data.DeviceOk = false;

            SetTodo("Install");
            SetTodo("Config");
            SetTodo("Start");
            SetTodo("Done");

            thread = new Thread(new ThreadStart(RunProc));
            thread.Start();
        }

        #endregion

    }
}

/*
 * Probes a Bluetooth device as one page of a wizard, showing a status glyph and a caption for each
 * probe step. Run resets the step labels, locks the wizard navigation and starts RunProc on a new
 * thread. RunProc connects, checks the GATT profile, reads the software version and descriptors,
 * then hands the link to BridgeEngine.ProbeDevice. Progress, Failed and Success are called from
 * that thread and re-run themselves on the UI thread through Invoke. Progress records lastStep so
 * Failed can mark the step that broke. On success the device metadata goes into the shared wizard
 * Data and the wizard advances; on failure navigation and the retry button come back.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC.Bridge;
using static VeldaNix.PCSC.Bridge.BridgeEngine;
using VeldaNix.PCSC.Bridge.Link;
using VeldaNix.Bluetooth;

namespace PcscBridgeConfig.Wizards
{
    public partial class WizardBluetoothQuery : Form, WizardChild
    {
        /// <summary>
        /// Wizard state shared with the other pages; set on each Appear, read by RunProc for the
        /// server, and filled in by Success.
        /// </summary>
        private WizardAddDevice.Data Data;
        /// <summary>
        /// Parent wizard whose buttons this page enables and disables; it must be set through
        /// WizardizeChild before Appear, Run, Failed or Success use it.
        /// </summary>
        private WizardParent Wizard;
        private WizardChild Next;


        public WizardBluetoothQuery()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps the parent so later calls can drive its Previous, Next and Cancel buttons, then
        /// lets the parent host this form.
        /// </summary>
        public void WizardizeChild(WizardParent Wizard)
        {
            this.Wizard = Wizard;
            Wizard.WizardizeChildForm(this);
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
            return T._("Contacting the target device...");
        }

        public string GetSubtitle()
        {
            return T._("Please wait while the Wizard contacts the target device to validate the communication and to retrieve its information.");
        }

        /// <summary>
        /// Data.DeviceOk decides whether the probe runs again: true keeps the earlier result and
        /// only restores navigation and the retry button, false starts a fresh probe at once.
        /// </summary>
        public void Appear(Object data)
        {
            Data = (WizardAddDevice.Data)data;

            this.Visible = true;

            if (Data.DeviceOk)
            {
                /*
                 * We (probably) comes back from the last page of the wizard, the device description
                 * has been validated before: no need to run the probe again
                 */
                Wizard.EnablePrevious();
                Wizard.EnableCancel(WizardCancelText.Cancel);
                btnRetry.Visible = true;
            }
            else
            {
                /*
                 * Start probing the target device
                 */
                Logger.Trace("Running probe...");
                this.Run();
            }
        }

        public void Disappear()
        {
            this.Visible = false;
        }

        /// <summary>
        /// Cancel is accepted whenever offered; Run disables it while a probe is in flight.
        /// </summary>
        public void CancelClicked(ref WizardCancelAccept accept)
        {
            accept = WizardCancelAccept.Accept;
        }

        public void NextClicked(ref bool accept)
        {
            accept = true;
        }

        /// <summary>
        /// Clearing DeviceOk makes the next Appear of this page run the probe again instead of
        /// reusing the old result.
        /// </summary>
        public void PreviousClicked(ref bool accept)
        {
            Data.DeviceOk = false;
            accept = true;
        }

        /// <summary>
        /// Resets one step to its not-yet-run look: the status label is found by the name
        /// "lbStatus" plus the enum name, and the caption loses any trailing "..." and bold. A step
        /// with no matching label makes Controls return null, and the resulting exception is caught
        /// and logged, so every enum value can be passed safely.
        /// </summary>
        private void SetTodo(ProbeProgressStep step)
        {
            String controlName = String.Format("lbStatus{0}", step.ToString());
            try {
                Label ctrlStatus = (Label)Controls[controlName];
                ctrlStatus.Font = new Font("Wingdings 3", 12, FontStyle.Bold);
                ctrlStatus.Text = "w";
            }
            catch {
                Logger.Error("No control named {0}", controlName);
            }
            
            controlName = String.Format("lbCaption{0}", step.ToString());
            try {
                Label ctrlCaption = (Label)Controls[controlName];
                ctrlCaption.Font = this.Font;
                if (ctrlCaption.Text.EndsWith("..."))
                    ctrlCaption.Text = ctrlCaption.Text.Substring(0, ctrlCaption.Text.Length - 3);
            } catch {
                Logger.Error("No control named {0}", controlName);
            }
        }

        /// <summary>
        /// Marks a step as running: a bold caption with "..." appended once, so calling it twice
        /// for the same step does not add a second ellipsis.
        /// </summary>
        private void SetPending(ProbeProgressStep step)
        {
            String controlName = String.Format("lbStatus{0}", step.ToString());
            try {
                Label ctrlStatus = (Label)Controls[controlName];
                ctrlStatus.Font = new Font("Wingdings 3", 12, FontStyle.Bold);
                ctrlStatus.Text = "u";
            } catch {
                Logger.Error("No control named {0}", controlName);
            }

            controlName = String.Format("lbCaption{0}", step.ToString());
            try {
                Label ctrlCaption = (Label)Controls[controlName];
                ctrlCaption.Font = new Font(this.Font, FontStyle.Bold);
                if (!ctrlCaption.Text.EndsWith("..."))
                    ctrlCaption.Text = ctrlCaption.Text + "...";
            } catch {
                Logger.Error("No control named {0}", controlName);
            }
        }

        /// <summary>
        /// Marks a step as failed: the status glyph switches to the Webdings font and the caption
        /// stays bold but drops its "...".
        /// </summary>
        private void SetError(ProbeProgressStep step)
        {
            String controlName = String.Format("lbStatus{0}", step.ToString());
            try {
                Label ctrlStatus = (Label)Controls[controlName];
                ctrlStatus.Font = new Font("Webdings", 12, FontStyle.Bold);
                ctrlStatus.Text = "r";
            }
            catch {
                Logger.Error("No control named {0}", controlName);
            }

            controlName = String.Format("lbCaption{0}", step.ToString());
            try {
                Label ctrlCaption = (Label)Controls[controlName];
                ctrlCaption.Font = new Font(this.Font, FontStyle.Bold);
                if (ctrlCaption.Text.EndsWith("..."))
                    ctrlCaption.Text = ctrlCaption.Text.Substring(0, ctrlCaption.Text.Length - 3);
            } catch {
                Logger.Error("No control named {0}", controlName);
            }
        }

        /// <summary>
        /// Same as SetTodo except for the status glyph, so a finished step shows its result in the
        /// normal caption font.
        /// </summary>
        private void SetSuccess(ProbeProgressStep step)
        {
            String controlName = String.Format("lbStatus{0}", step.ToString());
            try {
                Label ctrlStatus = (Label)Controls[controlName];
                ctrlStatus.Font = new Font("Webdings", 12, FontStyle.Bold);
                ctrlStatus.Text = "a";
            } catch {
                Logger.Error("No control named {0}", controlName);
            }

            controlName = String.Format("lbCaption{0}", step.ToString());
            try {
                Label ctrlCaption = (Label)Controls[controlName];
                ctrlCaption.Font = this.Font;
                if (ctrlCaption.Text.EndsWith("..."))
                    ctrlCaption.Text = ctrlCaption.Text.Substring(0, ctrlCaption.Text.Length - 3);
            } catch {
                Logger.Error("No control named {0}", controlName);
            }
        }

        /// <summary>
        /// Used as the ProbeProgressCallback for RunProc and BridgeEngine.ProbeDevice. When called
        /// off the UI thread, Invoke blocks the worker until the UI thread has run this method,
        /// then returns true whatever that inner call returned.
        /// </summary>
        public bool Progress(ProbeProgressStep step)
        {
            // A closed wizard has disposed this page: the probe then ends unreported.
            if (IsDisposed)
                return false;
            if (this.InvokeRequired)
            {
                this.Invoke(new ProbeProgressCallback(Progress), step);
                return true;
            }

            // Marks the enum value just before step as done, not necessarily the step last
            // reported. For example, Progress(Connect) marks nothing before it, since nothing
            // precedes Connect here.
            if (step > ProbeProgressStep.Connect)
                SetSuccess(step - 1);
            SetPending(step);
            // Read by Failed to know which step to mark as failed.
            this.lastStep = step;
            return true;
        }

        public delegate void FailedInvoker(String problem, String solution);

        /// <summary>
        /// Reached from the worker thread on any probe failure; marshalled to the UI thread like
        /// Progress.
        /// </summary>
        public void Failed(String problem, String solution)
        {
            if (IsDisposed)
                return;
            if (this.InvokeRequired)
            {
                this.Invoke(new FailedInvoker(Failed), problem, solution);
                return;
            }

            SetError(lastStep);

            // Only a failure while lastStep is ReadMetaData reveals the option to ignore the ping
            // error.
            if (lastStep == ProbeProgressStep.ReadMetaData)
                // it's possible to ignore the error
                cbIgnorePingError.Visible = true;

            // The message box is modal, so the navigation buttons and retry are restored only
            // after the user closes it.
            MessageBox.Show(this, problem+"\n\n"+solution, T._("Device installation is not possible"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            Wizard.EnableCancel(WizardCancelText.Cancel);
            Wizard.EnablePrevious();
            Wizard.DisableNext();
            btnRetry.Visible = true;
        }

        public delegate void SuccessInvoker(DeviceMetaData deviceMetaData);

        /// <summary>
        /// Finishes the probe: marks the Success step, logs the metadata, stores it in Data and
        /// moves the wizard to the next page.
        /// </summary>
        public void Success(DeviceMetaData deviceMetaData)
        {
            if (IsDisposed)
                return;
            if (this.InvokeRequired)
            {
                this.Invoke(new SuccessInvoker(Success), deviceMetaData);
                return;
            }

            SetSuccess(ProbeProgressStep.Success);

            Logger.Info("Connection to device is OK");

            Logger.Info("\tVendorName={0}", deviceMetaData.VendorName);
            Logger.Info("\tProductName={0}", deviceMetaData.ProductName);
            Logger.Info("\tSerialNumber={0}", deviceMetaData.SerialNumber);
            Logger.Info("\tFirmwareVersion={0}", deviceMetaData.FirmwareVersion);
            Logger.Info("\tSlotCount={0}", deviceMetaData.SlotCount);
            // Reads SlotNames by index up to SlotCount, so SlotNames needs at least SlotCount
            // entries.
            for (int i = 0; i < deviceMetaData.SlotCount; i++)
                Logger.Info("\tSlotName{0}={1}", i, deviceMetaData.SlotNames[i]);

            Data.DeviceMetaData = deviceMetaData;
            // The reader name is the vendor and product names joined by one space.
            Data.ReaderName = deviceMetaData.VendorName + " " + deviceMetaData.ProductName;
            Data.SlotNames = deviceMetaData.SlotNames;
            // Setting DeviceOk lets Appear skip the probe if the user comes back to this page.
            Data.DeviceOk = true;

            Wizard.EnableCancel(WizardCancelText.Cancel);
            Wizard.EnablePrevious();
            Wizard.EnableNext(WizardNextText.Next);
            Wizard.GotoNext();
        }

        /*
         * Thread procedure
         */
        private Thread thread;
        private ProbeProgressStep lastStep;
        /// <summary>
        /// Runs on the worker thread started by Run. Each check that fails reports through Failed
        /// and returns, so later steps run only when all earlier ones pass; the link is
        /// disconnected on the failures after the connection was made.
        /// </summary>
        public void RunProc()
        {
            this.Progress(ProbeProgressStep.Connect);
            BridgeLink.BleClient BLE = new BridgeLink.BleClient(Data.Server, null);
            // The timeout value 1000 is passed straight to BleClient.Connect.
            if (!BLE.Connect(1000))
            {
                this.Failed(T._("Failed to connect to bluetooth device {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device."));
                return;
            }

            Logger.Info("Connection OK, check Gatt's profile");
            this.Progress(ProbeProgressStep.ReadMetaData);
            if (!BLE.VerifyGattProfile())
            {
                BLE.Disconnect();
                this.Failed(T._("Failed to read Gatt's service {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device."));
                return;
            }
            else
            {
                Logger.Info("Gatt OK, trying read firmware version {0}", Data.Server);
                this.Progress(ProbeProgressStep.VerifyDescriptors);
                if (!BLE.ReadSoftwareVersion())
                {
                    BLE.Disconnect();
                    this.Failed(T._("Failed to read Software version {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device."));
                    return;
                }
            }
            if (!BLE.GetDescriptors())
            {
                BLE.Disconnect();
                this.Failed(T._("Failed to read Software version {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device."));
                return;
            }
            DeviceMetaData deviceMetaData;

            // Passing Progress lets the engine report its own steps on this page; deviceMetaData
            // is used only when the probe returns true.
            if (!BridgeEngine.ProbeDevice(BLE, out deviceMetaData, this.Progress))
            {
                Logger.Info("Device is not acceptable");
                this.Failed(T._("Failed to validate host {0}.", Data.Server),
                        T._("The device does not seem to be configured correctly, or is not running a supported firmware. Please check the configuration and upgrade the firmware is needed."));
                return;
            }

            Logger.Info("Device is OK");

            this.Success(deviceMetaData);
        }

        /// <summary>
        /// Also the Retry handler. Hiding Retry and disabling Previous, Next and Cancel keeps the
        /// user from starting a second probe or leaving the page until Failed or Success re-enables
        /// them.
        /// </summary>
        public void Run()
        {

            // Cleared first so an interrupted or failed probe never leaves an earlier success in
            // place.
            Data.DeviceOk = false;

            btnRetry.Visible = false;
            Wizard.DisablePrevious();
            Wizard.DisableNext();
            Wizard.DisableCancel();

            // Walks every enum value from Connect to Success by incrementing, resetting each
            // step's labels before the new thread reports any progress.
            for (ProbeProgressStep step = ProbeProgressStep.Connect; step <= ProbeProgressStep.Success; step += 1)
                SetTodo(step);
            // A new thread is created on each run and replaces the previous reference.
            thread = new Thread(new ThreadStart(RunProc));
            thread.Start();
        }

        private void btnRetry_Click(object sender, EventArgs e)
        {
            Run();
        }

    }
}

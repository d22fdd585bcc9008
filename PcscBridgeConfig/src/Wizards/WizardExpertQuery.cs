/*
 * Runs the probe page of the add-device wizard. It relabels the first stage captions for the
 * chosen link type, then starts RunProc on a background thread that opens a pipe or TCP link and
 * hands it to ProbeDevice. Each stage the worker or ProbeDevice reaches goes through Progress,
 * which moves onto the UI thread, marks the previous stage done and the new one pending, and
 * records it in lastStep. A run ends in Failed, which marks lastStep as the failing stage and
 * offers Retry, or in Success, which copies the device metadata into the shared Data object and
 * moves the wizard on. Data.DeviceOk links the visits: Appear skips the probe while it is true,
 * and Run and PreviousClicked clear it.
 */
using System;
using System.Threading;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC.Bridge;
using static VeldaNix.PCSC.Bridge.BridgeEngine;
using VeldaNix.PCSC.Bridge.Link;

namespace PcscBridgeConfig.Wizards
{
    public partial class WizardExpertQuery : System.Windows.Forms.Form, WizardChild
    {
        /// <summary>
        /// Stores the parent and registers this form with it. This must happen before Appear,
        /// because Appear, Run, Failed and Success all call into Wizard.
        /// </summary>
        public void WizardizeChild( WizardParent Wizard )
        {
            this.Wizard = Wizard;
            this.Wizard.WizardizeChildForm( this );
        }

        public void AddNext( WizardChild Next )
        {
            this.Next = Next;
        }

        public WizardChild GetNext()
        {
            return this.Next;
        }

        public string GetTitle()
        {
            return T._( "Contacting the target device..." );
        }

        public string GetSubtitle()
        {
            return T._( "Please wait while the Wizard contacts the target device to validate the communication and to retrieve its information." );
        }

        /// <summary>
        /// Shared wizard state, cast from the object handed to Appear. The worker thread reads the
        /// link settings from it, while Success, on the UI thread, writes the probe results back.
        /// </summary>
        WizardAddDevice.Data Data;
        WizardParent Wizard;
        WizardChild Next;
        /// <summary>
        /// Holds only the most recent worker; each Run replaces it.
        /// </summary>
        Thread thread;
        /// <summary>
        /// The stage last reported to Progress. It is written and read only on the UI thread, and
        /// Failed uses it to pick the stage to mark in error.
        /// </summary>
        ProbeProgressStep lastStep;

        /// <summary>
        /// Called each time the page is shown. It probes only when DeviceOk is false.
        /// </summary>
        public void Appear( object data )
        {
            Data = (WizardAddDevice.Data)data;

            this.Visible = true;

            // Looks up the same resource key that ApplyResources used in InitializeComponent, so
            // the restored caption keeps its localized text.
            lbCaptionHandshake.Text = new System.ComponentModel.ComponentResourceManager(typeof(WizardExpertQuery))
                .GetString("lbCaptionHandshake.Text");
            // These are the same four LinkType strings that RunProc dispatches on. In each branch
            // Resolve, Ping and Connect are all set, so they need no reset of their own.
            if (Data.LinkType == "PipeServer") {
                lbCaptionResolve.Text = "Create a Pipe";
                lbCaptionPing.Text = "Open Pipe";
                lbCaptionConnect.Text = "Start Server";
                // Only the server modes relabel Handshake; the client modes get the designer text
                // back above.
                lbCaptionHandshake.Text = "Wait incomming connection";
             } else if (Data.LinkType == "PipeClient") {
                lbCaptionResolve.Text = "Open Pipe connection";
                lbCaptionPing.Text = "Verify pipe";
                lbCaptionConnect.Text = "Read Pipe Version";
             } else if (Data.LinkType == "TcpServer") {
                lbCaptionResolve.Text = "Create a TCP server";
                lbCaptionPing.Text = "Open Server";
                lbCaptionConnect.Text = "Start Server";
                lbCaptionHandshake.Text = "Wait incomming connection";
             } else if (Data.LinkType == "TcpClient") {
                 lbCaptionResolve.Text = "Open TCP port";
                 lbCaptionPing.Text = "Verify TCP connection";
                 lbCaptionConnect.Text = "Read TCP version";
             }

            // DeviceOk is true when an earlier probe succeeded and nothing has cleared it since.
            // The result is kept, and Retry is offered instead of a new probe. Next is not touched
            // in this branch.
            if ( !Data.DeviceOk )
            {
                Logger.Trace( "Running probe..." );
                Run();
            }
            else
            {
                Wizard.EnablePrevious();
                Wizard.EnableCancel( WizardCancelText.Cancel );
                btnRetry.Visible = true;
            }
        }

        public void Disappear()
        {
            this.Visible = false;
        }

        public void CancelClicked( ref WizardCancelAccept accept )
        {
            accept = WizardCancelAccept.Accept;
        }

        public void NextClicked( ref bool accept )
        {
            accept = true;
        }

        public void PreviousClicked( ref bool accept )
        {
			// Clearing the flag means that coming forward to this page again repeats the probe.
			Data.DeviceOk = false;
            accept = true;
        }

        private void SetTodo( ProbeProgressStep step )
        {
            string lbStatusName = String.Format( "lbStatus{0}", step.ToString() );
            try
            {
                // Controls[name] gives null when no child has that name. The property write then
                // throws and the catch logs it, so a stage without labels is skipped rather than
                // ending the run.
                System.Windows.Forms.Label lbStatus = (System.Windows.Forms.Label)this.Controls[lbStatusName];
                lbStatus.Font = new System.Drawing.Font( "Wingdings 3", 12, System.Drawing.FontStyle.Bold );
                lbStatus.Text = "w";
            }
            catch
            {
                VeldaNix.LibCs.Logger.Error( "No control named {0}", lbStatusName );
            }

            string lbCaptionName = String.Format( "lbCaption{0}", step.ToString() );
            try
            {
                System.Windows.Forms.Label lbCaption = (System.Windows.Forms.Label)this.Controls[lbCaptionName];
                lbCaption.Font = this.Font;
                // Removes the ellipsis that SetPending adds, so "Open Pipe..." becomes "Open Pipe"
                // again when a retry resets the stages.
                if ( lbCaption.Text.EndsWith( "..." ) )
                    lbCaption.Text = lbCaption.Text.Substring( 0, lbCaption.Text.Length - 3 );
            }
            catch
            {
                VeldaNix.LibCs.Logger.Error( "No control named {0}", lbCaptionName );
            }
        }

        /// <summary>
        /// The pending look is a bold caption with a trailing "...". The EndsWith check stops the
        /// ellipsis from doubling when the same stage is reported twice.
        /// </summary>
        private void SetPending( ProbeProgressStep step )
        {
            string lbStatusName = String.Format( "lbStatus{0}", step.ToString() );
            try
            {
                System.Windows.Forms.Label lbStatus = (System.Windows.Forms.Label)this.Controls[lbStatusName];
                lbStatus.Font = new System.Drawing.Font( "Wingdings 3", 12, System.Drawing.FontStyle.Bold );
                lbStatus.Text = "u";
            }
            catch
            {
                VeldaNix.LibCs.Logger.Error( "No control named {0}", lbStatusName );
            }

            string lbCaptionName = String.Format( "lbCaption{0}", step.ToString() );
            try
            {
                System.Windows.Forms.Label lbCaption = (System.Windows.Forms.Label)this.Controls[lbCaptionName];
                lbCaption.Font = new System.Drawing.Font( this.Font, System.Drawing.FontStyle.Bold );
                if ( !lbCaption.Text.EndsWith( "..." ) )
                    lbCaption.Text = lbCaption.Text + "...";
            }
            catch
            {
                VeldaNix.LibCs.Logger.Error( "No control named {0}", lbCaptionName );
            }
        }

        /// <summary>
        /// The error look switches the glyph to Webdings. The caption stays bold like a pending one
        /// but loses its ellipsis.
        /// </summary>
        private void SetError( ProbeProgressStep step )
        {
            string lbStatusName = String.Format( "lbStatus{0}", step.ToString() );
            try
            {
                System.Windows.Forms.Label lbStatus = (System.Windows.Forms.Label)this.Controls[lbStatusName];
                lbStatus.Font = new System.Drawing.Font( "Webdings", 12, System.Drawing.FontStyle.Bold );
                lbStatus.Text = "r";
            }
            catch
            {
                VeldaNix.LibCs.Logger.Error( "No control named {0}", lbStatusName );
            }

            string lbCaptionName = String.Format( "lbCaption{0}", step.ToString() );
            try
            {
                System.Windows.Forms.Label lbCaption = (System.Windows.Forms.Label)this.Controls[lbCaptionName];
                lbCaption.Font = new System.Drawing.Font( this.Font, System.Drawing.FontStyle.Bold );
                if ( lbCaption.Text.EndsWith( "..." ) )
                    lbCaption.Text = lbCaption.Text.Substring( 0, lbCaption.Text.Length - 3 );
            }
            catch
            {
                VeldaNix.LibCs.Logger.Error( "No control named {0}", lbCaptionName );
            }
        }

        /// <summary>
        /// The success look uses a Webdings glyph and the form's regular font, with the ellipsis
        /// removed.
        /// </summary>
        private void SetSuccess( ProbeProgressStep step )
        {
            string lbStatusName = String.Format("lbStatus{0}", step.ToString());
            try
            {
                System.Windows.Forms.Label lbStatus = (System.Windows.Forms.Label)this.Controls[lbStatusName];
                lbStatus.Font = new System.Drawing.Font("Webdings", 12, System.Drawing.FontStyle.Bold);
                lbStatus.Text = "a";
            }
            catch
            {
                VeldaNix.LibCs.Logger.Error("No control named {0}", lbStatusName);
            }

            string lbCaptionName = String.Format("lbCaption{0}", step.ToString());
            try
            {
                System.Windows.Forms.Label lbCaption = (System.Windows.Forms.Label)this.Controls[lbCaptionName];
                lbCaption.Font = this.Font;
                if (lbCaption.Text.EndsWith("..."))
                    lbCaption.Text = lbCaption.Text.Substring(0, lbCaption.Text.Length - 3);
            }
            catch
            {
                VeldaNix.LibCs.Logger.Error("No control named {0}", lbCaptionName);
            }
        }

        /// <summary>
        /// Called from the worker thread, and by ProbeDevice as its progress callback. Invoke
        /// blocks until the UI thread has applied the update, so stages are shown in the order they
        /// are reported. Returns true while the page is open.
        /// </summary>
        public bool Progress(ProbeProgressStep step)
        {
			// A closed wizard has disposed this page: the probe then ends unreported.
			if (IsDisposed)
				return false;
			// The worker-thread path re-enters Progress on the UI thread. The inner call's return
			// value is dropped, and true is returned.
			if ( this.InvokeRequired )
			{
                this.Invoke( new ProbeProgressCallback( Progress ), new object[]{ step } );
				return true;
			}

			// step - 1 is the enum's previous value, so reporting a stage closes the one before
			// it; for example, Ping marks Resolve successful. Resolve is the first stage, so
			// nothing precedes it.
			if ( step > ProbeProgressStep.Resolve )
            {
                SetSuccess( step - 1 );
            }

            SetPending( step );

            lastStep = step;
            return true;
        }

        /// <summary>
        /// Matches Failed's signature so that Failed can be passed to Invoke.
        /// </summary>
        public delegate void FailedInvoker( string problem, string solution );

        /// <summary>
        /// Called from the worker when a stage fails. Because it runs through Invoke, the worker
        /// stays blocked until the user closes the message box below.
        /// </summary>
        public void Failed( string problem, string solution )
        {
			if (IsDisposed)
				return;
			if ( this.InvokeRequired )
			{
				this.Invoke( new FailedInvoker( Failed ), new object[]{ problem, solution } );
                return;
			}

            // Marks the last reported stage, not a fixed one. If a PipeClient Connect fails, only
            // Resolve has been reported, so Resolve shows the error.
            SetError(lastStep);

            // The checkbox appears only when the failure came during the Ping stage.
            if (lastStep == ProbeProgressStep.Ping)
            {
                cbIgnorePingError.Visible = true;
            }

            System.Windows.Forms.MessageBox.Show
            (
                   this,
                   problem + "\n\n" + solution,
                   T._("Device installation is not possible"),
                   System.Windows.Forms.MessageBoxButtons.OK,
                   System.Windows.Forms.MessageBoxIcon.Error
            );

            // Gives back the navigation that Run disabled, except Next, so the user can go back,
            // cancel or press Retry.
            Wizard.EnableCancel( WizardCancelText.Cancel );
            Wizard.EnablePrevious();
            Wizard.DisableNext();

            btnRetry.Visible = true;
        }

        public delegate void SuccessInvoker( DeviceMetaData deviceMetaData );

        /// <summary>
        /// Called from the worker once ProbeDevice accepts the device. It closes the last stage,
        /// stores the metadata and advances the wizard.
        /// </summary>
        public void Success( DeviceMetaData deviceMetaData )
        {
			if (IsDisposed)
				return;
			if ( this.InvokeRequired )
			{
				this.Invoke( new SuccessInvoker( Success ), new object[]{ deviceMetaData } );
                return;
			}

            // Progress never closes this stage, because no later stage is reported after it.
            SetSuccess( ProbeProgressStep.Success );

            Logger.Info( "Connection to device is OK" );
			Logger.Info( "\tVendorName={0}", deviceMetaData.VendorName );
            Logger.Info("\tProductName={0}", deviceMetaData.ProductName);
            Logger.Info("\tSerialNumber={0}", deviceMetaData.SerialNumber);
            Logger.Info("\tFirmwareVersion={0}", deviceMetaData.FirmwareVersion);
            Logger.Info( "\tSlotCount={0}", deviceMetaData.SlotCount );
            // Reads SlotNames by index up to SlotCount, so SlotNames must hold at least SlotCount
            // entries.
            for ( int i=0; i<deviceMetaData.SlotCount; i++ )
                Logger.Info( "\tSlotName{0}={1}", i, deviceMetaData.SlotNames[i] );

            Data.DeviceMetaData = deviceMetaData;
            // Joins vendor and product with a space; "X" and "Y" give "X Y".
            Data.ReaderName = deviceMetaData.VendorName + " " + deviceMetaData.ProductName;
            Data.SlotNames = deviceMetaData.SlotNames;

            // Set before GotoNext so that Appear skips the probe if the wizard comes back to this
            // page.
            Data.DeviceOk = true;

            // Restores the navigation that Run disabled, then moves on without the user pressing
            // Next.
            Wizard.EnableCancel( WizardCancelText.Cancel );
            Wizard.EnablePrevious();
            Wizard.EnableNext( WizardNextText.Next );
            Wizard.GotoNext();
        }

        /// <summary>
        /// Body of the worker thread. Each branch reports Resolve, Ping and Connect around opening
        /// its link, then calls ProbeDevice with Progress as its callback for the later stages.
        /// Every failure calls Failed and returns, so each run ends in exactly one of Failed or
        /// Success. Because Failed uses lastStep, a rejection inside ProbeDevice is charged to the
        /// last stage it reported.
        /// </summary>
        public void RunProc()
        {
            if (Data.LinkType == "PipeServer") {
                // Step Resolve
                Progress(ProbeProgressStep.Resolve);
                // The server modes only create the link in the Resolve stage. Starting it happens
                // in the Ping stage.
                BridgeLink.PipeServer link = new BridgeLink.PipeServer(Data.Server, null);
                if (link == null)
                {
                    Failed(
                        T._("Failed to create pipe server {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device.")
                    );
                    return;
                }

                // Step Ping
                Logger.Info("Creation OK, start server pipe");
                Progress(ProbeProgressStep.Ping);
                // A Start failure is charged to Ping, since Ping was reported just before.
                if (!link.Start())
                {
                    Failed(
                        T._("Failed to start pipe server {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device.")
                    );
                    return;
                }

                // Step Connect
                Logger.Info("Pipe OK, waiting incomming connection {0}", Data.Server);
                Progress(ProbeProgressStep.Connect);

                DeviceMetaData deviceMetaData;
                if (!ProbeDevice(link, out deviceMetaData, Progress))
                {
                    Logger.Info("Device is not acceptable");
                    Failed(
                        T._("Failed to validate pipe {0}.", Data.Server),
                        T._("The device does not seem to be configured correctly, or is not running a supported firmware. Please check the configuration and upgrade the firmware is needed.")
                        );
                    return;
                }
                else
                {
                    Logger.Info("Device is OK");
                    Success(deviceMetaData);
                }
            } else if (Data.LinkType == "PipeClient") {
                // Step Resolve
                Progress(ProbeProgressStep.Resolve);
                BridgeLink.PipeClient link = new BridgeLink.PipeClient(Data.Server, null);
                // The client modes open the connection during Resolve, so a connect failure is
                // charged to Resolve. Connect receives 1000 as its argument.
                if (!link.Connect(1000))
                {
                    Failed(
                        T._("Failed to connect to pipe virtual reader {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device.")
                    );
                    return;
                }

                // Step Ping
                Logger.Info("Connection OK, check pipe");
                // No work happens between this report and the next, so Ping is marked successful
                // as soon as Connect is reported.
                Progress(ProbeProgressStep.Ping);

                // Step Connect
                Logger.Info("Pipe OK, trying read pipe version {0}", Data.Server);
                Progress(ProbeProgressStep.Connect);

                DeviceMetaData deviceMetaData;
                if (!ProbeDevice(link, out deviceMetaData, Progress))
                {
                    Logger.Info("Device is not acceptable");
                    Failed(
                        T._("Failed to validate pipe {0}.", Data.Server),
                        T._("The device does not seem to be configured correctly, or is not running a supported firmware. Please check the configuration and upgrade the firmware is needed.")
                        );
                    return;
                }
                else
                {
                    Logger.Info("Device is OK");
                    Success(deviceMetaData);
                }
            }
            else if (Data.LinkType == "TcpServer") {
                // Step Resolve
                Progress(ProbeProgressStep.Resolve);
                // The TCP server is built from the port and ServerOpen settings. Data.Server
                // appears only in the messages of this branch.
                BridgeLink.TcpServer link = new BridgeLink.TcpServer(Data.TcpPort, Data.ServerOpen, null);
                if (link == null)
                {
                    Failed(
                        T._("Failed to create tcp server {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device.")
                    );
                    return;
                }

                // Step Ping
                Logger.Info("Creation OK, start tcp server");
                Progress(ProbeProgressStep.Ping);
                if (!link.Start())
                {
                    Failed(
                        T._("Failed to start tcp server {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device.")
                    );
                    return;
                }

                // Step Connect
                Logger.Info("Pipe OK, waiting incomming connection {0}", Data.Server);
                Progress(ProbeProgressStep.Connect);

                DeviceMetaData deviceMetaData;
                if (!ProbeDevice(link, out deviceMetaData, Progress))
                {
                    Logger.Info("Device is not acceptable");
                    Failed(
                        T._("Failed to validate pipe {0}.", Data.Server),
                        T._("The device does not seem to be configured correctly, or is not running a supported firmware. Please check the configuration and upgrade the firmware is needed.")
                        );
                    return;
                }
                else
                {
                    Logger.Info("Device is OK");
                    Success(deviceMetaData);
                }
            } else if (Data.LinkType == "TcpClient") {
                // Step Resolve
                Progress(ProbeProgressStep.Resolve);
                // The TCP client takes both the host from Data.Server and the port.
                BridgeLink.TcpClient link = new BridgeLink.TcpClient(Data.Server, Data.TcpPort, null);
                if (!link.Connect(1000))
                {
                    Failed(
                        T._("Failed to connect to tcp virtual reader {0}.", Data.Server),
                        T._("Please verify that the device is properly configured for PC/SC mode and that no other computer is already connected to the device.")
                    );
                    return;
                }

                // Step Ping
                Logger.Info("Connection OK, check tcp");
                // As in the pipe client branch, Ping and Connect are reported back to back with
                // nothing in between.
                Progress(ProbeProgressStep.Ping);

                // Step Connect
                Logger.Info("Pipe OK, trying read tcp version {0}", Data.Server);
                Progress(ProbeProgressStep.Connect);

                DeviceMetaData deviceMetaData;
                if (!ProbeDevice(link, out deviceMetaData, Progress))
                {
                    Logger.Info("Device is not acceptable");
                    Failed(
                        T._("Failed to validate tcp {0}.", Data.Server),
                        T._("The device does not seem to be configured correctly, or is not running a supported firmware. Please check the configuration and upgrade the firmware is needed.")
                        );
                    return;
                }
                else
                {
                    Logger.Info("Device is OK");
                    Success(deviceMetaData);
                }
            }
        }

        public void Run()
        {
            // Cleared first, so DeviceOk is never left true while a probe is running or after one
            // has failed.
            Data.DeviceOk = false;

            // All navigation stays disabled while the worker runs. Failed or Success turns it back
            // on.
            btnRetry.Visible = false;
            Wizard.DisablePrevious();
            Wizard.DisableNext();
            Wizard.DisableCancel();

            for (ProbeProgressStep step = ProbeProgressStep.Resolve; step <= ProbeProgressStep.Success; step++)
                SetTodo(step);

            // The probe runs off the UI thread, so the form keeps repainting during the blocking
            // link and probe calls. In the background, so a probe still waiting does not keep the
            // program alive once its windows are closed.
            thread = new Thread(new ThreadStart(RunProc));
            thread.IsBackground = true;
            thread.Start();
        }

        public WizardExpertQuery()
        {
            //
            // Requis pour la prise en charge du Concepteur Windows Forms
            //
            InitializeComponent();
        }

        /// <summary>
        /// Retry is visible only after Failed or when Appear found DeviceOk true. In both cases no
        /// earlier worker is still reporting when Run starts a new one.
        /// </summary>
        private void btnRetry_Click(object sender, EventArgs e)
        {
            Run();
        }
    }
}

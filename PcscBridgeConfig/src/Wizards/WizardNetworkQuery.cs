/*
 * Checks that a network device can be reached and probed, and shows one status row per probe step
 * while it runs. Appear or the Retry button calls Run, which disables the wizard buttons, resets
 * every row and starts RunProc on a worker thread. RunProc reports each step through Progress,
 * which marshals to the UI thread and marks the previous row done. It ends with Failed, which
 * re-enables Cancel and Previous and offers Retry, or with Success, which fills the shared Data
 * and moves to the next page. Data.DeviceOk decides whether a later Appear runs the probe again.
 */
using System;
using System.Windows.Forms;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using static VeldaNix.PCSC.Bridge.BridgeEngine;
using VeldaNix.PCSC.Bridge.Link;

namespace PcscBridgeConfig.Wizards
{
	using System.Drawing;
	using System.Threading;

	public class WizardNetworkQuery : Form, WizardChild
	{
		/// <summary>
		/// Wizard state shared with the other pages, set by the cast in Appear; the probe reads
		/// Server and TcpPort from it and Success writes the results back.
		/// </summary>
		WizardAddDevice.Data Data;
		WizardParent Wizard;
		WizardChild Next;
		Thread thread;
		/// <summary>
		/// Last step sent to Progress, so Failed knows which row failed and whether the failure
		/// happened at Ping.
		/// </summary>
		ProbeProgressStep lastStep;

		/// <summary>
		/// Stays null here, so Dispose only disposes it if something else assigns it.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private Label lbStatusPing;
		private Label lbCaptionPing;
		private Label lbCaptionConnect;
		private Label lbStatusConnect;
		private Label lbCaptionHandshake;
		private Label lbStatusHandshake;
		private Label lbCaptionReadDescriptors;
		private Label lbStatusReadDescriptors;
		private Label lbCaptionVerifyDescriptors;
		private Label lbStatusVerifyDescriptors;
		private Label lbCaptionReadMetaData;
		private Label lbStatusReadMetaData;
		private Label lbCaptionSetConfiguration;
		private Label lbCaptionSuccess;
		private Label lbStatusSetConfiguration;
		private Label lbStatusSuccess;
		private Label lbCaptionResolve;
		private Label lbStatusResolve;
		private Button btnRetry;
		private CheckBox cbIgnorePingError;

		public WizardNetworkQuery()
		{
			InitializeComponent();
		}

		#region WizardChild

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
			return Next;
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
		/// A wrong object type makes the cast throw InvalidCastException; null makes the DeviceOk
		/// read below throw.
		/// </summary>
		public void Appear(object data)
		{
			Data = (WizardAddDevice.Data) data;

			Visible = true;

			// If an earlier probe passed, the rows keep their old state and the user can choose
			// Retry instead of probing again.
			if (!Data.DeviceOk)
			{
				Logger.Trace("Running probe...");
				Run();
			}
			else
			{
				Wizard.EnablePrevious();
				Wizard.EnableCancel(WizardCancelText.Cancel);
				btnRetry.Visible = true;
			}
		}

		public void Disappear()
		{
			Visible = false;
		}

		public void CancelClicked(ref WizardCancelAccept Accept)
		{
			Accept = WizardCancelAccept.Accept;
		}

		public void NextClicked(ref bool Accept)
		{
			Accept = true;
		}

		public void PreviousClicked(ref bool Accept)
		{
			// Clearing the flag makes the next Appear probe again instead of reusing the old
			// result.
			Data.DeviceOk = false;
			Accept = true;
		}

		#endregion

		#region ProcessProgress

		private void SetTodo(ProbeProgressStep step)
		{
			// Labels are found by name, built from the step's name. The string indexer on Controls
			// ignores case, so "lbStatusping" would still find lbStatusPing. A missing name gives
			// null, and the NullReferenceException that follows is caught and logged.
			String ControlName = String.Format("lbStatus{0}", step.ToString());
			try
			{
				Label lb = (Label)Controls[ControlName];
				lb.Font = new Font("Wingdings 3", 12, FontStyle.Bold);
				lb.Text = "w";
			}
			catch
			{
				Logger.Error("No control named {0}", ControlName);
			}

			ControlName = String.Format("lbCaption{0}", step.ToString());
			try
			{
				Label lb = (Label)Controls[ControlName];
				lb.Font = Font;

				if (lb.Text.EndsWith("..."))
				{
					lb.Text = lb.Text.Substring(0, lb.Text.Length - 3);
				}
			}
			catch
			{
				Logger.Error("No control named {0}", ControlName);
			}
		}

		/// <summary>
		/// The caption gets "..." only once, so calling this twice for one step still shows
		/// "Ping...", not "Ping......".
		/// </summary>
		private void SetPending(ProbeProgressStep step)
		{
			String ControlName = String.Format("lbStatus{0}", step.ToString());
			try
			{
				Label lb = (Label)Controls[ControlName];
				lb.Font = new Font("Wingdings 3", 12, FontStyle.Bold);
				lb.Text = "u";
			}
			catch
			{
				Logger.Error("No control named {0}", ControlName);
			}

			ControlName = String.Format("lbCaption{0}", step.ToString());
			try
			{
				Label lb = (Label)Controls[ControlName];
				lb.Font = new Font(Font, FontStyle.Bold);

				if (!lb.Text.EndsWith("..."))
				{
					lb.Text = lb.Text + "...";
				}
			}
			catch
			{
				Logger.Error("No control named {0}", ControlName);
			}
		}

		/// <summary>
		/// Unlike SetSuccess, this leaves the caption bold so the failed row stands out.
		/// </summary>
		private void SetError(ProbeProgressStep step)
		{
			String ControlName = String.Format("lbStatus{0}", step.ToString());
			try
			{
				Label lb = (Label)Controls[ControlName];
				lb.Font = new Font("Webdings", 12, FontStyle.Bold);
				lb.Text = "r";
			}
			catch
			{
				Logger.Error("No control named {0}", ControlName);
			}

			ControlName = String.Format("lbCaption{0}", step.ToString());
			try
			{
				Label lb = (Label)Controls[ControlName];
				lb.Font = new Font(Font, FontStyle.Bold);

				if (lb.Text.EndsWith("..."))
				{
					lb.Text = lb.Text.Substring(0, lb.Text.Length - 3);
				}
			}
			catch
			{
				Logger.Error("No control named {0}", ControlName);
			}
		}

		/// <summary>
		/// Restores the form's normal font and strips the trailing "...", so "Connect..." becomes
		/// "Connect".
		/// </summary>
		private void SetSuccess(ProbeProgressStep step)
		{
			String ControlName = String.Format("lbStatus{0}", step.ToString());
			try
			{
				Label lb = (Label)Controls[ControlName];
				lb.Font = new Font("Webdings", 12, FontStyle.Bold);
				lb.Text = "a";
			}
			catch
			{
				Logger.Error("No control named {0}", ControlName);
			}

			ControlName = String.Format("lbCaption{0}", step.ToString());
			try
			{
				Label lb = (Label)Controls[ControlName];
				lb.Font = Font;

				if (lb.Text.EndsWith("..."))
				{
					lb.Text = lb.Text.Substring(0, lb.Text.Length - 3);
				}
			}
			catch
			{
				Logger.Error("No control named {0}", ControlName);
			}

		}

		public bool Progress(ProbeProgressStep step)
		{
			// A closed wizard has disposed this page: the probe then ends unreported.
			if (IsDisposed)
				return false;
			if (InvokeRequired)
			{
				// Invoke blocks the worker thread until the UI thread has updated the labels, so
				// rows change in the order the steps are reported.
				Invoke(new ProbeProgressCallback(Progress), new object[] { step });
				return true;
			}

			// Enum arithmetic: a step whose value is 3 marks the value-2 row done; a step whose
			// value is 1 or less marks no earlier row.
			if (step - 1 > 0)
			{
				SetSuccess(step - 1);
			}

			SetPending(step);
			lastStep = step;

			return true;
		}
		#endregion

		public delegate void FailedInvoker(string problem, string solution);
		public void Failed(string problem, string solution)
		{
			if (IsDisposed)
				return;
			if (InvokeRequired)
			{
				Invoke(new FailedInvoker(Failed), new object [] { problem, solution });
				return;
			}

			// Only lastStep is marked failed; rows after it keep the state SetTodo gave them.
			SetError(lastStep);
			// The checkbox only appears after a ping failure, so ignoring ping errors only takes
			// effect on a retry.
			if (lastStep == ProbeProgressStep.Ping)
			{
				cbIgnorePingError.Visible = true;
			}
			MessageBox.Show(this, problem + "\n\n" + solution, T._("Device installation is not possible"),
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			Wizard.EnableCancel(WizardCancelText.Cancel);
			Wizard.EnablePrevious();
			Wizard.DisableNext();

			btnRetry.Visible = true;
		}

		public delegate void SuccessInvoker(DeviceMetaData deviceMetaData);
		public void Success(DeviceMetaData deviceMetaData)
		{
			if (IsDisposed)
				return;
			if (InvokeRequired)
			{
				Invoke(new SuccessInvoker(Success), new object [] { deviceMetaData });
				return;
			}

			SetSuccess(ProbeProgressStep.Success);

			Logger.Info("Connection to device is OK");
			Logger.Info("\tVendorName={0}", deviceMetaData.VendorName);
			Logger.Info("\tProductName={0}", deviceMetaData.ProductName);
			Logger.Info("\tSerialNumber={0}", deviceMetaData.SerialNumber);
			Logger.Info("\tFirmwareVersion={0}", deviceMetaData.FirmwareVersion);
			Logger.Info("\tSlotCount={0}", deviceMetaData.SlotCount);
			// Assumes SlotNames holds at least SlotCount entries; fewer would throw
			// IndexOutOfRangeException on the UI thread.
			for (int i = 0; i < deviceMetaData.SlotCount; i++)
			{
				Logger.Info("\tSlotName{0}={1}", i, deviceMetaData.SlotNames[i]);
			}

			Data.DeviceMetaData = deviceMetaData;
			// Vendor and product joined by one space: "Acme" and "R1" give "Acme R1".
			Data.ReaderName = deviceMetaData.VendorName + " " + deviceMetaData.ProductName;
			Data.SlotNames = deviceMetaData.SlotNames;
			Data.DeviceOk = true;

			Wizard.EnableCancel(WizardCancelText.Cancel);
			Wizard.EnablePrevious();
			Wizard.EnableNext(WizardNextText.Next);
			// Data.DeviceOk is set first, so returning to this page shows the result without
			// probing again.
			Wizard.GotoNext();
		}

		public void RunProc()
		{
			DeviceMetaData deviceMetaData;

			Progress(ProbeProgressStep.Resolve);
			Logger.Info("Trying to ping host {0}", Data.Server);

			Progress(ProbeProgressStep.Ping);
			if (!Network.Ping(Data.Server))
			{
				// The worker thread reads the checkbox here; when it is hidden or unchecked, a
				// failed ping stops the probe.
				if (cbIgnorePingError.Visible && cbIgnorePingError.Checked)
				{
					Logger.Info("Ping failed, but user choose to ignore");
				}
				else
				{
					Failed(T._("Ping {0} failed.", Data.Server),
							T._("Please verify that the device's address is coherent with your network mask and routing tables, that the device is up and running, and that no firewall or VLAN rules prevent pinging the device."));
					return;
				}
			}

			// Zero means no port was given; the default is written back into Data, so later pages
			// and retries use it too.
			if (Data.TcpPort == 0)
			{
				Data.TcpPort = BridgeLink.DefaultTcpPort;
			}

			Logger.Info("Ping OK, trying connect to host {0}, TCP port {1}", Data.Server, Data.TcpPort);

			Progress(ProbeProgressStep.Connect);
			BridgeLink.TcpClient link = new BridgeLink.TcpClient(Data.Server, Data.TcpPort);
			// On failure the worker returns without a result, so the wizard buttons stay as Failed
			// set them.
			if (!link.Connect(1000))
			{
				Failed(T._("Failed to connect to host {0} on TCP port {1}.", Data.Server, Data.TcpPort),
						T._("Please verify that the device is properly configured for PC/SC mode, using this very TCP port for incoming communications, and that no other computer is already connected to the device."));
				return;
			}

			Logger.Info("Connection OK, gathering device's meta data");
			// ProbeDevice gets Progress as its callback and reports the remaining steps through
			// it.
			if (!ProbeDevice(link, out deviceMetaData, Progress))
			{
				Logger.Info("Device is not acceptable");
				Failed(T._("Failed to validate host {0}.", Data.Server),
						T._("The device does not seem to be configured correctly, or is not running a supported firmware. Please check the configuration and upgrade the firmware is needed."));
				return;
			}

			Logger.Info("Device is OK");
			Success(deviceMetaData);
			return;
		}

		public void Run()
		{
			// Cleared first so that, until Success sets it again, no other page treats the device
			// as verified.
			Data.DeviceOk = false;
			btnRetry.Visible = false;

			// Previous, Next and Cancel stay disabled until Failed or Success re-enables them.
			Wizard.DisablePrevious();
			Wizard.DisableNext();
			Wizard.DisableCancel();

			// Resets every row from Resolve through Success. This assumes the values between them
			// are consecutive and each has a matching pair of labels.
			for (ProbeProgressStep step = ProbeProgressStep.Resolve; step <= ProbeProgressStep.Success; step++)
			{
				SetTodo(step);
			}

			// The thread is started and never joined; Progress, Failed and Success return early
			// once the form is disposed.
			thread = new Thread(RunProc);
			thread.Start();
		}

		private void btnRetry_Click(object sender, EventArgs e)
		{
			Run();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Each control's Name must equal its field name, because SetTodo and the other row methods
		/// look labels up in Controls by that name.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardNetworkQuery));
			this.lbStatusPing = new Label();
			this.lbCaptionPing = new Label();
			this.lbCaptionConnect = new Label();
			this.lbStatusConnect = new Label();
			this.lbCaptionHandshake = new Label();
			this.lbStatusHandshake = new Label();
			this.lbCaptionReadDescriptors = new Label();
			this.lbStatusReadDescriptors = new Label();
			this.lbCaptionVerifyDescriptors = new Label();
			this.lbStatusVerifyDescriptors = new Label();
			this.lbCaptionReadMetaData = new Label();
			this.lbStatusReadMetaData = new Label();
			this.lbCaptionSetConfiguration = new Label();
			this.lbCaptionSuccess = new Label();
			this.lbStatusSetConfiguration = new Label();
			this.lbStatusSuccess = new Label();
			this.lbCaptionResolve = new Label();
			this.lbStatusResolve = new Label();
			this.btnRetry = new Button();
			this.cbIgnorePingError = new CheckBox();
			this.SuspendLayout();
			// 
			// lbStatusPing
			// 
			resources.ApplyResources(this.lbStatusPing, "lbStatusPing");
			this.lbStatusPing.Name = "lbStatusPing";
			// 
			// lbCaptionPing
			// 
			resources.ApplyResources(this.lbCaptionPing, "lbCaptionPing");
			this.lbCaptionPing.Name = "lbCaptionPing";
			// 
			// lbCaptionConnect
			// 
			resources.ApplyResources(this.lbCaptionConnect, "lbCaptionConnect");
			this.lbCaptionConnect.Name = "lbCaptionConnect";
			// 
			// lbStatusConnect
			// 
			resources.ApplyResources(this.lbStatusConnect, "lbStatusConnect");
			this.lbStatusConnect.Name = "lbStatusConnect";
			// 
			// lbCaptionHandshake
			// 
			resources.ApplyResources(this.lbCaptionHandshake, "lbCaptionHandshake");
			this.lbCaptionHandshake.Name = "lbCaptionHandshake";
			// 
			// lbStatusHandshake
			// 
			resources.ApplyResources(this.lbStatusHandshake, "lbStatusHandshake");
			this.lbStatusHandshake.Name = "lbStatusHandshake";
			// 
			// lbCaptionReadDescriptors
			// 
			resources.ApplyResources(this.lbCaptionReadDescriptors, "lbCaptionReadDescriptors");
			this.lbCaptionReadDescriptors.Name = "lbCaptionReadDescriptors";
			// 
			// lbStatusReadDescriptors
			// 
			resources.ApplyResources(this.lbStatusReadDescriptors, "lbStatusReadDescriptors");
			this.lbStatusReadDescriptors.Name = "lbStatusReadDescriptors";
			// 
			// lbCaptionVerifyDescriptors
			// 
			resources.ApplyResources(this.lbCaptionVerifyDescriptors, "lbCaptionVerifyDescriptors");
			this.lbCaptionVerifyDescriptors.Name = "lbCaptionVerifyDescriptors";
			// 
			// lbStatusVerifyDescriptors
			// 
			resources.ApplyResources(this.lbStatusVerifyDescriptors, "lbStatusVerifyDescriptors");
			this.lbStatusVerifyDescriptors.Name = "lbStatusVerifyDescriptors";
			// 
			// lbCaptionReadMetaData
			// 
			resources.ApplyResources(this.lbCaptionReadMetaData, "lbCaptionReadMetaData");
			this.lbCaptionReadMetaData.Name = "lbCaptionReadMetaData";
			// 
			// lbStatusReadMetaData
			// 
			resources.ApplyResources(this.lbStatusReadMetaData, "lbStatusReadMetaData");
			this.lbStatusReadMetaData.Name = "lbStatusReadMetaData";
			// 
			// lbCaptionSetConfiguration
			// 
			resources.ApplyResources(this.lbCaptionSetConfiguration, "lbCaptionSetConfiguration");
			this.lbCaptionSetConfiguration.Name = "lbCaptionSetConfiguration";
			// 
			// lbCaptionSuccess
			// 
			resources.ApplyResources(this.lbCaptionSuccess, "lbCaptionSuccess");
			this.lbCaptionSuccess.Name = "lbCaptionSuccess";
			// 
			// lbStatusSetConfiguration
			// 
			resources.ApplyResources(this.lbStatusSetConfiguration, "lbStatusSetConfiguration");
			this.lbStatusSetConfiguration.Name = "lbStatusSetConfiguration";
			// 
			// lbStatusSuccess
			// 
			resources.ApplyResources(this.lbStatusSuccess, "lbStatusSuccess");
			this.lbStatusSuccess.Name = "lbStatusSuccess";
			// 
			// lbCaptionResolve
			// 
			resources.ApplyResources(this.lbCaptionResolve, "lbCaptionResolve");
			this.lbCaptionResolve.Name = "lbCaptionResolve";
			// 
			// lbStatusResolve
			// 
			resources.ApplyResources(this.lbStatusResolve, "lbStatusResolve");
			this.lbStatusResolve.Name = "lbStatusResolve";
			// 
			// btnRetry
			// 
			resources.ApplyResources(this.btnRetry, "btnRetry");
			this.btnRetry.Name = "btnRetry";
			this.btnRetry.UseVisualStyleBackColor = true;
			this.btnRetry.Click += new EventHandler(this.btnRetry_Click);
			// 
			// cbIgnorePingError
			// 
			resources.ApplyResources(this.cbIgnorePingError, "cbIgnorePingError");
			this.cbIgnorePingError.Name = "cbIgnorePingError";
			this.cbIgnorePingError.UseVisualStyleBackColor = true;
			// 
			// WizardNetworkQuery
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.cbIgnorePingError);
			this.Controls.Add(this.btnRetry);
			this.Controls.Add(this.lbStatusResolve);
			this.Controls.Add(this.lbCaptionResolve);
			this.Controls.Add(this.lbStatusSuccess);
			this.Controls.Add(this.lbStatusSetConfiguration);
			this.Controls.Add(this.lbCaptionSuccess);
			this.Controls.Add(this.lbCaptionSetConfiguration);
			this.Controls.Add(this.lbCaptionReadMetaData);
			this.Controls.Add(this.lbStatusReadMetaData);
			this.Controls.Add(this.lbCaptionVerifyDescriptors);
			this.Controls.Add(this.lbStatusVerifyDescriptors);
			this.Controls.Add(this.lbCaptionReadDescriptors);
			this.Controls.Add(this.lbStatusReadDescriptors);
			this.Controls.Add(this.lbCaptionHandshake);
			this.Controls.Add(this.lbStatusHandshake);
			this.Controls.Add(this.lbCaptionConnect);
			this.Controls.Add(this.lbStatusConnect);
			this.Controls.Add(this.lbCaptionPing);
			this.Controls.Add(this.lbStatusPing);
			this.Name = "WizardNetworkQuery";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}

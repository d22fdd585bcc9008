/*
 * Runs the final install for a new PC/SC Bridge reader on a worker thread while this page shows
 * progress for the steps Install, Config, Start and Done. Run resets every step's display and
 * starts RunProc. RunProc installs the driver inside an exclusive section, writes the instance's
 * link settings from the shared wizard data, then starts the bridge for that instance. Each step
 * is marked pending, success or error through helpers that marshal to the UI thread and find their
 * labels by name. On success the wizard offers Close; on failure a message box is shown and Cancel
 * is re-enabled.
 */
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Forms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PcscBridgeConfig.Wizards
{
	public class WizardInstallingDynamic : Form, WizardChild
	{
		public delegate void SetInvoker(string step);

		public delegate void FailedInvoker();

		public delegate void SuccessInvoker();

		private WizardAddDevice.Data Data;

		private WizardParent Wizard;

		private WizardChild Next;

		/// <summary>
		/// Created anew on each Run and runs RunProc.
		/// </summary>
		private Thread thread;

		private IContainer components;

		private Label lbCaptionDone;

		private Label lbStatusDone;

		private Label lbCaptionStart;

		private Label lbStatusStart;

		private Label lbCaptionConfig;

		private Label lbStatusConfig;

		public WizardInstallingDynamic()
		{
			InitializeComponent();
		}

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
			return T._("Performing installation...");
		}

		public string GetSubtitle()
		{
			return T._("Please wait while the Wizard declares the new PC/SC Bridge reader, and activate the new Bridge and Driver.");
		}

		public void Appear(object data)
		{
			Data = (WizardAddDevice.Data)data;
			base.Visible = true;
			Run();
		}

		public void Disappear()
		{
			base.Visible = false;
		}

		/// <summary>
		/// Cancel is always accepted while Next and Previous are always refused, so this page is
		/// left only through the Cancel or Close button.
		/// </summary>
		public void CancelClicked(ref WizardCancelAccept accept)
		{
			accept = WizardCancelAccept.Accept;
		}

		public void NextClicked(ref bool accept)
		{
			accept = false;
		}

		public void PreviousClicked(ref bool accept)
		{
			accept = false;
		}

		/// <summary>
		/// Each Set helper uses Invoke, which waits for the UI thread, so the worker's updates
		/// appear in call order. Labels are looked up as "lbStatus"+step and "lbCaption"+step; a
		/// name absent from Controls yields null, the property access throws, and the catch logs it
		/// so the install continues.
		/// </summary>
		private void SetTodo(string step)
		{
			if (InvokeRequired)
			{
				Invoke(new SetInvoker(SetTodo), step);
				return;
			}
			string controlName = $"lbStatus{step}";
			try
			{
				Label lbStatus = (Label)base.Controls[controlName];
				lbStatus.Font = new Font("Wingdings 3", 12f, FontStyle.Bold);
				lbStatus.Text = "w";
			}
			catch
			{
				Logger.Error("No control named {0}", controlName);
			}
			controlName = $"lbCaption{step}";
			try
			{
				Label lbCaption = (Label)base.Controls[controlName];
				lbCaption.Font = Font;
				if (lbCaption.Text.EndsWith("..."))
				{
					lbCaption.Text = lbCaption.Text.Substring(0, lbCaption.Text.Length - 3);
				}
			}
			catch
			{
				Logger.Error("No control named {0}", controlName);
			}
		}

		/// <summary>
		/// Caption turns bold and gains "..." once, e.g. "Saving the configuration" becomes "Saving
		/// the configuration..."; calling it again adds no second suffix.
		/// </summary>
		private void SetPending(string step)
		{
			if (InvokeRequired)
			{
				Invoke(new SetInvoker(SetPending), step);
				return;
			}
			string controlName = $"lbStatus{step}";
			try
			{
				Label lbStatus = (Label)base.Controls[controlName];
				lbStatus.Font = new Font("Wingdings 3", 12f, FontStyle.Bold);
				lbStatus.Text = "u";
			}
			catch
			{
				Logger.Error("No control named {0}", controlName);
			}
			controlName = $"lbCaption{step}";
			try
			{
				Label lbCaption = (Label)base.Controls[controlName];
				lbCaption.Font = new Font(Font, FontStyle.Bold);
				if (!lbCaption.Text.EndsWith("..."))
				{
					lbCaption.Text += "...";
				}
			}
			catch
			{
				Logger.Error("No control named {0}", controlName);
			}
		}

		/// <summary>
		/// Caption stays bold but loses the "..." suffix, and the status glyph switches to the
		/// Webdings font.
		/// </summary>
		private void SetError(string step)
		{
			if (InvokeRequired)
			{
				Invoke(new SetInvoker(SetError), step);
				return;
			}
			string controlName = $"lbStatus{step}";
			try
			{
				Label lbStatus = (Label)base.Controls[controlName];
				lbStatus.Font = new Font("Webdings", 12f, FontStyle.Bold);
				lbStatus.Text = "r";
			}
			catch
			{
				Logger.Error("No control named {0}", controlName);
			}
			controlName = $"lbCaption{step}";
			try
			{
				Label lbCaption = (Label)base.Controls[controlName];
				lbCaption.Font = new Font(Font, FontStyle.Bold);
				if (lbCaption.Text.EndsWith("..."))
				{
					lbCaption.Text = lbCaption.Text.Substring(0, lbCaption.Text.Length - 3);
				}
			}
			catch
			{
				Logger.Error("No control named {0}", controlName);
			}
		}

		/// <summary>
		/// Caption returns to the form font and loses "...", e.g. "Saving the configuration..."
		/// becomes "Saving the configuration" again.
		/// </summary>
		private void SetSuccess(string step)
		{
			if (InvokeRequired)
			{
				Invoke(new SetInvoker(SetSuccess), step);
				return;
			}
			string controlName = $"lbStatus{step}";
			try
			{
				Label lbStatus = (Label)base.Controls[controlName];
				lbStatus.Font = new Font("Webdings", 12f, FontStyle.Bold);
				lbStatus.Text = "a";
			}
			catch
			{
				Logger.Error("No control named {0}", controlName);
			}
			controlName = $"lbCaption{step}";
			try
			{
				Label lbCaption = (Label)base.Controls[controlName];
				lbCaption.Font = Font;
				if (lbCaption.Text.EndsWith("..."))
				{
					lbCaption.Text = lbCaption.Text.Substring(0, lbCaption.Text.Length - 3);
				}
			}
			catch
			{
				Logger.Error("No control named {0}", controlName);
			}
		}

		/// <summary>
		/// Called from the worker through Invoke, so the worker stays blocked while the message box
		/// is open.
		/// </summary>
		public void Failed()
		{
			if (InvokeRequired)
			{
				Invoke(new FailedInvoker(Failed));
				return;
			}
			MessageBox.Show(this, T._("The Wizard has been unable to install the PC/SC Bridge.") + "\n\n" + T._("Please try again, running the application in verbose mode to create a log and investigate the error."), T._("Bridge installation Failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
			Wizard.EnableCancel(WizardCancelText.Cancel);
		}

		/// <summary>
		/// Sets InstallationOk and relabels the cancel button as Close, which is the way off this
		/// page.
		/// </summary>
		public void Success()
		{
			if (InvokeRequired)
			{
				Invoke(new SuccessInvoker(Success));
				return;
			}
			Data.InstallationOk = true;
			SetSuccess("Done");
			Wizard.EnableCancel(WizardCancelText.Close);
		}

		/// <summary>
		/// Steps run strictly in order and any failure marks its step as an error, calls Failed and
		/// returns. Once EnterExclusive succeeds, every exit path calls LeaveExclusive; if
		/// EnterExclusive fails, LeaveExclusive is not called.
		/// </summary>
		public void RunProc()
		{
			SetPending("Install");
			if (!DriverInstaller.EnterExclusive())
			{
				Logger.Error("Failed to prepare the installation of the PC/SC driver");
				SetError("Install");
				Failed();
				return;
			}
			// The driver parameters subtree is created first: a machine where no driver was ever
			// installed does not have it yet.
			if (!DriverParameters.Prepare() || !DriverInstaller.Install(false, Data.ReaderName, Data.SlotNames, out var instanceNumber))
			{
				Logger.Error("Failed to install the PC/SC driver, error {0}", DriverInstaller.LastError);
				DriverInstaller.LeaveExclusive();
				SetError("Install");
				Failed();
				return;
			}
			Logger.Info("Driver installed as instance {0}", instanceNumber);
			SetSuccess("Install");
			SetPending("Config");
			// The configuration is created for the instance number returned by Install.
			BridgeConfig.InstanceConfig instanceConfig = BridgeConfig.StaticInstanceConfig.Create(instanceNumber);
			instanceConfig.LinkType = Data.LinkType;
			// LinkType is matched by lower-case substring. A type containing "tcp" and "client"
			// gets both Server and TcpPort; one with "tcp" but not "client" gets only TcpPort and
			// whether it listens beyond this computer.
			if (instanceConfig.LinkType.ToLower().Contains("tcp"))
			{
				if (instanceConfig.LinkType.ToLower().Contains("client"))
				{
					instanceConfig.Server = Data.Server;
				}
				instanceConfig.TcpPort = Data.TcpPort;
				instanceConfig.TcpServerOpen = Data.ServerOpen;
			}
			// Example: a LinkType of "BleClient" lower-cases to "bleclient", skips the tcp and
			// pipe blocks, and gets only Server from the ble-and-client check.
			if (instanceConfig.LinkType.ToLower().Contains("pipe"))
			{
				instanceConfig.PipeName = Data.PipeName;
			}
			if (instanceConfig.LinkType.ToLower().Contains("ble") && instanceConfig.LinkType.ToLower().Contains("client"))
			{
				instanceConfig.Server = Data.Server;
			}
			SetSuccess("Config");
			SetPending("Start");
			// With instance 3 the command is "start --instance=3".
			if (!PcscBridgeInvoker.Execute($"start --instance={instanceNumber}", false))
			{
				Logger.Error("Failed to start the PC/SC Bridge {0}", instanceNumber);
				DriverInstaller.LeaveExclusive();
				SetError("Start");
				Failed();
			}
			else
			{
				SetSuccess("Start");
				SetPending("Done");
				SetSuccess("Done");
				Success();
				// The exclusive section is released after Success has updated the page.
				DriverInstaller.LeaveExclusive();
			}
		}

		/// <summary>
		/// DeviceOk is cleared and all four steps reset on the UI thread before the worker starts,
		/// so its first SetPending never races the reset.
		/// </summary>
		public void Run()
		{
			Data.DeviceOk = false;
			SetTodo("Install");
			SetTodo("Config");
			SetTodo("Start");
			SetTodo("Done");
			thread = new Thread(RunProc);
			thread.Start();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.lbCaptionDone = new System.Windows.Forms.Label();
			this.lbStatusDone = new System.Windows.Forms.Label();
			this.lbCaptionStart = new System.Windows.Forms.Label();
			this.lbStatusStart = new System.Windows.Forms.Label();
			this.lbCaptionConfig = new System.Windows.Forms.Label();
			this.lbStatusConfig = new System.Windows.Forms.Label();
			base.SuspendLayout();
			this.lbCaptionDone.AutoSize = true;
			this.lbCaptionDone.Location = new System.Drawing.Point(36, 50);
			this.lbCaptionDone.Name = "lbCaptionDone";
			this.lbCaptionDone.Size = new System.Drawing.Size(33, 13);
			this.lbCaptionDone.TabIndex = 41;
			this.lbCaptionDone.Text = "Done";
			this.lbStatusDone.AutoSize = true;
			this.lbStatusDone.Font = new System.Drawing.Font("Webdings", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 2);
			this.lbStatusDone.Location = new System.Drawing.Point(8, 46);
			this.lbStatusDone.Name = "lbStatusDone";
			this.lbStatusDone.Size = new System.Drawing.Size(20, 17);
			this.lbStatusDone.TabIndex = 40;
			this.lbStatusDone.Text = "c";
			this.lbCaptionStart.AutoSize = true;
			this.lbCaptionStart.Location = new System.Drawing.Point(36, 30);
			this.lbCaptionStart.Name = "lbCaptionStart";
			this.lbCaptionStart.Size = new System.Drawing.Size(130, 13);
			this.lbCaptionStart.TabIndex = 39;
			this.lbCaptionStart.Text = "Starting the PC/SC Bridge";
			this.lbStatusStart.AutoSize = true;
			this.lbStatusStart.Font = new System.Drawing.Font("Webdings", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 2);
			this.lbStatusStart.Location = new System.Drawing.Point(8, 26);
			this.lbStatusStart.Name = "lbStatusStart";
			this.lbStatusStart.Size = new System.Drawing.Size(20, 17);
			this.lbStatusStart.TabIndex = 38;
			this.lbStatusStart.Text = "c";
			this.lbCaptionConfig.AutoSize = true;
			this.lbCaptionConfig.Location = new System.Drawing.Point(36, 10);
			this.lbCaptionConfig.Name = "lbCaptionConfig";
			this.lbCaptionConfig.Size = new System.Drawing.Size(122, 13);
			this.lbCaptionConfig.TabIndex = 37;
			this.lbCaptionConfig.Text = "Saving the configuration";
			this.lbStatusConfig.AutoSize = true;
			this.lbStatusConfig.Font = new System.Drawing.Font("Webdings", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 2);
			this.lbStatusConfig.Location = new System.Drawing.Point(8, 6);
			this.lbStatusConfig.Name = "lbStatusConfig";
			this.lbStatusConfig.Size = new System.Drawing.Size(20, 17);
			this.lbStatusConfig.TabIndex = 36;
			this.lbStatusConfig.Text = "c";
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(800, 450);
			base.Controls.Add(this.lbCaptionDone);
			base.Controls.Add(this.lbStatusDone);
			base.Controls.Add(this.lbCaptionStart);
			base.Controls.Add(this.lbStatusStart);
			base.Controls.Add(this.lbCaptionConfig);
			base.Controls.Add(this.lbStatusConfig);
			base.Name = "WizardInstallingDynamic";
			this.Text = "WizardInstallingDynamic";
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}

/*
 * Shows one bridge driver instance as three stacked panels (driver info, link configuration,
 * runtime status) and launches start, stop and uninstall commands for it through
 * PcscBridgeInvoker. SetDriverInfo, SetInstanceConfig and SetInstanceRuntime each compare their
 * argument with the last stored value and return early when it is unchanged, so callers can push
 * the same data repeatedly. SetInstanceRuntime sets the status through SetStatus, which sets which
 * buttons are enabled and fires OnRefresh. The setters resize panels, and UpdateHeight then
 * resizes the whole control and fires OnSizeChanged.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Link;

namespace VeldaNix.PCSC.Bridge.Forms
{
	public partial class PcscBridgeInstanceControl : UserControl
	{
		/// <summary>
		/// Called by SetStatus with the new status every time a status is set, even if it equals
		/// the previous one.
		/// </summary>
		public delegate void ExpanderHeaderCallback(StatusE status);
		/// <summary>
		/// Called by UpdateHeight only when the computed height differs from the current one.
		/// </summary>
		public delegate void SizeChangedCallback();

		/// <summary>
		/// NotRunning is set for a null runtime, Running for a runtime that is not connected, and
		/// Connected for a connected runtime.
		/// </summary>
		public enum StatusE
		{
			NotRunning,
			Running,
			Connected,
			Error
		}

		public PcscBridgeExpanderApp.PcscBridgeExpander hExpander { get; set; }
		public ExpanderHeaderCallback OnRefresh;
		public SizeChangedCallback OnSizeChanged;

		/// <summary>
		/// Last values passed to the setters, kept so that an unchanged value can be detected and
		/// skipped.
		/// </summary>
		private DriverAccess.DriverInfo oldDriverInfo = null;
		private BridgeConfig.StaticInstanceConfig oldBridgeStaticConfig = null;
		private BridgeConfig.InstanceRuntime oldInstanceRuntime = null;
		/// <summary>
		/// Holds the Connected flag of the last non-null runtime. It is checked separately, so a
		/// change in Connected alone still redraws even when Equals reports the runtime objects as
		/// equal.
		/// </summary>
		private bool oldInstanceStatus = false;
		
		/// <summary>
		/// Stays 0 until SetDriverInfo runs. It is used in log messages and, in decimal, in the
		/// command lines built by the button handlers.
		/// </summary>
		private int instanceNumber = 0;
		/// <summary>
		/// Null until driver info arrives. It is rebuilt by both SetDriverInfo and
		/// SetInstanceConfig, because either may arrive first.
		/// </summary>
		public string instanceHeader { get; private set; }

		public StatusE bridgeInstanceStatus { get; set; }

		public PcscBridgeInstanceControl()
		{
			InitializeComponent();

			// Forced, because oldInstanceRuntime is already null and an unforced null would return
			// early. Forcing fills the status panel with "Not running" and sets the buttons.
			this.SetInstanceRuntime(null, true);

			this.UpdateHeight();
		}

		/// <summary>
		/// Adds up the heights of the driver info, config and status panels that are visible;
		/// pBridgeControl is not counted.
		/// </summary>
		public void UpdateHeight()
		{
			int height = 0;

			if(this.pDriverInfo.Visible)
				height += this.pDriverInfo.Height;

			if(this.pDriverConfig.Visible)
				height += this.pDriverConfig.Height;

			if(this.pBridgeStatus.Visible)
				height += this.pBridgeStatus.Height;

			if (this.Height != height)
			{
				Logger.Trace("Height changed from {0} to {1}", this.Height, height);

				this.Height = height;

				if (OnSizeChanged != null)
				{
					Logger.Trace("Notify parent of new height...");
					OnSizeChanged();
				}
			}		
		}

		/// <summary>
		/// Two nulls are equal and a single null is not. Objects of different runtime types are
		/// unequal before Equals is consulted, so the result depends on how each type implements
		/// Equals.
		/// </summary>
		public bool ObjectsAreEquals(object a, object b)
		{
			if((a==null)&&(b==null))
				return true;

			if((a==null)||(b==null))
				return false;

			if(a.GetType()!=b.GetType())
				return false;

			if(!a.Equals(b))
			{
				Logger.Debug("A != B");
				return false;
			}

			return true;
		}

		public void SetDriverInfo(DriverAccess.DriverInfo driverInfo)
		{
			if(this.ObjectsAreEquals(driverInfo, this.oldDriverInfo))
			{
				Logger.Debug("Driver info of instance #{0} is unchanged", instanceNumber);
				return;
			}				

			oldDriverInfo = driverInfo;
			// Only reached with a non-null value once a previous driver info has been stored.
			instanceNumber = driverInfo.InstanceNumber;
			Logger.Trace("Driver info of instance #{0} has changed", instanceNumber);

			eDriverName.Text = driverInfo.DriverName;
			eDriverInf.Text = driverInfo.InfFileName;

			if(driverInfo.Parameters != null)
			{
				string[] lines = driverInfo.Parameters.ReaderNames;
				ePcscReaders.Lines = lines;

				// Each reader name after the first adds 15 pixels. For example, 3 names give a
				// text box of 20 + 15*2 = 50 and a panel of 46 + 30 = 76, while 0 or 1 names give
				// 20 and 46.
				if (lines.Length <= 1)
				{
					ePcscReaders.Height = 20;
					pDriverInfo.Height = 46;
				}
				else
				{
					ePcscReaders.Height = 20 + (15 * (lines.Length - 1));
					pDriverInfo.Height = 46 + (15 * (lines.Length - 1));
				}
			}
			else
			{
				ePcscReaders.Text = "";
				ePcscReaders.Height = 20;
				pDriverInfo.Height = 46;
			}

			// X04 gives four uppercase hex digits, so instance 26 shows as "#001A". Once config is
			// known, the link type and server are appended, separated by two spaces.
			if ((oldDriverInfo != null) && (oldBridgeStaticConfig != null))
				instanceHeader = String.Format("#{0:X04}  {1}  {2}", oldDriverInfo.InstanceNumber, oldBridgeStaticConfig.LinkType, 
					oldBridgeStaticConfig.Server);
			else if(oldDriverInfo != null)
				instanceHeader = String.Format("#{0:X04}", oldDriverInfo.InstanceNumber);

			// Needed because pDriverInfo may just have changed height.
			this.UpdateHeight();
		}

		public void SetInstanceConfig(BridgeConfig.StaticInstanceConfig bridgeStaticConfig)
		{
			if(this.ObjectsAreEquals(bridgeStaticConfig, this.oldBridgeStaticConfig))
			{
				Logger.Debug("Configuration of instance #{0} is unchanged", instanceNumber);
				return;
			}

			oldBridgeStaticConfig = bridgeStaticConfig;
			Logger.Trace("Configuration of instance #{0} has changed", instanceNumber);

			// Hide optional fields first so that a change of link type does not leave the previous
			// type's fields showing. Ping is shown again but stays disabled unless a case turns it on.
			lbConfigurationTitle1.Visible = false;
			eConfigurationValue1.Visible = false;
			lbConfigurationTitle2.Visible = false;
			eConfigurationValue2.Visible = false;
			btnPing.Visible = true;
			btnPing.Enabled = false;

			// Each recognised link type fills its own captions and values. An unrecognised type
			// shows its raw string with no extra rows, and Ping stays visible but disabled.
			switch (bridgeStaticConfig.LinkType)
			{
				case "PipeServer":
					eLinkType.Text = T._("PIPE, server");
					lbConfigurationTitle1.Text = T._("Name of pipe:");
					eConfigurationValue1.Text = bridgeStaticConfig.PipeName;
					lbConfigurationTitle1.Visible = true;
					eConfigurationValue1.Visible = true;
					break;

				case "PipeClient":
					eLinkType.Text = T._("PIPE, client");
					lbConfigurationTitle1.Text = T._("Name of pipe:");
					eConfigurationValue1.Text = bridgeStaticConfig.PipeName;
					lbConfigurationTitle1.Visible = true;
					eConfigurationValue1.Visible = true;
					this.btnPing.Visible = false;
					btnPing.Enabled = false;
					break;

				case "TcpServer":
					eLinkType.Text = T._("TCP, server");
					lbConfigurationTitle1.Text = T._("Address or name of server:");
					eConfigurationValue1.Text = bridgeStaticConfig.Server;
					lbConfigurationTitle2.Text = T._("TCP port:");
					// A port of 0 means the bridge default, so BridgeLink.DefaultTcpPort is shown
					// inside the "Default (...)" text.
					if (bridgeStaticConfig.TcpPort == 0)
						eConfigurationValue2.Text = T._("Default ({0})", BridgeLink.DefaultTcpPort);
					else
						eConfigurationValue2.Text = bridgeStaticConfig.TcpPort.ToString();
					lbConfigurationTitle2.Visible = true;
					eConfigurationValue2.Visible = true;
					break;

				case "TcpClient":
					eLinkType.Text = T._("TCP, client");
					lbConfigurationTitle1.Text = T._("Address or name of server:");
					eConfigurationValue1.Text = bridgeStaticConfig.Server;
					lbConfigurationTitle1.Visible = true;
					eConfigurationValue1.Visible = true;
					lbConfigurationTitle2.Text = T._("TCP port:");
					if (bridgeStaticConfig.TcpPort == 0)
						eConfigurationValue2.Text = T._("Default ({0})", BridgeLink.DefaultTcpPort);
					else
						eConfigurationValue2.Text = bridgeStaticConfig.TcpPort.ToString();
					lbConfigurationTitle2.Visible = true;
					eConfigurationValue2.Visible = true;
					// Only the TCP client case enables Ping. PipeClient and BleClient hide the
					// button.
					btnPing.Enabled = true;
					break;

				case "BleClient":
					eLinkType.Text = T._("BLE, client");
					lbConfigurationTitle1.Text = T._("Address or name of server:");
					eConfigurationValue1.Text = bridgeStaticConfig.Server;
					lbConfigurationTitle1.Visible = true;
					eConfigurationValue1.Visible = true;
					lbConfigurationTitle2.Visible = false;
					eConfigurationValue2.Visible = false;
					this.btnPing.Visible = false;
					btnPing.Enabled = false;
					break;

				default:
					eLinkType.Text = bridgeStaticConfig.LinkType;
					break;
			}

			// Repeats the header logic from SetDriverInfo, so the header is correct whichever
			// setter is called last.
			if ((oldDriverInfo != null) && (oldBridgeStaticConfig != null))
				instanceHeader = String.Format("#{0:X04}  {1}  {2}", oldDriverInfo.InstanceNumber, oldBridgeStaticConfig.LinkType, 
					oldBridgeStaticConfig.Server);
			else if (oldDriverInfo != null)
				instanceHeader = String.Format("#{0:X04}", oldDriverInfo.InstanceNumber);
		}

		/// <summary>
		/// Remove and Start are enabled only when NotRunning, and Stop in every other status.
		/// Because Start and Stop are always opposite, cbExecDebug ends up enabled again, undoing
		/// the disabling done by the click handlers.
		/// </summary>
		private void SetStatus(StatusE status)
		{
			this.bridgeInstanceStatus = status;

			this.btnRemove.Enabled = (status == StatusE.NotRunning);
			this.btnStop.Enabled = (status != StatusE.NotRunning);
			this.btnStart.Enabled = (status == StatusE.NotRunning);
			this.cbExecDebug.Enabled = (this.btnRemove.Enabled || this.btnStop.Enabled || this.btnStart.Enabled);

			if (OnRefresh != null)
				OnRefresh(status);

			this.UpdateHeight();
		}

		/// <summary>
		/// Returns early only when not forced, the runtime equals the stored one and, for a
		/// non-null runtime, Connected has not changed.
		/// </summary>
		public void SetInstanceRuntime(BridgeConfig.InstanceRuntime instanceRuntime, bool force = false)
		{
			// Nothing changed
			if (!force && (this.ObjectsAreEquals(instanceRuntime, this.oldInstanceRuntime)))
			{
				if(instanceRuntime != null)
				{
					if(this.oldInstanceStatus == instanceRuntime.Connected)
					{
						Logger.Debug("Runtime data of instance #{0} is unchanged", instanceNumber);
						return;
					}
				}
				else
				{
					Logger.Debug("Runtime data of instance #{0} is unchanged", instanceNumber);
					return;
				}
			}

			this.oldInstanceRuntime = instanceRuntime;

			// A null runtime leaves oldInstanceStatus at its last value.
			if(instanceRuntime != null)
				this.oldInstanceStatus = instanceRuntime.Connected;

			if(!force)
				Logger.Trace("Runtime data of instance #{0} has changed", instanceNumber);

			// bridge is stopped
			if (instanceRuntime == null)
			{
				eBridgeStatus.Text = T._("Not running");

				this.lbRuntimeMode.Visible = false;
				this.eRuntimeMode.Visible = false;
				this.lbProcessName.Visible = false;
				this.eProcessName.Visible = false;
				this.lbProcessID.Visible = false;
				this.eProcessID.Visible = false;
				this.lbRunningSince.Visible = false;
				this.eRunningSince.Visible = false;
				this.lbLinkDescription.Visible = false;
				this.eLinkDescription.Visible = false;
				this.lbLinkConnectedSince.Visible = false;
				this.eLinkConnectedSince.Visible = false;

				// The status panel is 67 pixels with only the status row and the process rows, and
				// grows to 107 when the two link rows are shown.
				this.pBridgeStatus.Height = 67;
				this.SetStatus(StatusE.NotRunning);
			}
			else
			{
				this.lbRuntimeMode.Visible = true;
				this.eRuntimeMode.Visible = true;
				this.lbProcessName.Visible = true;
				this.eProcessName.Visible = true;
				this.lbProcessID.Visible = true;
				this.eProcessID.Visible = true;
				this.lbRunningSince.Visible = true;
				this.eRunningSince.Visible = true;

				eRuntimeMode.Text = instanceRuntime.Service?T._("Service"):T._("User land");
				eProcessName.Text = instanceRuntime.ProcessName;
				eProcessID.Text = instanceRuntime.ProcessId.ToString();
				eRunningSince.Text = instanceRuntime.RunningSince;

				// device is connected
				if (instanceRuntime.Connected)
				{
					eBridgeStatus.Text = T._("Active");
					eLinkDescription.Text = instanceRuntime.LinkDescription;
					eLinkConnectedSince.Text = instanceRuntime.ConnectedSince;

					this.lbLinkDescription.Visible = true;
					this.eLinkDescription.Visible = true;
					this.lbLinkConnectedSince.Visible = true;
					this.eLinkConnectedSince.Visible = true;
					this.pBridgeStatus.Height = 107;
					SetStatus(StatusE.Connected);
				}
				else
				{
					eBridgeStatus.Text = T._("Waiting for reader");
					this.lbLinkDescription.Visible = false;
					this.eLinkDescription.Visible = false;
					this.lbLinkConnectedSince.Visible = false;
					this.eLinkConnectedSince.Visible = false;
					this.pBridgeStatus.Height = 67;
					SetStatus(StatusE.Running);
				}
			}

			// Reached on every path that was not skipped; it applies the new status panel height
			// to the whole control.
			this.UpdateHeight();
		}

		/// <summary>
		/// Pings whatever eConfigurationValue1 holds. Ping is enabled only in the TCP client case,
		/// where that is the server address.
		/// </summary>
		private void btnPing_Click(object sender, EventArgs e)
		{
			if (!Network.Ping(eConfigurationValue1.Text))
			{
				MessageBox.Show(this, T._("Please check that the device is up and running, and that its " +
					"configuration has not been altered."),
					T._("Ping failed"),
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			MessageBox.Show(this, T._("Address is OK, device is alive!"),
				T._("Ping successful"),
				MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// The disabled buttons are enabled again only when a later SetInstanceRuntime call reaches
		/// SetStatus. For instance 5 without the debug box, the command is "start --instance=5
		/// --verbose=6" with false as the second argument; with the box checked it is "run" plus
		/// --pause, with true.
		/// </summary>
		private void btnStart_Click(object sender, EventArgs e)
		{
			this.btnStart.Enabled = false;
			this.btnRemove.Enabled = false;
			this.cbExecDebug.Enabled = false;

			if (this.cbExecDebug.Checked)
				PcscBridgeInvoker.Execute(String.Format("run --instance={0} --pause --verbose=6",
					instanceNumber),
					true);
			else
				PcscBridgeInvoker.Execute(String.Format("start --instance={0} --verbose=6",
					instanceNumber),
					false);
		}

		/// <summary>
		/// Without the debug box, the plain stop command has no --verbose option.
		/// </summary>
		private void btnStop_Click(object sender, EventArgs e)
		{
			this.btnStop.Enabled = false;
			this.cbExecDebug.Enabled = false;

			if (this.cbExecDebug.Checked)
				PcscBridgeInvoker.Execute(String.Format("stop --instance={0} --pause --verbose=6",
					instanceNumber),
					true);
			else
				PcscBridgeInvoker.Execute(String.Format("stop --instance={0}", instanceNumber),
				false);
		}

		/// <summary>
		/// The confirmation defaults to No (Button2), and nothing runs unless Yes is chosen. Both
		/// branches pass true to Execute and add --clear; the debug branch also adds --pause and
		/// --verbose=6.
		/// </summary>
		private void btnRemove_Click(object sender, EventArgs e)
		{
			DialogResult res = MessageBox.Show(this,
				T._("You are about to remove PC/SC Bridge Driver instance {0}.", instanceNumber)+"\n"+
				T._("This operation can not be cancelled. If you change your mind, you'll have to " +
				"re-install a blank instance and perform its configuration again.")+"\n"+
				T._("Are you sure you want to delete this instance?"),
				T._("Uninstall Bridge Driver?"),
				MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

			if (res != DialogResult.Yes)
				return;

			this.btnRemove.Enabled = false;
			this.cbExecDebug.Enabled = false;

			if (this.cbExecDebug.Checked)
				PcscBridgeInvoker.Execute(String.Format("driver-uninstall --instance={0} --clear --pause --verbose=6",
					instanceNumber),
					true);
			else
				PcscBridgeInvoker.Execute(String.Format("driver-uninstall --instance={0} --clear",
					instanceNumber),
					true);
		}
	}
}

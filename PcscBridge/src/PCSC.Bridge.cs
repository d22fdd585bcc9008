/*
 * Runs a Windows service that starts a bridge engine for each configured PC/SC driver instance,
 * each connected by a pipe, TCP or BLE link. OnStart checks the license and hands the slow work to
 * a StartProc thread, which waits out an optional boot delay, makes sure the smart card service
 * runs, may launch the MonitorProc reader watcher, and then spawns one RunInstanceProc thread per
 * eligible instance. The threads share the volatile running flag, which only StartProc sets and
 * OnStop and OnShutdown clear, and two mutexes that order start-up. Power events suspend or resume
 * running engines, and ProjectInstaller registers the service.
 */
using Microsoft.Win32;
using VeldaNix.LibCs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using SCARD = VeldaNix.PCSC.SCARD;
using BridgeConfig = VeldaNix.PCSC.Bridge.Config.BridgeConfig;
using DriverAccess = VeldaNix.PCSC.Bridge.Driver.DriverAccess;
using BridgeLink = VeldaNix.PCSC.Bridge.Link.BridgeLink;
using System.Diagnostics;
using VeldaNix.LibCs.Windows;
using VeldaNix.PCSC;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Utils;

namespace VeldaNix.PCSC.Bridge
{
	internal class PcscBridgeService : ServiceBase
	{
		/// <summary>
		/// Used as the logger source, the event log source and the installed service name, so all
		/// three stay the same.
		/// </summary>
		public const string ServiceName = "VeldaNixPcscBridge";
		/// <summary>
		/// Every log file name starts with this, e.g. PcscBridgeService.log, or with a process id
		/// and an instance number appended.
		/// </summary>
		private const string ServiceLogFileBaseName = "PcscBridgeService";

		/// <summary>
		/// Milliseconds of system uptime; below this, StartProc treats the machine as still booting
		/// and applies the configured start-up delay.
		/// </summary>
		public const int SystemStartUpTimeout = 60000;
		/// <summary>
		/// Wait hint in milliseconds sent to the service manager with the StartPending and
		/// StopPending states.
		/// </summary>
		public const int ControlTimeout = 5000;

		/// <summary>
		/// Read by the start, monitor and runner threads while service manager callbacks write it;
		/// every loop and wait in those threads checks it to end early.
		/// </summary>
		private volatile bool running;
		/// <summary>
		/// StartProc holds it while creating the monitor thread and while spawning runner threads;
		/// MonitorProc and RunInstanceProcEx wait on it, so they go on only once that phase is
		/// over.
		/// </summary>
		private readonly System.Threading.Mutex serviceStartingMutex = new System.Threading.Mutex();
		/// <summary>
		/// Lets only one instance at a time run the phase from driver lookup to a started engine;
		/// RunInstanceProcEx releases it on every exit path from that phase.
		/// </summary>
		private readonly System.Threading.Mutex instanceStartingMutex = new System.Threading.Mutex();

		private Logger serviceLogger;
		private readonly BridgeConfig bridgeConfig;
		/// <summary>
		/// Set in OnStart and read later by every runner thread to decide which links may run and
		/// whether the engine stops itself.
		/// </summary>
		private License.VerifyE bridgeLicense;
		/// <summary>
		/// Keyed by instance number; a second start of the same number replaces the entry. Filled
		/// by StartAllInstances and emptied by OnStop after the waits.
		/// </summary>
		private readonly Dictionary<int, System.Threading.Thread> runnerThreads = new Dictionary<int, System.Threading.Thread>();
		private System.Threading.Thread monitorThread;
		private System.Threading.Thread startThread;

		public PcscBridgeService(string[] args)
		{
			// Off: debug output follows LogDebug and syslog, if configured, opens at LogLevel.
			bool simulateLinux = false;

			// Child logger of the program logger; event log output is opened first so failures in
			// the file set-up below still reach the event log.
			serviceLogger = new Logger(Program.logger, ServiceName);
			serviceLogger.openEventLog(Logger.Level.Info, "Application", ServiceName);

			bridgeConfig = new BridgeConfig();
			// The debug flags are process-wide statics of both libraries, so they affect every
			// instance, not just this service.
			if (bridgeConfig.LogDebug || simulateLinux)
			{
				Library.Debug = true;
				Link.Library.Debug = true;
			}
			if (simulateLinux)
			{
				if (bridgeConfig.LogToSyslog)
					serviceLogger.openSysLog(Logger.Level.Notice);
			}
			else
			{
				if (bridgeConfig.LogToSyslog)
					serviceLogger.openSysLog(bridgeConfig.LogLevel);
			}

			string logFileName;
			// With per-process logs and process id 4321 the name becomes
			// PcscBridgeService-4321.log; otherwise all runs share PcscBridgeService.log.
			if (bridgeConfig.ServiceLogByProcess)
				logFileName = string.Format("{0}-{1}.log", ServiceLogFileBaseName, Process.GetCurrentProcess().Id);
			else
				logFileName = string.Format("{0}.log", ServiceLogFileBaseName);

			logFileName = Path.Combine(bridgeConfig.LogDirectory, logFileName);

			serviceLogger.trace("Logging to file {0}, level {1}", logFileName, bridgeConfig.ServiceLogLevel);
			serviceLogger.openLogFile(bridgeConfig.ServiceLogLevel, logFileName, bridgeConfig.LogByDate);

			if (args != null && args.Length > 0)
			{
				serviceLogger.trace("Arguments:");
				foreach (var arg in args)
					serviceLogger.trace("\t{0}", arg);
			}

			// Creates the housekeeping timer, which is enabled at once with a first tick after 30
			// seconds.
			InitializeComponent();

			// Subscribes to the static system event; its handler forwards suspend and resume to
			// the running engines.
			SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
		}

		/// <summary>
		/// Resume and Suspend act on the instances; StatusChange is only logged and any other mode
		/// is ignored.
		/// </summary>
		private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			serviceLogger.trace("Power mode change {0}", e.Mode);
			
			switch (e.Mode)
			{
				case PowerModes.Resume:
					serviceLogger.info("Power mode changed -> Resume");
					ResumeAllInstances();
					break;

				case PowerModes.Suspend:
					serviceLogger.trace("Power mode changed -> Suspend");
					SuspendAllInstances();
					break;

				case PowerModes.StatusChange:
					serviceLogger.trace("PowerModes.StatusChange event {0}", e.ToString());
					break;
			}
		}

		/// <summary>
		/// Reports StartPending, logs versions, then checks the license and reports Running before
		/// the start thread finishes, so the service manager is not kept waiting for the boot delay
		/// or the smart card service.
		/// </summary>
		protected override void OnStart(string[] args)
		{ 
			serviceLogger.info("Starting service");

			Services.SetServiceStatus(ServiceHandle, Services.ServiceState.StartPending, ControlTimeout);

			if (args != null && args.Length > 0)
			{
				Logger.Trace("Arguments:");
				foreach (var arg in args)
					Logger.Trace("\t{0}", arg);
			}

			serviceLogger.info("{0} version {1}", AppInfo.Name, AppInfo.LongVersion);
			serviceLogger.info(AppInfo.Copyright);

			serviceLogger.info("Version of libraries:");
			serviceLogger.info("\tVeldaNix.PCSC.Bridge      : {0}", Library.ModuleInfo.LongVersion);
			serviceLogger.info("\tVeldaNix.PCSC.Bridge.Link : {0}", Link.Library.ModuleInfo.LongVersion);

			// A freshly read configuration is used for the license check; StartProc and the
			// instances use the one read in the constructor.
			var bridgeConfig = new BridgeConfig();
			serviceLogger.trace("Checking license");
			bridgeLicense = License.Verify(bridgeConfig, out var message);
			// SimulateNoLicense overrides any result, while SimulateFreeLicense only downgrades a
			// full license to freeware.
			if (bridgeConfig.SimulateNoLicense)
				bridgeLicense = License.VerifyE.NoLicense;
			if (bridgeConfig.SimulateFreeLicense && bridgeLicense == License.VerifyE.FullLicense)
				bridgeLicense = License.VerifyE.FreeLicense;

			switch (bridgeLicense)
			{
				case License.VerifyE.FullLicense:
					serviceLogger.info("License: Open");
					break;

				case License.VerifyE.FreeLicense:
					serviceLogger.info("License: Freeware");
					break;

				case License.VerifyE.NoLicense:
					serviceLogger.warning("No license");
					break;

				case License.VerifyE.Invalid:
					serviceLogger.error("Invalid license ({0})", message);
					break;

				case License.VerifyE.Corrupt:
					serviceLogger.error("Invalid license Library ({0})", message);
					break;
			}

			// Only these three results start the service; Invalid, Corrupt or any other value
			// reports Stopped without a start thread.
			if (bridgeLicense == License.VerifyE.FullLicense || bridgeLicense == License.VerifyE.NoLicense || bridgeLicense == License.VerifyE.FreeLicense)
			{
				serviceLogger.info("Service is ready to start");
				startThread = new System.Threading.Thread(StartProc);
				startThread.Start();
				Services.SetServiceStatus(ServiceHandle, Services.ServiceState.Running, 0);
			}
			else
			{
				serviceLogger.warning("Service refuses to start");
				Services.SetServiceStatus(ServiceHandle, Services.ServiceState.Stopped, 0);
			}
		}

		/// <summary>
		/// Clears running first so every loop can end, then wakes and joins the start thread and
		/// the monitor, stops the engines, and finally waits for the runner threads before
		/// reporting Stopped.
		/// </summary>
		protected override void OnStop()
		{
			serviceLogger.info("Stopping service");

			Services.SetServiceStatus(ServiceHandle, Services.ServiceState.StopPending, ControlTimeout);

			running = false;

			if (startThread != null)
			{
				serviceLogger.trace("Cancel the start procedure...");
				try
				{
					// Interrupt wakes a thread blocked in Sleep, Join or a wait by throwing inside
					// it; any exception here is ignored so the stop always proceeds.
					startThread.Interrupt();
					startThread.Join();
				}
				catch (Exception) { }
				startThread = null;
			}

			if (monitorThread != null)
			{
				serviceLogger.trace("Stop the PC/SC monitor...");
				try
				{
					monitorThread.Interrupt();
					monitorThread.Join();
				}
				catch (Exception) { }
				monitorThread = null;
			}

			// Stopping the engines makes bridge.Join return in each runner thread, so the joins
			// below can finish.
			StopAllInstances();

			serviceLogger.trace("Waiting for all threads to terminate...");
			foreach (var entry in runnerThreads)
			{
				if (entry.Value.IsAlive)
				{
					serviceLogger.trace("Waiting for termination of instance {0}", entry.Key);
					// Threads are waited on one after another, up to 3000 ms each, so a stop takes
					// longer with more stuck instances.
					if (entry.Value.Join(3000))
						serviceLogger.trace("Instance {0} has stopped", entry.Key);
					else
					{
						// A thread still alive after its wait is interrupted and then aborted,
						// each attempt ignoring its own exception.
						serviceLogger.trace("Killing instance {0} that is still running...", entry.Key);
						try
						{
							entry.Value.Interrupt();
						}
						catch (Exception) { }
						try
						{
							entry.Value.Abort();
						}
						catch (Exception) { }
					}
				}
			}
			// Emptied so a later start begins with no stale threads.
			runnerThreads.Clear();

			serviceLogger.info("Service is stopped");

			Services.SetServiceStatus(ServiceHandle, Services.ServiceState.Stopped, 0);
		}

		/// <summary>
		/// Only clears the flag and stops the engines; unlike OnStop it neither joins threads nor
		/// reports a status.
		/// </summary>
		protected override void OnShutdown()
		{
			serviceLogger.info("System is shutting down");
			running = false;
			StopAllInstances();
		}

		/// <summary>
		/// Runs on its own thread from OnStart; any cancel path jumps to the label at the end,
		/// which reports Stopped.
		/// </summary>
		private void StartProc()
		{
			running = true;

			/* StartUp delay ? */
			// Read unsigned: the signed count goes negative after about 25 days of uptime.
			if ((uint)Environment.TickCount < SystemStartUpTimeout)
			{
				// A tick count below 60000 means the machine booted less than a minute ago.
				serviceLogger.trace("System is starting-up");

				if (bridgeConfig.ServiceStartUpDelay > 0)
				{
					// Counts from the delay down to 0 inclusive, so a delay of 5 gives six
					// one-second sleeps; running is checked after each.
					for (int i = bridgeConfig.ServiceStartUpDelay; i >= 0; i--)
					{
						try
						{
							System.Threading.Thread.Sleep(1000);
							if (!running)
								goto cancel_start;
							serviceLogger.trace("Starting in {0}s...", i);
						}
						catch (Exception e)
						{
							// An Interrupt from OnStop lands here and cancels the start.
							serviceLogger.trace(e.Message);
							goto cancel_start;
						}
					}
				}
			}
			else
			{
				serviceLogger.trace("System is already alive");
			}

			if (!running)
				goto cancel_start;

			/* Try to auto-start PC/SC service if not running yet */
			if (bridgeConfig.StartPcscService)
			{
				serviceLogger.trace("Make sure PC/SC Service is running");
				// SCardSvr is the Windows smart card service that the PC/SC calls below depend on.
				ServiceController pcsc = new ServiceController("SCardSvr");
				bool pcscIsStarting = false;

				if (pcsc != null)
				{
					try
					{
						if (pcsc.Status != ServiceControllerStatus.Running && pcsc.Status != ServiceControllerStatus.StartPending)
						{
							serviceLogger.info("Starting PC/SC Service");
							pcsc.Start();
							pcscIsStarting = true;
						}

						// Loops every 100 ms while the reported status is StartPending; besides a
						// status change, only a cleared running flag ends it.
						while (pcsc.Status == ServiceControllerStatus.StartPending)
						{
							serviceLogger.trace("PC/SC Service is starting...");
							System.Threading.Thread.Sleep(100);
							if (!running)
								goto cancel_start;
						}

						serviceLogger.trace("Status of PC/SC Service: {0}", pcsc.Status.ToString());

						// A smart card service that did not reach Running stops this service
						// directly, without the cancel label.
						if (pcsc.Status != ServiceControllerStatus.Running)
						{
							serviceLogger.error("PC/SC Service is not running, can't start the PC/SC Bridge.");
							Services.SetServiceStatus(ServiceHandle, Services.ServiceState.Stopped, 0);
							return;
						}
					}
					catch (Exception e)
					{
						serviceLogger.warning("Can't control PC/SC Service");
						serviceLogger.warning(e.Message);
					}
					finally
					{
						// Runs on every exit from the try, including the goto and the return.
						pcsc.Dispose();
					}
				}
				else
				{
					serviceLogger.warning("PC/SC Service not found");
				}

				// The extra second is spent only when this code started the service itself.
				if (pcscIsStarting && running)
					System.Threading.Thread.Sleep(1000);
			}

			if (!running)
				goto cancel_start;

			if (bridgeConfig.ServicePcscMonitor)
			{
				serviceLogger.trace("Starting PC/SC monitor");
				// Holding the mutex means MonitorProc's first WaitOne blocks until the release
				// below.
				serviceStartingMutex.WaitOne();
				monitorThread = new System.Threading.Thread(MonitorProc);
				monitorThread.Start();
				serviceStartingMutex.ReleaseMutex();

				try
				{
					// A one-second pause follows the monitor's launch; an interrupt or a cleared
					// flag during it cancels the start.
					System.Threading.Thread.Sleep(1000);
					if (!running)
						goto cancel_start;
				}
				catch (Exception e)
				{
					serviceLogger.trace(e.Message);
					goto cancel_start;
				}
			}

			serviceLogger.info("Starting all instances");
			// Held while every runner thread is spawned; each runner's first WaitOne in
			// RunInstanceProcEx blocks until this release, so none proceeds before all are
			// created.
			serviceStartingMutex.WaitOne();
			StartAllInstances();
			serviceStartingMutex.ReleaseMutex();
			return;

			cancel_start:
			serviceLogger.info("Start cancelled!");
			Services.SetServiceStatus(ServiceHandle, Services.ServiceState.Stopped, 0);
		}

		/// <summary>
		/// A thread is started for an instance only if it has a static configuration, wants to run
		/// in the service and has no running engine; n counts threads started, not engines that
		/// succeed.
		/// </summary>
		private void StartAllInstances()
		{
			int n = 0;

			// A null list means the driver configurations could not be read, and nothing is
			// started.
			List<DriverAccess.DriverInfo> drivers = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.GenericRead);
			if (drivers != null)
			{
				foreach (DriverAccess.DriverInfo driver in drivers)
				{
					serviceLogger.debug("Processing instance {0}", driver.InstanceNumber);

					var instanceConfig = BridgeConfig.StaticInstanceConfig.Load(driver.InstanceNumber);
					if (instanceConfig != null)
					{
						if (instanceConfig.RunInService)
						{
							if (!BridgeEngine.IsRunning(driver.InstanceNumber))
							{
								serviceLogger.info("Starting instance {0}", driver.InstanceNumber);

								var instanceThread = new System.Threading.Thread(RunInstanceProc);
								instanceThread.Start(instanceConfig);
								runnerThreads[driver.InstanceNumber] = instanceThread;
								n++;
							}
							else
							{
								serviceLogger.trace("Instance {0} is already running", driver.InstanceNumber);
							}
						}
						else
						{
							serviceLogger.trace("Instance {0} shall be started in user session only", driver.InstanceNumber);
						}
					}
					else
					{
						serviceLogger.trace("Instance {0} does not have a static configuration", driver.InstanceNumber);
					}
				}
			}
			else
			{
				serviceLogger.error("No access to driver configurations");
			}

			serviceLogger.info("{0} instance(s) started", n);
		}

		/// <summary>
		/// Only instances whose engine is running are suspended; a failure is logged and the loop
		/// goes on.
		/// </summary>
		private void SuspendAllInstances()
		{
			serviceLogger.info("Suspending all instances");

			List<DriverAccess.DriverInfo> drivers = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.GenericRead);
			if (drivers != null)
			{
				foreach (DriverAccess.DriverInfo driver in drivers)
				{
					if (BridgeEngine.IsRunning(driver.InstanceNumber))
					{
						serviceLogger.trace("Suspending instance {0}", driver.InstanceNumber);

						if (!BridgeEngine.Suspend(driver.InstanceNumber))
							serviceLogger.error("Failed to suspend instance {0}", driver.InstanceNumber);
					}
				}
			}
		}

		/// <summary>
		/// Mirrors the suspend pass, resuming only engines that are running.
		/// </summary>
		private void ResumeAllInstances()
		{
			serviceLogger.info("Resuming all instances");

			List<DriverAccess.DriverInfo> drivers = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.GenericRead);
			if (drivers != null)
			{
				foreach (DriverAccess.DriverInfo driver in drivers)
				{
					if (BridgeEngine.IsRunning(driver.InstanceNumber))
					{
						serviceLogger.trace("Resuming instance {0}", driver.InstanceNumber);

						if (!BridgeEngine.Resume(driver.InstanceNumber))
							serviceLogger.error("Failed to resume instance {0}", driver.InstanceNumber);
					}
				}
			}
		}

		/// <summary>
		/// Also called from OnShutdown; each running engine is stopped and failures are only
		/// logged.
		/// </summary>
		private void StopAllInstances()
		{
			serviceLogger.info("Stopping all instances");

			List<DriverAccess.DriverInfo> drivers = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.GenericRead);
			if (drivers != null)
			{
				foreach (DriverAccess.DriverInfo driver in drivers)
				{
					if (BridgeEngine.IsRunning(driver.InstanceNumber))
					{
						serviceLogger.trace("Stopping instance {0}", driver.InstanceNumber);

						if (!BridgeEngine.Stop(driver.InstanceNumber))
							serviceLogger.error("Failed to stop instance {0}", driver.InstanceNumber);
					}
				}
			}
		}

		/// <summary>
		/// Nested loops: the outer one establishes a system-scope context and retries every second
		/// on failure, the middle one builds the reader-state array, and the inner one waits for
		/// changes with a one-second timeout. It only logs what it sees and calls nothing on the
		/// instances.
		/// </summary>
		private void MonitorProc()
		{
			UInt32 rv;
			IntPtr hContext;

			SCARD.READERSTATE[] rgReaderStates;

			string[] readerList;
			int nReadersTotal;
			int j;

			/* Limitation de l'implementation: on ne peut surveiller que 10 lecteurs */
			const int maxReaders = 10;

			const int timeOut = 1000;

			while (running)
			{
				try
				{
					serviceStartingMutex.WaitOne();
					rv = SCARD.EstablishContext(SCARD.SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
					if (rv != SCARD.S_SUCCESS)
					{
						serviceLogger.warning("SCardEstablishContext failed with error " + SCARD.ErrorToMessage(rv));
						// Released before sleeping so StartProc is not blocked during the retry
						// pause.
						serviceStartingMutex.ReleaseMutex();
						System.Threading.Thread.Sleep(timeOut);
						continue;
					}
					serviceStartingMutex.ReleaseMutex();

					while (running)
					{
						/* Le premier element du tableau est l'evenement PNP, suivi des lecteurs */
						nReadersTotal = 0;
						readerList = SCARD.ListReaders(hContext);
						if (readerList != null)
						{
							nReadersTotal = readerList.Length;
							// Readers beyond the first ten in the list are not watched.
							if (nReadersTotal > maxReaders)
							{
								serviceLogger.warning("PC/SC: not able to monitor more than 10 readers (Windows limitation)");
								nReadersTotal = maxReaders;
							}
						}

						// One slot is added for the PnP entry: with 3 readers the array has 4
						// entries, index 0 for PnP and 1 to 3 for the readers.
						nReadersTotal++;
						rgReaderStates = new SCARD.READERSTATE[nReadersTotal];

						for (j = 0; j < rgReaderStates.Length; j++)
						{
							rgReaderStates[j] = new SCARD.READERSTATE();

							if (j == 0)
								rgReaderStates[j].szReader = "\\\\?PNP?\\NOTIFICATION";
							else
								rgReaderStates[j].szReader = readerList[j - 1];

							// Starting from STATE_UNAWARE makes the first GetStatusChange return
							// the current state at once instead of waiting for a change.
							rgReaderStates[j].dwCurrentState = SCARD.STATE_UNAWARE;
							rgReaderStates[j].dwEventState = SCARD.STATE_UNAWARE;
							rgReaderStates[j].cbAtr = 0;
							rgReaderStates[j].rgbAtr = null;
							rgReaderStates[j].pvUserData = IntPtr.Zero;
						}

						serviceLogger.trace("PC/SC: monitoring {0} reader(s)", nReadersTotal);

						while (running)
						{
							rv = SCARD.GetStatusChange(hContext, timeOut, rgReaderStates, (uint)rgReaderStates.Length);

							if (rv == SCARD.E_NO_SERVICE || rv == SCARD.E_SERVICE_STOPPED)
							{
								serviceLogger.warning("PC/SC: no service");
								/* we don't want to call SCardGetStatusChange() again with an invalid hContext */
								break;
							}
							if (!running)
								break;

							// A timeout only repeats the wait with the same array.
							if (rv == SCARD.E_TIMEOUT)
							{
								serviceLogger.debug("PC/SC: no event");
							}
							else if (rv != SCARD.S_SUCCESS)
							{
								// Other errors end the inner loop; the middle loop then rebuilds
								// the array from a fresh reader list with the same context.
								serviceLogger.info("PC/SC: monitor failed with error " + rv);
								break;
							}
							else
							{
								for (j = 0; j < rgReaderStates.Length; j++)
								{
									if ((rgReaderStates[j].dwEventState & SCARD.STATE_CHANGED) != 0)
									{
										if (j == 0)
										{
											serviceLogger.trace("PC/SC: the list of readers has changed");
											// Copying the event state into the current state
											// acknowledges the change, so the next call waits for
											// a new one.
											rgReaderStates[j].dwCurrentState = rgReaderStates[j].dwEventState;

											readerList = SCARD.GetReaderList(hContext, null);
											if (readerList == null)
											{
												serviceLogger.trace("PC/SC: no reader");
											}
											else
											{
												foreach (string r in readerList)
												{
													serviceLogger.trace("PC/SC: {0}", r);
												}
											}
										}
										else
										{
											serviceLogger.trace("PC/SC: status of reader {0} has changed {1:X08}->{2:X08} ({3})",
												rgReaderStates[j].szReader,
												rgReaderStates[j].dwCurrentState, rgReaderStates[j].dwEventState,
												SCARD.ReaderStatusToString(rgReaderStates[j].dwEventState));

											rgReaderStates[j].dwCurrentState = rgReaderStates[j].dwEventState;

											if ((rgReaderStates[j].dwEventState & SCARD.STATE_PRESENT) != 0)
											{
												// The ATR bytes and length come from the state just
												// returned for a present card.
												var atr = new CardBuffer(rgReaderStates[j].rgbAtr, rgReaderStates[j].cbAtr);

												serviceLogger.trace("PC/SC: card in reader {0} is {1}", rgReaderStates[j].szReader, atr.AsString());
											}
										}
									}
								}

								// Starts at 1 so the PnP slot is never dropped. With 4 entries and
								// index 2 unknown, the new array holds entries 0, 1 and 3, and the
								// j-- makes the loop check the entry now at index 2.
								for (j = 1; j < rgReaderStates.Length; j++)
								{
									if ((rgReaderStates[j].dwEventState & SCARD.STATE_CHANGED) != 0 && (rgReaderStates[j].dwEventState & SCARD.STATE_UNKNOWN) != 0)
									{
										var new_rgReaderStates = new SCARD.READERSTATE[rgReaderStates.Length - 1];

										for (int i = 0; i < j; i++)
											new_rgReaderStates[i] = rgReaderStates[i];
										for (int i = j + 1; i < rgReaderStates.Length; i++)
											new_rgReaderStates[i - 1] = rgReaderStates[i];

										rgReaderStates = new_rgReaderStates;
										// The next entry has moved into slot j.
										j--;
									}
								}
							}
						}

						// The context is dead without the service: a new one is established.
						if (rv == SCARD.E_NO_SERVICE || rv == SCARD.E_SERVICE_STOPPED)
							break;
					}

					// Reached when the middle loop ends: running is cleared, or the service is gone.
					SCARD.ReleaseContext(hContext);
					// The context is released and cleared before the outer loop establishes a new
					// one or exits.
					hContext = IntPtr.Zero;
				}
				catch (Exception e)
				{
					// Any exception is logged and the outer loop tries again while running is set.
					serviceLogger.trace("Exception in MonitorProc");
					serviceLogger.trace(e.Message);
				}
			}
		}

		/// <summary>
		/// Thread entry taking an object; anything that is not a static instance configuration is
		/// rejected, and exceptions from the instance are logged with its number.
		/// </summary>
		private void RunInstanceProc(object oInstanceConfig)
		{
			if (oInstanceConfig == null || !(oInstanceConfig is BridgeConfig.StaticInstanceConfig))
			{
				serviceLogger.error("Internal error (RunInstanceProc called without a parameter)");
				return;
			}

			int instanceNumber = -1;

			try
			{
				BridgeConfig.StaticInstanceConfig instanceConfig = (BridgeConfig.StaticInstanceConfig)oInstanceConfig;
				instanceNumber = instanceConfig.InstanceNumber;
				serviceLogger.trace("Launching instance #{0}", instanceConfig.InstanceNumber);
				RunInstanceProcEx(instanceConfig);
				serviceLogger.trace("Instance #{0} has exited", instanceConfig.InstanceNumber);
			}
			catch (Exception e)
			{
				serviceLogger.error("Exception while running instance #{0}", instanceNumber);
				serviceLogger.error(e.Message);
			}
		}

		private void RunInstanceProcEx(BridgeConfig.StaticInstanceConfig staticInstanceConfig)
		{
			// Taking and at once releasing the mutex only waits for StartProc to finish spawning
			// threads.
			serviceStartingMutex.WaitOne();
			serviceStartingMutex.ReleaseMutex();
			if (!running)
				return;

			serviceLogger.trace("Entering instance #{0}...", staticInstanceConfig.InstanceNumber);
			// Child logger named after the service and the instance number, e.g.
			// VeldaNixPcscBridge#Instance2.
			Logger instanceLogger = new Logger(serviceLogger, string.Format("{0}#Instance{1}", ServiceName, staticInstanceConfig.InstanceNumber));

			/* Si le service est configure pour separer les logs par instance, creer un nom de
			 * fichier de "log" specifique a cette instance a loisir */
			if (bridgeConfig.ServiceLogByInstance)
			{
				string strLogFileName;

				// With process id 4321 and instance 2 the name is PcscBridgeService-4321-2.log;
				// otherwise PcscBridgeService-2.log.
				if (bridgeConfig.ServiceLogByProcess)
					strLogFileName = string.Format("{0}-{1}-{2}.log", ServiceLogFileBaseName, Process.GetCurrentProcess().Id, staticInstanceConfig.InstanceNumber);
				else
					strLogFileName = string.Format("{0}-{1}.log", ServiceLogFileBaseName, staticInstanceConfig.InstanceNumber);

				instanceLogger.trace("Creating log file {0} for details of instance #{1}", strLogFileName, staticInstanceConfig.InstanceNumber);

				strLogFileName = Path.Combine(bridgeConfig.LogDirectory, strLogFileName);

				instanceLogger.openLogFile(bridgeConfig.ServiceLogLevel, strLogFileName, bridgeConfig.LogByDate);
			}

			instanceLogger.info("Entering instance {0}...", staticInstanceConfig.InstanceNumber);

			if (staticInstanceConfig.LinkType == null)
			{
				instanceLogger.info("Instance {0} is not configured correctly", staticInstanceConfig.InstanceNumber);
				return;
			}

			BridgeLink link = null;
			bool bNeedLicense = false;

			// Matched without regard to case; pipe server, pipe client and TCP server require a
			// full license, while TCP and BLE clients do not. An unknown type leaves link null.
			switch (staticInstanceConfig.LinkType.ToLower())
			{
				case "pipeserver":
					link = new BridgeLink.PipeServer(staticInstanceConfig.PipeName, instanceLogger);
					bNeedLicense = true;
					break;

				case "pipeclient":
					link = new BridgeLink.PipeClient(staticInstanceConfig.PipeName, instanceLogger);
					bNeedLicense = true;
					break;

				case "tcpserver":
					link = new BridgeLink.TcpServer(staticInstanceConfig.TcpPort, staticInstanceConfig.TcpServerOpen, instanceLogger);
					bNeedLicense = true;
					break;

				case "tcpclient":
					link = new BridgeLink.TcpClient(staticInstanceConfig.Server, staticInstanceConfig.TcpPort, instanceLogger);
					break;

				case "bleclient":
					link = new BridgeLink.BleClient(staticInstanceConfig.Server, instanceLogger);
					break;
			}

			// An unknown type never needs a license, so it reaches the unsupported-type check
			// below.
			if (bNeedLicense && bridgeLicense != License.VerifyE.FullLicense)
			{
				instanceLogger.error("Instance {0} requires an Open license", staticInstanceConfig.InstanceNumber);
				return;
			}

			if (link == null)
			{
				instanceLogger.error("Link type {0} is not supported", staticInstanceConfig.LinkType);
				return;
			}

			instanceLogger.trace("Ready to start the instance");
			// From here every return releases the mutex first; a Mutex is owned by the thread that
			// took it, so this same thread must release it.
			instanceStartingMutex.WaitOne();
			if (!running)
			{
				instanceStartingMutex.ReleaseMutex();
				return;
			}

			instanceLogger.info("Starting instance {0}", staticInstanceConfig.InstanceNumber);

			// The driver is opened with full access, unlike the read-only enumeration used
			// elsewhere.
			var driver = DriverAccess.GetDriver(staticInstanceConfig.InstanceNumber, DriverAccess.AccessModeE.All);
			if (driver == null)
			{
				instanceLogger.error("No active driver for instance");
				instanceStartingMutex.ReleaseMutex();
				return;
			}

			instanceLogger.trace("Creating driver interface");
			DriverInterface driverInterface = new DriverInterface(staticInstanceConfig.InstanceNumber, instanceLogger);
			if (driverInterface == null)
			{
				instanceLogger.error("No driver interface found");
				instanceStartingMutex.ReleaseMutex();
				return;
			}
			if (!driverInterface.Valid())
			{
				instanceLogger.error("No valid driver interface");
				instanceStartingMutex.ReleaseMutex();
				return;
			}

			Logger.Debug("Expected reader names:");
			var expectedNames = new List<string>();

			// Each reader name gets the instance number appended, e.g. Reader with instance 3
			// gives Reader 3.
			foreach (string name in driver.Parameters.ReaderNames)
			{
				string expectedName = String.Format("{0} {1}", name, staticInstanceConfig.InstanceNumber);
				Logger.Debug("\t{0}", expectedName);
				expectedNames.Add(expectedName);
			}

			var bridge = new BridgeEngine(link, expectedNames, driverInterface, true, instanceLogger);
			// Without a license the engine stops itself after 600000 ms, the ten minutes given in
			// the warning.
			if (bridgeLicense == License.VerifyE.NoLicense)
			{
				instanceLogger.warning("No valid license, the bridge will stop in {0} minutes", 10);
				bridge.SetAutoStopAfter(600000);
			}

			instanceLogger.info("Starting the Bridge...");
			if (!bridge.Start())
			{
				instanceLogger.error("Failed to start the Bridge");
				instanceStartingMutex.ReleaseMutex();
				return;
			}

			instanceLogger.info("The Bridge is running...");
			// Released before the long Join so the next instance can start while this one runs.
			instanceStartingMutex.ReleaseMutex();
			// Blocks until the engine ends, whether from StopAllInstances or by itself.
			bridge.Join();

			if (running)
				instanceLogger.warning("The Bridge has exited (but the service is still running)");
			else
				instanceLogger.info("The Bridge has exited");
		}

		/// <summary>
		/// Disables the timer while cleaning so ticks cannot overlap, then re-arms it hourly after
		/// the first 30-second tick. The configuration is read fresh each time, so changes to the
		/// log directory or rotation apply.
		/// </summary>
		private void timerHouseKeeping_Tick(object sender, EventArgs e)
		{
			timerHouseKeeping.Enabled = false;
			BridgeConfig config = new BridgeConfig();

			Tools.DirectoryHousekeeping(serviceLogger, config.LogDirectory, config.LogRotate);

			timerHouseKeeping.Interval = 60 * 60 * 1000;
			timerHouseKeeping.Enabled = true;
		}

		#region Dispose
		/// <summary>
		/// The container holds the housekeeping timer, so disposing it disposes the timer too.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		private System.ComponentModel.IContainer components;
		private System.Timers.Timer timerHouseKeeping;

		/// <summary>
		/// CanHandlePowerEvent lets the service manager send power events and CanShutdown makes
		/// OnShutdown be called at system shutdown.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();

			// A System.Timers.Timer ticks on a pool thread: the service has no message loop for a
			// Windows Forms timer.
			this.timerHouseKeeping = new System.Timers.Timer();
			this.components.Add(this.timerHouseKeeping);
			this.timerHouseKeeping.Enabled = true;
			this.timerHouseKeeping.Interval = 30000;
			this.timerHouseKeeping.Elapsed += new System.Timers.ElapsedEventHandler(this.timerHouseKeeping_Tick);
			
			this.CanHandlePowerEvent = true;
			this.CanShutdown = true;
		}
	}


	/// <summary>
	/// RunInstallerAttribute marks it for installer tools, which register an automatic service
	/// running as LocalSystem that depends on Tcpip.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		#region Dispose
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		private System.ComponentModel.IContainer components;
		private System.ServiceProcess.ServiceProcessInstaller ServiceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller ServiceInstaller;
		public ProjectInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Null user name and password go with the LocalSystem account, and the service name comes
		/// from the shared constant so it matches the running service.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.ServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			//
			// ServiceProcessInstaller
			//
			this.ServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.ServiceProcessInstaller.Password = null;
			this.ServiceProcessInstaller.Username = null;
			//
			// ServiceInstaller
			//
			this.ServiceInstaller.Description = "Driver for Network and BLE PC/SC devices";
			this.ServiceInstaller.DisplayName = "VeldaNix PC/SC Bridge";
			this.ServiceInstaller.ServiceName = PcscBridgeService.ServiceName;
			this.ServiceInstaller.ServicesDependedOn = new string[]{"Tcpip"};
			this.ServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			//
			// ProjectInstaller
			//
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
			this.ServiceProcessInstaller,
			this.ServiceInstaller});

		}

	}
}

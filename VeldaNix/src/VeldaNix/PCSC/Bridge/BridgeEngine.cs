using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Link;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace VeldaNix.PCSC.Bridge
{
    /// <summary>
    /// Bridge Engine : carries the CCID messages between an installed virtual PC/SC reader (the
    /// driver) and the remote reader on the link (protocol: see BridgeLink). It connects to the
    /// device, brings it up, bridges the slots while the link lasts, and connects again when it is
    /// lost, until it is stopped.
    /// A running instance answers on a named pipe keyed by its process and instance number, so
    /// that IsRunning, Stop, Suspend and Resume reach it from another process.
    /// </summary>
    public class BridgeEngine
    {
        public enum ProbeProgressStep
        {
            None = 0,
            Resolve,
            Ping,
            Connect,
            Handshake,
            ReadDescriptors,
            VerifyDescriptors,
            ReadMetaData,
            SetConfiguration,
            Success
        }

        public delegate bool ProbeProgressCallback(ProbeProgressStep step);

        public class DeviceMetaData
        {
            public string VendorName;
            public string ProductName;
            public string SerialNumber;
            public string FirmwareVersion;
            public int SlotCount;
            public string[] SlotNames;
        }

        private const int ClientConnectTimeout = 1000;
        private const int ServerWaitTimeout = 1000;
        private const int ProbeServerWaitTimeout = 30000;
        private const int AnswerTimeout = 5000;
        private const int ReconnectDelay = 2000;
        private const byte StringIndexSlotName = 0x10;

        protected Logger logger;
        protected BridgeLink deviceLink;
        protected DriverInterface driverInterface;
        protected DeviceMetaData deviceMetaData;
        protected BridgeConfig.InstanceRuntime runtimeData;
        protected bool slotNamesRequired;
        protected bool bridgeRunning;

        private readonly bool dynamic;
        private readonly bool inService;
        private readonly List<string> expectedReaders;
        private int autoStopAfter;
        private Timer autoStopTimer;
        private Thread engineThread;
        private Thread monitorThread;
        private Thread controlThread;
        private string controlPipeName;
        private volatile bool monitorRunning;
        private volatile bool deviceReady;
        private volatile bool driverClosing;
        private volatile bool stopRequested;
        private volatile bool suspended;
        private volatile bool linkLost;
        private volatile bool driverLost;
        private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
        private readonly object driverSync = new object();
        private byte[] slotState;
        private bool result;

        /// <summary>
        /// Create an engine for an installed (static) instance: its driver and the PC/SC names its
        /// readers are expected to have.
        /// </summary>
        public BridgeEngine(BridgeLink link, List<string> expectedReaders, DriverInterface driver, bool inService, Logger logger)
            : this(link, logger)
        {
            this.expectedReaders = expectedReaders;
            this.driverInterface = driver;
            this.inService = inService;
            this.dynamic = false;

            CreateTimers();
        }

        /// <summary>
        /// Create an engine whose driver comes with the device (see HookDriverActivate).
        /// </summary>
        protected BridgeEngine(BridgeLink deviceLink, Logger parentLogger = null)
        {
            this.deviceLink = deviceLink;
            this.dynamic = true;
            logger = new Logger(parentLogger, this, null);
            logger.level = Library.Debug ? Logger.Level.Debug : logger.level;
            if (deviceLink != null)
                deviceLink.OnDisconnected = OnLinkLost;
        }

        protected void CreateTimers()
        {
            autoStopTimer = new Timer(o =>
            {
                logger.warning("Stopping the bridge (automatic stop after {0} ms)", autoStopAfter);
                RequestStop();
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Stop the engine by itself after the given time (the demo mode without licence).
        /// </summary>
        public void SetAutoStopAfter(int milliseconds)
        {
            autoStopAfter = milliseconds;
            if (bridgeRunning && (autoStopTimer != null))
                autoStopTimer.Change(milliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Run the engine until it is stopped; false if it could not start or ended on an error.
        /// </summary>
        public bool Run()
        {
            if (!Start())
                return false;
            Join();
            return result;
        }

        /// <summary>
        /// Start the engine in its own thread; true when it runs.
        /// </summary>
        public bool Start()
        {
            if (deviceLink == null)
            {
                logger.error("No link to the device");
                return false;
            }

            if (!dynamic)
            {
                if (driverInterface == null)
                {
                    logger.error("No driver");
                    return false;
                }
                if (expectedReaders != null)
                    foreach (string reader in expectedReaders)
                        logger.trace("Expected reader: {0}", reader);

                SetCallbacks();
                if (!driverInterface.Open())
                {
                    logger.error("Failed to open the driver for instance {0}", driverInterface.InstanceNumber);
                    return false;
                }
                CreateRuntime(false, inService);
            }

            // A server link must be able to listen before the engine runs.
            bool listening = true;
            if (deviceLink is BridgeLink.TcpServer)
                listening = ((BridgeLink.TcpServer)deviceLink).Start();
            else if (deviceLink is BridgeLink.PipeServer)
                listening = ((BridgeLink.PipeServer)deviceLink).Start();
            if (!listening)
            {
                if (!dynamic)
                {
                    CloseDriver();
                    ReleaseRuntime();
                }
                return false;
            }

            stopRequested = false;
            bridgeRunning = true;
            if ((autoStopAfter > 0) && (autoStopTimer != null))
                autoStopTimer.Change(autoStopAfter, Timeout.Infinite);

            engineThread = new Thread(EngineProc);
            engineThread.Name = "BridgeEngine";
            engineThread.Start();
            return true;
        }

        /// <summary>
        /// Wait for the end of the engine started by Start.
        /// </summary>
        public void Join()
        {
            if (engineThread != null)
                engineThread.Join();
        }

        private void RequestStop()
        {
            stopRequested = true;
            wakeUp.Set();
        }

        private void EngineProc()
        {
            logger.info("Bridge running, link {0}", deviceLink.GetConnectionId());
            result = true;
            bool active = false;

            while (!stopRequested)
            {
                if (suspended)
                {
                    deviceLink.Disconnect();
                    wakeUp.WaitOne();
                    continue;
                }

                linkLost = false;
                bool server = (deviceLink is BridgeLink.TcpServer) || (deviceLink is BridgeLink.PipeServer);
                if (!deviceLink.Connect(server ? ServerWaitTimeout : ClientConnectTimeout))
                {
                    if (!server)
                        wakeUp.WaitOne(ReconnectDelay);
                    continue;
                }

                DeviceMetaData metaData;
                if (!BringUp(deviceLink, slotNamesRequired, null, logger, out metaData))
                {
                    logger.error("The device is not acceptable");
                    deviceLink.Disconnect();
                    wakeUp.WaitOne(ReconnectDelay);
                    continue;
                }
                deviceMetaData = metaData;
                deviceReady = true;
                logger.info("Device connected: {0} {1}, serial number {2}, firmware {3}, {4} slot(s)",
                    metaData.VendorName, metaData.ProductName, metaData.SerialNumber, metaData.FirmwareVersion, metaData.SlotCount);

                if (!HookDriverActivate())
                {
                    // No driver for the device (it could not be installed or opened).
                    deviceReady = false;
                    logger.error("Failed to activate the driver for the device");
                    result = false;
                    break;
                }
                active = true;

                while (!stopRequested && !suspended && !linkLost && !driverLost)
                    wakeUp.WaitOne();

                if (driverLost)
                    break;

                DeviceRelease();
                active = false;
            }

            bridgeRunning = false;
            if (autoStopTimer != null)
                autoStopTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (driverLost)
            {
                logger.error("The driver is gone");
                result = false;
            }
            if (active)
                DeviceRelease();
            deviceLink.Disconnect();

            if (!dynamic)
            {
                CloseDriver();
                ReleaseRuntime();
            }
            logger.info("Bridge stopped");
        }

        /// <summary>
        /// The device has gone (or the engine stops, suspends): the cards are absent for the
        /// driver, the runtime record says disconnected, the driver is released.
        /// </summary>
        private void DeviceRelease()
        {
            // Nothing more from the device may follow the "all absent".
            deviceReady = false;
            StopMonitor();
            NotifyAllAbsent();
            if (runtimeData != null)
                runtimeData.Connected = false;

            // Closed while its instance still exists: HookDriverRelease removes it.
            if (dynamic)
                CloseDriver();

            HookDriverRelease();

            if (dynamic)
            {
                ReleaseRuntime();
                driverInterface = null;
            }

            deviceLink.Disconnect();
        }

        /// <summary>
        /// The driver is open and not being closed (what goes to it is checked against this under
        /// driverSync).
        /// </summary>
        private bool DriverOpen
        {
            get { return !driverClosing && (driverInterface != null) && driverInterface.Active; }
        }

        /// <summary>
        /// Nothing goes to the driver any more, then it is closed (a disconnection it reports
        /// meanwhile is not a loss).
        /// </summary>
        private void CloseDriver()
        {
            lock (driverSync)
                driverClosing = true;
            if (driverInterface != null)
                driverInterface.Close();
        }

        private void OnLinkLost()
        {
            linkLost = true;
            wakeUp.Set();
        }

        /// <summary>
        /// Called once the device is up (deviceMetaData known): makes the driver ready for it.
        /// An instance with an installed driver has it open already: it is marked connected.
        /// </summary>
        protected virtual bool HookDriverActivate()
        {
            runtimeData.ConnectionId = deviceLink.GetConnectionId();
            runtimeData.WriteInfoData(deviceLink.ClientInfoData);
            runtimeData.Connected = true;

            StartMonitor();
            return true;
        }

        /// <summary>
        /// Called when the device is gone or the engine stops (undo HookDriverActivate).
        /// </summary>
        protected virtual void HookDriverRelease()
        {
            if (bridgeRunning)
                StopMonitor();
        }

        /// <summary>
        /// Route the driver's events to the engine (before driverInterface.Open).
        /// </summary>
        protected void SetCallbacks()
        {
            driverClosing = false;
            driverInterface.OnRecv = OnDriverRecv;
            driverInterface.OnDisconnect = OnDriverDisconnect;
        }

        /// <summary>
        /// Start the record of the running instance (and its control pipe).
        /// </summary>
        protected void CreateRuntime(bool dynamic, bool service)
        {
            int instance = driverInterface.InstanceNumber;
            runtimeData = BridgeConfig.InstanceRuntime.Create(instance, dynamic, service);
            runtimeData.WriteInfoData(deviceLink.ClientInfoData);
            StartControl(instance);
        }

        private void ReleaseRuntime()
        {
            if (runtimeData == null)
                return;
            StopControl();
            BridgeConfig.InstanceRuntime.Remove(runtimeData.InstanceNumber);
            runtimeData = null;
        }

        /// <summary>
        /// Start delivering the device's messages to the driver.
        /// </summary>
        protected void StartMonitor()
        {
            if (monitorRunning)
                return;
            monitorRunning = true;
            monitorThread = new Thread(MonitorProc);
            monitorThread.IsBackground = true;
            monitorThread.Name = "BridgeEngine monitor";
            monitorThread.Start();
        }

        protected void StopMonitor()
        {
            monitorRunning = false;
            Thread thread = monitorThread;
            if ((thread != null) && (thread != Thread.CurrentThread))
                thread.Join();
            monitorThread = null;
        }

        private void MonitorProc()
        {
            while (monitorRunning)
            {
                BridgeLink.Message message = deviceLink.Receive(200);
                if (message == null)
                {
                    if (!deviceLink.IsConnected)
                        break;
                    continue;
                }

                lock (driverSync)
                {
                    if (!DriverOpen)
                        continue;

                    switch (message.Type)
                    {
                        case BridgeLink.MSG_CCID:
                            if (message.Param < driverInterface.DataLinks.Count)
                                driverInterface.DataLinks[message.Param].SendToDriver(message.Data);
                            else
                                logger.warning("CCID answer for slot {0}, which the driver does not have", message.Param);
                            break;

                        case BridgeLink.MSG_NOTIFY:
                            logger.trace("Slot change {0}", BitConverter.ToString(message.Data));
                            slotState = message.Data;
                            driverInterface.ControlLink.SendToDriver(message.Data);
                            break;

                        default:
                            logger.debug("Message {0:X2} from the device ignored", message.Type);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A CCID command from a PC/SC application on a slot: to the device, or answered here
        /// (no card) when no device is there to take it.
        /// </summary>
        private void OnDriverRecv(byte slot, byte[] buffer)
        {
            if (deviceReady && deviceLink.Send(BridgeLink.MSG_CCID, slot, buffer))
                return;

            lock (driverSync)
            {
                if (DriverOpen && (slot < driverInterface.DataLinks.Count) && (buffer.Length >= 10))
                    driverInterface.DataLinks[slot].SendToDriver(NoCardAnswer(buffer));
            }
        }

        private void OnDriverDisconnect()
        {
            if (driverClosing)
                return;
            driverLost = true;
            wakeUp.Set();
        }

        /// <summary>
        /// The RDR_to_PC answer to a command when there is no device: failed, no ICC present,
        /// ICC_MUTE.
        /// </summary>
        private static byte[] NoCardAnswer(byte[] command)
        {
            byte type;
            switch (command[0])
            {
                case 0x61: case 0x6C: case 0x6D: type = 0x82; break;
                case 0x6B: type = 0x83; break;
                case 0x62: case 0x6F: type = 0x80; break;
                default: type = 0x81; break;
            }
            return new byte[] { type, 0, 0, 0, 0, command[5], command[6], 0x42, 0xFE, 0 };
        }

        /// <summary>
        /// Tell the driver that every card is gone (changed where one was present).
        /// </summary>
        private void NotifyAllAbsent()
        {
            lock (driverSync)
            {
                if (!DriverOpen)
                    return;
                int slots = driverInterface.SlotCount;
                byte[] message = new byte[1 + (slots * 2 + 7) / 8];
                message[0] = 0x50;
                for (int i = 0; i < slots; i++)
                {
                    bool wasPresent = (slotState != null) && (1 + i / 4 < slotState.Length) && ((slotState[1 + i / 4] >> (2 * (i % 4)) & 1) != 0);
                    if (wasPresent)
                        message[1 + i / 4] |= (byte)(2 << (2 * (i % 4)));
                }
                slotState = null;
                logger.trace("All cards absent {0}", BitConverter.ToString(message));
                driverInterface.ControlLink.SendToDriver(message);
            }
        }

        /// <summary>
        /// Check what a device is (over a link already connected, or a server link already
        /// started, which waits for the device to connect in), reporting the steps of the
        /// bring-up; the link is closed at the end.
        /// </summary>
        public static bool ProbeDevice(BridgeLink link, out DeviceMetaData meta, ProbeProgressCallback progress)
        {
            Logger logger = new Logger("BridgeEngine");
            bool ok = BringUp(link, true, progress, logger, out meta);
            link.Disconnect();
            if (ok && (progress != null))
                ok = progress(ProbeProgressStep.Success);
            return ok;
        }

        /// <summary>
        /// Handshake, read and verify the descriptors, read the metadata and set the configuration
        /// (see BridgeLink for the messages).
        /// </summary>
        private static bool BringUp(BridgeLink link, bool slotNamesRequired, ProbeProgressCallback progress, Logger logger, out DeviceMetaData meta)
        {
            meta = null;

            if ((progress != null) && !progress(ProbeProgressStep.Handshake))
                return false;
            if (!link.IsConnected && !link.Connect(ProbeServerWaitTimeout))
            {
                logger.error("No connection to the device");
                return false;
            }
            BridgeLink.Message answer = link.Request(BridgeLink.MSG_HANDSHAKE, 0, new byte[] { BridgeLink.VersionMajor, BridgeLink.VersionMinor }, AnswerTimeout);
            if ((answer == null) || (answer.Data.Length < 2) || (answer.Data[0] != BridgeLink.VersionMajor))
            {
                logger.error("Handshake failed");
                return false;
            }

            if ((progress != null) && !progress(ProbeProgressStep.ReadDescriptors))
                return false;
            BridgeLink.Message device = link.Request(BridgeLink.MSG_GET_DESCRIPTOR, 1, null, AnswerTimeout);
            BridgeLink.Message configuration = (device == null) ? null : link.Request(BridgeLink.MSG_GET_DESCRIPTOR, 2, null, AnswerTimeout);
            if (configuration == null)
            {
                logger.error("Failed to read the descriptors");
                return false;
            }

            if ((progress != null) && !progress(ProbeProgressStep.VerifyDescriptors))
                return false;
            byte[] dev = device.Data, conf = configuration.Data;
            if ((dev.Length < 18) || (dev[0] != 18) || (dev[1] != 0x01) || (dev[17] < 1)
                || (conf.Length < 9) || (conf[1] != 0x02) || ((conf[2] | (conf[3] << 8)) != conf.Length))
            {
                logger.error("Invalid descriptors");
                return false;
            }
            bool ccidInterface = false;
            int slotCount = 0, maxMessageLength = 0;
            for (int i = 0; (i + 2 <= conf.Length) && (conf[i] >= 2) && (i + conf[i] <= conf.Length); i += conf[i])
            {
                if ((conf[i + 1] == 0x04) && (conf[i] >= 9) && (conf[i + 5] == 0x0B))
                    ccidInterface = true;
                if ((conf[i + 1] == 0x21) && (conf[i] == 54) && ccidInterface)
                {
                    slotCount = conf[i + 4] + 1;
                    maxMessageLength = BitConverter.ToInt32(conf, i + 44);
                }
            }
            if ((slotCount == 0) || (maxMessageLength < 10 + 261))
            {
                logger.error("The device is not a CCID reader");
                return false;
            }

            if ((progress != null) && !progress(ProbeProgressStep.ReadMetaData))
                return false;
            meta = new DeviceMetaData();
            meta.VendorName = ReadString(link, dev[14]);
            meta.ProductName = ReadString(link, dev[15]);
            meta.SerialNumber = ReadString(link, dev[16]);
            meta.FirmwareVersion = string.Format("{0:X}.{1:X2}", dev[13], dev[12]);
            meta.SlotCount = slotCount;
            meta.SlotNames = new string[slotCount];
            for (int i = 0; i < slotCount; i++)
            {
                meta.SlotNames[i] = ReadString(link, (byte)(StringIndexSlotName + i));
                if (meta.SlotNames[i] == null)
                {
                    if (slotNamesRequired)
                    {
                        logger.error("The device does not name its slot {0}", i);
                        meta = null;
                        return false;
                    }
                    meta.SlotNames[i] = string.Format("Slot {0}", i);
                }
            }
            if ((meta.VendorName == null) || (meta.ProductName == null))
            {
                logger.error("Failed to read the device's names");
                meta = null;
                return false;
            }

            if ((progress != null) && !progress(ProbeProgressStep.SetConfiguration))
                return false;
            if (link.Request(BridgeLink.MSG_SET_CONFIGURATION, conf[5], null, AnswerTimeout) == null)
            {
                logger.error("Failed to set the configuration");
                return false;
            }
            return true;
        }

        private static string ReadString(BridgeLink link, byte index)
        {
            if (index == 0)
                return "";
            BridgeLink.Message answer = link.Request(BridgeLink.MSG_GET_STRING, index, null, AnswerTimeout);
            return (answer == null) ? null : Encoding.UTF8.GetString(answer.Data);
        }

        #region Control from other processes

        private static string ControlPipeName(int processId, int instance)
        {
            return string.Format("VeldaNixPcscBridge.{0}.{1:D4}", processId, instance);
        }

        private void StartControl(int instance)
        {
            StopControl();
            string name = ControlPipeName(runtimeData.ProcessId, instance);
            controlPipeName = name;
            controlThread = new Thread(() => ControlProc(name));
            controlThread.IsBackground = true;
            controlThread.Name = "BridgeEngine control";
            controlThread.Start();
        }

        private void StopControl()
        {
            string name = controlPipeName;
            controlPipeName = null;
            if (name == null)
                return;
            // Wakes the control thread up, which then sees that it is no longer wanted.
            SendControl(name, "QUIT");
            controlThread.Join(2000);
        }

        private void ControlProc(string name)
        {
            NamedPipeServerStream pipe = null;
            while (controlPipeName == name)
            {
                try
                {
                    if (pipe == null)
                        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                    pipe.WaitForConnection();
                    // The next instance listens before this one closes, so that a caller never
                    // finds the pipe gone meanwhile.
                    NamedPipeServerStream current = pipe;
                    pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                    using (current)
                    {
                        StreamReader reader = new StreamReader(current);
                        string command = reader.ReadLine();
                        logger.trace("Control message {0}", command);
                        switch (command)
                        {
                            case "STOP":
                                RequestStop();
                                break;
                            case "SUSPEND":
                                suspended = true;
                                wakeUp.Set();
                                break;
                            case "RESUME":
                                suspended = false;
                                wakeUp.Set();
                                break;
                        }
                        byte[] reply = Encoding.ASCII.GetBytes("OK\n");
                        current.Write(reply, 0, reply.Length);
                        current.Flush();
                        // Windows drops what the client has not read when the pipe closes; Mono
                        // (a Unix socket) keeps it and has no drain.
                        try
                        {
                            current.WaitForPipeDrain();
                        }
                        catch (PlatformNotSupportedException)
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.debug("Control pipe: {0}", e.Message);
                    if (pipe != null)
                        pipe.Dispose();
                    pipe = null;
                    Thread.Sleep(100);
                }
            }
            if (pipe != null)
                pipe.Dispose();
        }

        /// <summary>
        /// A caller that connects while the bridge swaps its listening pipe gets no answer at
        /// all: it asks again.
        /// </summary>
        private static bool SendControl(string pipeName, string command)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                    {
                        pipe.Connect(1000);
                        byte[] message = Encoding.ASCII.GetBytes(command + "\n");
                        pipe.Write(message, 0, message.Length);
                        pipe.Flush();
                        string answer = new StreamReader(pipe).ReadLine();
                        if (answer != null)
                            return answer == "OK";
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        private static bool SendControl(int instance, string command)
        {
            BridgeConfig.InstanceRuntime runtime = BridgeConfig.InstanceRuntime.Load(instance);
            if (runtime == null)
                return false;
            return SendControl(ControlPipeName(runtime.ProcessId, instance), command);
        }

        /// <summary>
        /// True when a bridge runs the instance (in any process).
        /// </summary>
        public static bool IsRunning(int instance)
        {
            return SendControl(instance, "PING");
        }

        /// <summary>
        /// Ask the bridge that runs the instance to stop; true when the message was taken.
        /// </summary>
        public static bool Stop(int instance)
        {
            return SendControl(instance, "STOP");
        }

        /// <summary>
        /// Ask the bridge that runs the instance to let the device go until Resume.
        /// </summary>
        public static bool Suspend(int instance)
        {
            return SendControl(instance, "SUSPEND");
        }

        public static bool Resume(int instance)
        {
            return SendControl(instance, "RESUME");
        }

        #endregion
    }
}

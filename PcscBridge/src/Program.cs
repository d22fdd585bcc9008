/*
 * Command-line front end and Windows service entry point for a PC/SC bridge. Main either hands
 * control to ServiceBase.Run or builds a Program, whose _Main parses options into instance fields,
 * relaunches itself elevated for driver and service changes, validates the registry subtrees, sets
 * up logging, checks the license for run and driver-install, and then dispatches to one Action
 * method. Each Action method reads the shared option fields and works through DriverAccess,
 * DriverInstaller, BridgeEngine, the Config.BridgeConfig classes or ServiceController. It prints
 * to the console and returns a ResultE, which becomes the process exit code. Static instances are
 * addressed by number and tied to an installed driver, while dynamic instances are addressed by
 * name. The start action does not run a bridge in-process; it spawns this executable again as run
 * --instance=N.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.PCSC.Bridge.Driver;

namespace VeldaNix.PCSC.Bridge
{
    /// <summary>
    /// Holds the parsed command line of one invocation in instance fields. Main creates one Program
    /// per interactive run, so those fields start fresh each time, while logger, elevationRequired
    /// and the two auth strings are static.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Messages for missing install arguments, printed by ActionDriverInstall before it returns
        /// MissingArguments.
        /// </summary>
        private const string MSG_DEVICE_NAME_ARG_MISSING = "A valid device name must be specified (--name parameter or -N)";
        private const string MSG_SLOT_NAMES_ARG_MISSING = "A valid list of slots must be specified (--slots parameter or -S)";

        /// <summary>
        /// The combined message naming both --instance and --dynamic is printed by run, start,
        /// config-show, config-write and config-remove. The number-only variant is printed by stop,
        /// suspend, resume and driver-uninstall.
        /// </summary>
        private const string MSG_INSTANCE_ARG_MISSING = "A valid instance number or name must be specified (--instance parameter or -i for static instances, --dynamic or -d for dynamic instances)";
        private const string MSG_INSTANCE_NUMBER_ARG_MISSING = "A valid instance number must be specified (--instance parameter or -i)";

        /// <summary>
        /// Printed when a Load or GetDriver lookup for the given name or number returns null.
        /// </summary>
        private const string MSG_NON_EXISTING_INSTANCE_NAME = "There is no driver associated to the specified dynamic instance name";
        private const string MSG_NON_EXISTING_INSTANCE_NUMBER = "There is no driver associated to the specified instance number";

        private const string MSG_OPERATION_FAILED = "The operation has failed";

        /// <summary>
        /// Passed to Getopt as the program name for its own error messages, shown in the help
        /// hints, and used as the base of the log file name (ProgName.log, or
        /// ProgName-&lt;pid&gt;.log).
        /// </summary>
        private const string ProgName = "PcscBridge";

        /// <summary>
        /// The one operation an invocation performs. ParseArgs maps the first non-option word, with
        /// several aliases per value, onto it. None means no recognized word and makes ParseArgs
        /// fail, so _Main never dispatches None.
        /// </summary>
        public enum Action
        {
            None = 0,
            Status,
            Run,
            Start,
            Stop,
            Suspend,
            Resume,
            ConfigShow,
            ConfigWrite,
            ConfigRemove,
            DriverList,
            DriverInstall,
            DriverUninstall,
            DriverCleanup,
            ServiceInstall,
            ServiceUninstall,
            ServiceStart,
            ServiceStop,
            ServiceSetup,
            ServiceStatus
        };

        /// <summary>
        /// Outcome of an action. Main casts it to int for the process exit code, so member order
        /// matters: Success 0, NotYetImplemented 1, InvalidArguments 2, MissingArguments 3,
        /// LicenseError 4, ElevationFailed 5, RegistryAccessError 6, DriverNotInstalled 7,
        /// BridgeNotRunning 8, BridgeAlreadyRunning 9, BridgeNotConfigured 10, OperationFailed 11.
        /// Inserting a member in the middle renumbers every later exit code.
        /// </summary>
        public enum ResultE
        {
            Success = 0,
            NotYetImplemented,
            InvalidArguments,
            MissingArguments,
            LicenseError,
            ElevationFailed,
            RegistryAccessError,
            DriverNotInstalled,
            BridgeNotRunning,
            BridgeAlreadyRunning,
            BridgeNotConfigured,
            OperationFailed
        }

        /// <summary>
        /// Shared by every method here, including the static service actions. It is also passed
        /// into BridgeEngine, DriverInterface and each link object. _Main opens its syslog and file
        /// outputs from the registry settings before any action runs.
        /// </summary>
        public static VeldaNix.LibCs.Logger logger = new VeldaNix.LibCs.Logger();

        /// <summary>
        /// Set by ParseArgs for driver install, uninstall and cleanup, and for service install,
        /// uninstall, start, stop and setup, but not for service-status. When set, _Main relaunches
        /// the process elevated before touching the registry.
        /// </summary>
        private static bool elevationRequired = false;
        /// <summary>
        /// Raw --auth-mode and --auth-key values as stored by ParseArgs.
        /// </summary>
        private static string _auth_mode;
        private static string _auth_key;

        /// <summary>
        /// Sizes the Actions array and also sets the demo run length in minutes. SetAutoStopAfter
        /// receives 10 * 60 * 1000 = 600000 ms, and the demo warnings print the same 10, so
        /// changing it changes both.
        /// </summary>
        private const int MAX_ACTION_COUNTER = 10;
        private static String[] Actions = new String[MAX_ACTION_COUNTER];


        /// <summary>
        /// Name from --dynamic. When non-empty it takes precedence over staticInstanceNumber in
        /// run, config-show, config-write and config-remove.
        /// </summary>
        private string dynamicInstanceName = null;

        /// <summary>
        /// Number from --instance or --static, where -1 means not given. Every check tests &gt;= 0,
        /// so a negative value such as --instance=-2 parses but is treated as missing.
        /// </summary>
        private int staticInstanceNumber = -1;
        /// <summary>
        /// Filled by each --slots, --slot-names, --slot or --slot-name occurrence. Repeats append,
        /// so --slot=A --slot=B yields two slots. Only driver-install reads the list.
        /// </summary>
        private List<string> slotNames = new List<string>();

        /// <summary>
        /// Set by --all: stop, suspend, resume, start, config-show and driver-uninstall then
        /// iterate over every instance instead of one.
        /// </summary>
        private bool flagAll = false;
        /// <summary>
        /// Set by --clear or --cleanup: driver-uninstall also removes the static configuration of
        /// each driver it has removed.
        /// </summary>
        private bool flagClear = false;

        /// <summary>
        /// Set by --window: Alert then also shows a message box.
        /// </summary>
        private bool window = false;
        /// <summary>
        /// Set by --pause: Finish then waits for a key before the exit code is returned.
        /// </summary>
        private bool pause = false;

        /// <summary>
        /// Chosen by ParseArgs, and stays None when the action word is missing or unknown.
        /// </summary>
        private Action action = Action.None;

        /// <summary>
        /// Assigned in _Main only for run and driver-install, after the simulate overrides.
        /// ActionRun and both runners compare it against FreeLicense and NoLicense.
        /// </summary>
        License.VerifyE bridgeLicense;

        /// <summary>
        /// Reader name from --name or --reader-name, required by driver-install.
        /// </summary>
        private string deviceName = null;
        /// <summary>
        /// Value of --pipe. It stays null when --pipe carries no value; run then falls back to the
        /// instance's PipeName, and config-write rejects it.
        /// </summary>
        private string pipeName = null;
        /// <summary>
        /// Value of --host, --addr or --address. For a TCP client it is an IP literal or host name;
        /// for a BLE client it is the device address. When it is empty, run falls back to the
        /// configuration's Server.
        /// </summary>
        private string serverAddress = null;
        /// <summary>
        /// Raw --port text. Run and config-write parse it and limit it to 1..65535, so a bad value
        /// only fails when one of them reads it.
        /// </summary>
        private string tcpPort = null;
        /// <summary>
        /// Role and transport flags from -S, -C, -T and -P. Run may also set them from the
        /// instance's LinkType, and bleMode is set only there.
        /// </summary>
        private bool serverMode;
        private bool clientMode;
        private bool tcpMode;
        private bool pipeMode;
        private bool bleMode;
        /// <summary>
        /// Null when --open is absent, "1" for a bare --open, and otherwise its given value.
        /// StrUtils.ReadBoolean interprets the text when a link is built or written.
        /// </summary>
        private string serverOpen = null;

        /// <summary>
        /// Runs a bridge bound to an installed static driver. A driver must exist for
        /// staticInstanceNumber and its DriverInterface must be valid, otherwise the result is
        /// DriverNotInstalled (7). The engine is then told which reader names to expect and blocks
        /// in Run until it exits.
        /// </summary>
        private ResultE ActionRunStatic(Link.BridgeLink bridgeLink)
        {
            // Query access is sufficient here. The returned Parameters supply the reader names
            // used below.
            DriverAccess.DriverInfo driverInfo = DriverAccess.GetDriver(staticInstanceNumber, DriverAccess.AccessModeE.Query);
            if (driverInfo == null)
            {
                Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NUMBER);
                return ResultE.DriverNotInstalled;
            }

            VeldaNix.LibCs.Logger.Trace("Creating driver interface (instance={0})", staticInstanceNumber);
            DriverInterface driver = new DriverInterface(staticInstanceNumber, logger);
            // A DriverInterface that cannot be used for the instance is reported with the same
            // DriverNotInstalled code as a missing driver.
            if (!driver.Valid())
            {
                VeldaNix.LibCs.Logger.Error("No driver interface for instance {0}", staticInstanceNumber);
                return ResultE.DriverNotInstalled;
            }

            VeldaNix.LibCs.Logger.Debug("Expected reader names:");
            // Each configured reader name gets the instance number appended after a space. With
            // ReaderNames ["Bridge"] on instance 2, the engine waits for "Bridge 2".
            List<string> expectedReaders = new List<string>();
            foreach (string reader in driverInfo.Parameters.ReaderNames)
            {
                string readerName = String.Format("{0} {1}", reader, staticInstanceNumber);
                VeldaNix.LibCs.Logger.Debug("\t{0}", readerName);
                expectedReaders.Add(readerName);
            }

            BridgeEngine bridge = new BridgeEngine(bridgeLink, expectedReaders, driver, false, logger);

            // Only in demo mode does the engine stop itself, after MAX_ACTION_COUNTER minutes
            // (600000 ms). Free and full licenses run without a time limit here.
            if (bridgeLicense == License.VerifyE.NoLicense)
            {
                logger.warning("No valid license, the bridge will stop in {0} minutes", MAX_ACTION_COUNTER);
                bridge.SetAutoStopAfter(MAX_ACTION_COUNTER * 60 * 1000);
            }

            logger.info("Start Bridge ...");
            // Run blocks for the life of the bridge. Only its boolean result is mapped to a
            // ResultE: false becomes OperationFailed (11).
            if (!bridge.Run())
            {
                logger.error("Bridge has exited with an error");
                return ResultE.OperationFailed;
            }

            logger.info("Bridge has exited");
            return ResultE.Success;
        }

        /// <summary>
        /// Same run loop as ActionRunStatic, but with BridgeEngineDynamic, which takes only the
        /// link and logger. No driver lookup, reader names or DriverInterface are prepared, so no
        /// installed static driver is needed at this point.
        /// </summary>
        private ResultE ActionRunDynamic(Link.BridgeLink bridgeLink)
        {
            BridgeEngine bridge = new BridgeEngineDynamic(bridgeLink, logger);

            if (bridgeLicense == License.VerifyE.NoLicense)
            {
                logger.warning("No valid license, the bridge will stop in {0} minutes", MAX_ACTION_COUNTER);
                bridge.SetAutoStopAfter(MAX_ACTION_COUNTER * 60 * 1000);
            }

            logger.info("Start Bridge ...");
            if (!bridge.Run())
            {
                logger.error("Bridge has exited with an error");
                return ResultE.OperationFailed;
            }

            logger.info("Bridge has exited");
            return ResultE.Success;
        }

        /// <summary>
        /// Picks the instance configuration and settles transport and role from the command line or
        /// from that configuration. It then builds one BridgeLink, enforces the free-license
        /// restriction and hands the link to the dynamic or static runner.
        /// </summary>
        private ResultE ActionRun()
        {
            bool isDynamic;

            VeldaNix.PCSC.Bridge.Config.BridgeConfig.InstanceConfig instanceConfig;
            // A dynamic name wins when both --dynamic and --instance are given. Load returning
            // null means no such configuration and ends with BridgeNotConfigured (10).
            if (!String.IsNullOrEmpty(dynamicInstanceName))
            {
                instanceConfig = Config.BridgeConfig.DynamicInstanceConfig.Load(dynamicInstanceName);
                if (instanceConfig == null)
                {
                    Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NAME);
                    return ResultE.BridgeNotConfigured;
                }
                isDynamic = true;
            }
            else if (staticInstanceNumber >= 0)
            {
                instanceConfig = Config.BridgeConfig.StaticInstanceConfig.Load(staticInstanceNumber);
                if (instanceConfig == null)
                {
                    Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NUMBER);
                    return ResultE.BridgeNotConfigured;
                }
                isDynamic = false;
            }
            else
            {
                Console.WriteLine(MSG_INSTANCE_ARG_MISSING);
                return ResultE.MissingArguments;
            }

            // The stored LinkType is consulted only when none of client, server, tcp or pipe was
            // given on the command line; giving any one of them discards it entirely. For example,
            // with a TcpClient configuration, run --instance=1 --server leaves tcpMode false and
            // fails with MissingArguments.
            if ((!clientMode) && (!serverMode) && (!tcpMode) && (!pipeMode))
            {

                // Matching is case-insensitive. A null LinkType becomes an empty string and, like
                // any unrecognized value, sets no flags, which then fails the transport check
                // below.
                switch ((instanceConfig.LinkType ?? "").ToLower())
                {
                    case "pipeserver":
                        pipeMode = true;
                        serverMode = true;
                        break;
                    case "pipeclient":
                        pipeMode = true;
                        clientMode = true;
                        break;
                    case "tcpserver":
                        tcpMode = true;
                        serverMode = true;
                        break;
                    case "tcpclient":
                        tcpMode = true;
                        clientMode = true;
                        break;
                    case "bleclient":
                        bleMode = true;
                        clientMode = true;
                        break;
                }
            }

            // Exactly one transport and one role must remain after the merge. The next four checks
            // return MissingArguments (3) when none is set and InvalidArguments (2) when more than
            // one is.
            if (!tcpMode && !pipeMode && !bleMode)
            {
                Console.WriteLine("Please specify communication mode: --tcp or --pipe or --ble");
                return ResultE.MissingArguments;
            }

            if ((tcpMode && pipeMode) || (tcpMode && bleMode) || (pipeMode && bleMode))
            {
                Console.WriteLine("Please specify communication mode: --tcp or --pipe or --ble (not both)");
                return ResultE.InvalidArguments;
            }

            if (!serverMode && !clientMode)
            {
                Console.WriteLine("Please specify communication role: --server or --client");
                return ResultE.MissingArguments;
            }

            if (serverMode && clientMode)
            {
                Console.WriteLine("Please specify communication role: --server or --client (not both)");
                return ResultE.InvalidArguments;
            }

            /* --- BridgeLink --- */

            Link.BridgeLink bridgeLink = null;

            // Port precedence is a valid --port first, then the configured TcpPort. DefaultTcpPort
            // is used when the result is zero or negative.
            if (tcpMode)
            {
                int port = instanceConfig.TcpPort;
                if (!string.IsNullOrEmpty(tcpPort))
                {
                    // A TryParse failure, zero, negative values and anything above 65535 are
                    // rejected, so --port=70000 returns InvalidArguments. The configured port is
                    // only replaced when it is <= 0.
                    if (!Int32.TryParse(tcpPort, out port) || port <= 0 || port > 65535)
                    {
                        Console.WriteLine("The specified port number is invalid");
                        return ResultE.InvalidArguments;
                    }
                }

                if (port <= 0)
                {
                    port = Link.BridgeLink.DefaultTcpPort;
                }

                if (clientMode)
                {
                    // The command-line address overrides the configured Server.
                    if (string.IsNullOrEmpty(serverAddress))
                    {
                        serverAddress = instanceConfig.Server;
                    }

                    if (string.IsNullOrEmpty(serverAddress))
                    {
                        Console.WriteLine("Please specify the server address or host name (--addr <ADDRESS> parameter)");
                        return ResultE.MissingArguments;
                    }

                    IPAddress address;
                    // An IPv4 or IPv6 literal is used as given; any other text goes through DNS.
                    if (!IPAddress.TryParse(serverAddress, out address))
                    {
                        address = null;
                        try
                        {
                            logger.debug("Resolving address {0}", serverAddress);
                            foreach (IPAddress _address in Dns.GetHostEntry(serverAddress).AddressList)
                            {
                                logger.debug("\t- {0}", _address);
                                if (_address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    address = _address;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A lookup exception, for instance an unknown host, is logged and
                            // turned into InvalidArguments instead of propagating.
                            logger.error(ex.Message);
                            Console.WriteLine("The specified device address is invalid");
                            return ResultE.InvalidArguments;
                        }
                    }

                    // Reached for host names that resolved only to non-IPv4 addresses.
                    if (address == null)
                    {
                        Console.WriteLine("Can't resolve the specified device address");
                        return ResultE.InvalidArguments;
                    }

                    logger.info("Creating bridge, TCP client mode, address={0}, port={1}", address, port);
                    bridgeLink = new Link.BridgeLink.TcpClient(address, port, logger);
                }

                // Without --open, the configured TcpServerOpen decides whether the server listens
                // beyond localhost. With --open, the command-line value replaces it.
                if (serverMode)
                {
                    bool open = instanceConfig.TcpServerOpen;
                    if (!string.IsNullOrEmpty(serverOpen))
                    {
                        open = StrUtils.ReadBoolean(serverOpen);
                    }

                    logger.info("Creating bridge, TCP server mode, port={0}, {1}", port, open ? "open" : "localhost only");
                    bridgeLink = new Link.BridgeLink.TcpServer(port, open, logger);
                }
            }

            if (pipeMode)
            {
                // As with the address, a --pipe value overrides the configured PipeName. A bare
                // --pipe leaves pipeName null, so the configuration supplies it.
                if (string.IsNullOrEmpty(pipeName))
                {
                    pipeName = instanceConfig.PipeName;
                }

                if (string.IsNullOrEmpty(pipeName))
                {
                    Console.WriteLine("Please specify the name of the pipe (--pipe <NAME OF PIPE> parameter)");
                    return ResultE.MissingArguments;
                }

                if (clientMode)
                {
                    logger.info("Creating bridge, pipe client mode, pipe={0}", pipeName);
                    bridgeLink = new Link.BridgeLink.PipeClient(pipeName, logger);
                }
                if (serverMode)
                {
                    logger.info("Creating bridge, pipe server mode, pipe={0}", pipeName);
                    bridgeLink = new Link.BridgeLink.PipeServer(pipeName, logger);
                }
            }

            // bleMode is only ever set together with clientMode, from a BleClient link type, so
            // the pair is tested together.
            if (bleMode && clientMode)
            {
                // The BLE device address is handed to BleClient as text, without the IP parsing
                // done for TCP.
                if (string.IsNullOrEmpty(serverAddress))
                {
                    serverAddress = instanceConfig.Server;
                }

                if (string.IsNullOrEmpty(serverAddress))
                {
                    Console.WriteLine("Please specify the bluetooth device address (--addr <ADDRESS> parameter)");
                    return ResultE.MissingArguments;
                }

                logger.info("Creating bridge, BLE client mode, address={0}", serverAddress);
                bridgeLink = new Link.BridgeLink.BleClient(serverAddress, logger);
            }

            // A free license allows only outbound client links, TcpClient and BleClient. Pipes in
            // either role and the TCP server fail with LicenseError (4), and a null link also
            // fails both type tests. Full and demo licenses skip this check.
            if (bridgeLicense == License.VerifyE.FreeLicense)
            {
                if (!(
                    (bridgeLink is Link.BridgeLink.TcpClient) || (bridgeLink is Link.BridgeLink.BleClient)
                    ))
                {
                    Console.WriteLine("You are using PC/SC Bridge with a limited (free) license.");
                    Console.WriteLine("The free license does not allow working with pipes or in TCP server mode.");
                    Console.WriteLine("Please update the configuration accordingly or contact VeldaNix to buy a full license.");
                    return ResultE.LicenseError;
                }
            }

            if (bridgeLink == null)
            {
                Console.WriteLine("Invalid configuration");
            }

            // The dynamic-or-static choice made at the top decides the engine; the transport does
            // not.
            if (isDynamic)
            {
                return ActionRunDynamic(bridgeLink);
            }
            else
            {
                return ActionRunStatic(bridgeLink);
            }
        }

        /// <summary>
        /// Sends a stop request to running bridges through BridgeEngine.Stop, which only reports
        /// whether the message was sent and does not wait for the bridge to exit. Only the instance
        /// number is consulted, so --dynamic alone yields MissingArguments.
        /// </summary>
        private ResultE ActionStop()
        {
            if (flagAll)
            {
                // With --all, installed drivers are walked with Manage access and instances that
                // are not running are skipped. A null or empty enumeration is printed but still
                // returns Success.
                List<DriverAccess.DriverInfo> infos = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.Manage);
                if (infos == null)
                {
                    Console.WriteLine("Failed to enumerate drivers.");
                }
                else if (infos.Count == 0)
                {
                    Console.WriteLine("No driver available.");
                }
                else
                {
                    bool allOk = true;

                    // A failed send does not stop the loop. Later instances are still tried, and
                    // the result becomes OperationFailed at the end.
                    foreach (DriverAccess.DriverInfo info in infos)
                    {
                        if (BridgeEngine.IsRunning(info.InstanceNumber))
                        {
                            if (!BridgeEngine.Stop(info.InstanceNumber))
                            {
                                Console.WriteLine("Failed to send stop service message to instance {0}", info.InstanceNumber);
                                allOk = false;
                            }
                        }
                    }

                    if (!allOk)
                    {
                        return ResultE.OperationFailed;
                    }
                }
            }
            else
            {
                // In the single-instance form the target must be running, otherwise the result is
                // BridgeNotRunning (8).
                if (staticInstanceNumber < 0)
                {
                    Console.WriteLine(MSG_INSTANCE_NUMBER_ARG_MISSING);
                    return ResultE.MissingArguments;
                }
                if (!BridgeEngine.IsRunning(staticInstanceNumber))
                {
                    Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NUMBER);
                    return ResultE.BridgeNotRunning;
                }
                if (BridgeEngine.Stop(staticInstanceNumber))
                {
                    Console.WriteLine("Stop message sent to instance {0}", staticInstanceNumber);
                }
                else
                {
                    Console.WriteLine(MSG_OPERATION_FAILED);
                    return ResultE.OperationFailed;
                }
            }
            return ResultE.Success;
        }

        /// <summary>
        /// Mirror of ActionStop using BridgeEngine.Resume, telling running bridges that the machine
        /// is leaving suspend. The --all and single-instance rules and the return codes are the
        /// same.
        /// </summary>
        private ResultE ActionResume()
        {
            if (flagAll)
            {
                List<DriverAccess.DriverInfo> infos = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.Manage);
                if (infos == null)
                {
                    Console.WriteLine("Failed to enumerate drivers.");
                }
                else if (infos.Count == 0)
                {
                    Console.WriteLine("No driver available.");
                }
                else
                {
                    bool allOk = true;

                    // As in stop, one failed resume send marks the result OperationFailed but the
                    // remaining instances are still notified.
                    foreach (DriverAccess.DriverInfo info in infos)
                    {
                        if (BridgeEngine.IsRunning(info.InstanceNumber))
                        {
                            if (!BridgeEngine.Resume(info.InstanceNumber))
                            {
                                Console.WriteLine("Failed to send resume message to instance {0}", info.InstanceNumber);
                                allOk = false;
                            }
                        }
                    }

                    if (!allOk)
                    {
                        return ResultE.OperationFailed;
                    }
                }
            }
            else
            {
                if (staticInstanceNumber < 0)
                {
                    Console.WriteLine(MSG_INSTANCE_NUMBER_ARG_MISSING);
                    return ResultE.MissingArguments;
                }
                if (!BridgeEngine.IsRunning(staticInstanceNumber))
                {
                    Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NUMBER);
                    return ResultE.BridgeNotRunning;
                }
                if (BridgeEngine.Resume(staticInstanceNumber))
                {
                    Console.WriteLine("Resume message sent to instance {0}", staticInstanceNumber);
                }
                else
                {
                    Console.WriteLine(MSG_OPERATION_FAILED);
                    return ResultE.OperationFailed;
                }
            }
            return ResultE.Success;
        }

        /// <summary>
        /// Mirror of ActionResume using BridgeEngine.Suspend, telling running bridges that the
        /// machine is entering suspend. The same selection rules and return codes apply.
        /// </summary>
        private ResultE ActionSuspend()
        {
            if (flagAll)
            {
                List<DriverAccess.DriverInfo> infos = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.Manage);
                if (infos == null)
                {
                    Console.WriteLine("Failed to enumerate drivers.");
                }
                else if (infos.Count == 0)
                {
                    Console.WriteLine("No driver available.");
                }
                else
                {
                    bool allOk = true;

                    foreach (DriverAccess.DriverInfo info in infos)
                    {
                        if (BridgeEngine.IsRunning(info.InstanceNumber))
                        {
                            if (!BridgeEngine.Suspend(info.InstanceNumber))
                            {
                                Console.WriteLine("Failed to send suspend message to instance {0}", info.InstanceNumber);
                                allOk = false;
                            }
                        }
                    }

                    if (!allOk)
                    {
                        return ResultE.OperationFailed;
                    }
                }
            }
            else
            {
                if (staticInstanceNumber < 0)
                {
                    Console.WriteLine(MSG_INSTANCE_NUMBER_ARG_MISSING);
                    return ResultE.MissingArguments;
                }
                if (!BridgeEngine.IsRunning(staticInstanceNumber))
                {
                    Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NUMBER);
                    return ResultE.BridgeNotRunning;
                }
                if (BridgeEngine.Suspend(staticInstanceNumber))
                {
                    Console.WriteLine("Suspend message sent to instance {0}", staticInstanceNumber);
                }
                else
                {
                    Console.WriteLine(MSG_OPERATION_FAILED);
                    return ResultE.OperationFailed;
                }
            }
            return ResultE.Success;
        }

        /// <summary>
        /// Launches a detached copy of this executable with the application directory as working
        /// directory, and returns as soon as the process has started. The child does its own
        /// argument parsing, registry checks, license check and link setup; its exit code is never
        /// read here.
        /// </summary>
        private bool StartInstance(int instanceNumber)
        {
            logger.info("Starting instance {0}", instanceNumber);
            Process process = new Process();
            // The child always runs a static instance and gets no link, verbose or pause options.
            // It therefore takes transport and role from the stored configuration.
            process.StartInfo = new ProcessStartInfo(AppInfo.ExecutableName, string.Format("run --instance={0}", instanceNumber));
            process.StartInfo.WorkingDirectory = AppInfo.ExecutionDirectory;
            // CreateNoWindow only takes effect when UseShellExecute is false, so both settings are
            // needed to keep the child's console hidden.
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = false;
            logger.trace("Launching {0}", process.StartInfo.FileName);
            logger.trace("Arguments: {0}", process.StartInfo.Arguments);
            logger.trace("Directory: {0}", process.StartInfo.WorkingDirectory);
            if (process.Start())
            {
                logger.info("Instance {0} started, process Id={1}", instanceNumber, process.Id);
                return true;
            }
            else {
                logger.error("Failed to start instance {0}", instanceNumber);
                return false;
            }
        }

        /// <summary>
        /// Starts static bridges as background processes via StartInstance. With --all it starts
        /// every installed driver that has a static configuration and is not already running;
        /// drivers without a static configuration are only traced.
        /// </summary>
        private ResultE ActionStart()
        {
            if (flagAll)
            {
                List<DriverAccess.DriverInfo> infos = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.Manage);
                if (infos == null)
                {
                    Console.WriteLine("Failed to enumerate drivers.");
                }
                else if (infos.Count == 0)
                {
                    Console.WriteLine("No driver available.");
                }
                else
                {
                    bool allOk = true;

                    foreach (DriverAccess.DriverInfo info in infos)
                    {
                        if (Config.BridgeConfig.StaticInstanceConfig.Load(info.InstanceNumber) != null)
                        {
                            if (!BridgeEngine.IsRunning(info.InstanceNumber))
                            {
                                // A launch failure marks the result OperationFailed but does not
                                // stop the loop over the remaining instances.
                                if (!StartInstance(info.InstanceNumber))
                                {
                                    allOk = false;
                                }
                            }
                            else {
                                logger.trace("Instance {0} is already running", info.InstanceNumber);
                            }
                        }
                        else
                        {
                            logger.trace("Instance {0} does not have a static configuration", info.InstanceNumber);
                        }
                    }

                    if (!allOk)
                    {
                        return ResultE.OperationFailed;
                    }
                }
            }
            else
            {
                if (staticInstanceNumber < 0)
                {
                    Console.WriteLine(MSG_INSTANCE_ARG_MISSING);
                    return ResultE.MissingArguments;
                }

                // The running check comes before the configuration check. An already running
                // instance therefore reports BridgeAlreadyRunning (9) even if its static
                // configuration has since been removed.
                if (BridgeEngine.IsRunning(staticInstanceNumber))
                {
                    Console.WriteLine("This instance is already running");
                    return ResultE.BridgeAlreadyRunning;
                }

                // A static configuration is required because the launched child has no link
                // options on its command line.
                if (Config.BridgeConfig.StaticInstanceConfig.Load(staticInstanceNumber) == null)
                {
                    Console.WriteLine("This instance does not have a static configuration");
                    return ResultE.BridgeNotConfigured;
                }

                if (StartInstance(staticInstanceNumber))
                {
                    Console.WriteLine("Instance {0} started", staticInstanceNumber);
                }
                else {
                    Console.WriteLine(MSG_OPERATION_FAILED);
                    return ResultE.OperationFailed;
                }
            }

            return ResultE.Success;
        }

        /// <summary>
        /// Prints, for each installed driver, its identity, driver parameters and static
        /// configuration. For running bridges it also prints the runtime data loaded for them, and
        /// it ends each entry with a colored status label. Returns Success even when enumeration
        /// fails.
        /// </summary>
        private ResultE ActionStatus()
        {
            List<DriverAccess.DriverInfo> infos = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.Query);
            if (infos == null)
            {
                Console.WriteLine("Failed to enumerate drivers.");
            }
            else if (infos.Count == 0)
            {
                Console.WriteLine("No driver available.");
            }
            else
            {
                foreach (DriverAccess.DriverInfo info in infos)
                {
                    // Running state is queried once per instance and reused for both the runtime
                    // section and the final label.
                    bool isRunning = BridgeEngine.IsRunning(info.InstanceNumber);
                    bool isConnectedToReader = false;

                    Console.WriteLine("Instance {0}", info.InstanceNumber);
                    Console.WriteLine("\tName: {0}", info.InstanceName);
                    Console.WriteLine("\tDescription: {0}", info.Description);
                    Console.WriteLine("\tDriverId: {0}", info.DriverId);
                    Console.WriteLine("\tBridgeStatus: {0}", isRunning ? "running" : "not running");

                    if (info.Parameters != null)
                    {
                        Console.WriteLine("\tParameters of PC/SC Driver:");
                        Console.WriteLine("\t\tReaderDescription: {0}", info.Parameters.ReaderDescription);
                        Console.WriteLine("\t\tReaderName: {0}", info.Parameters.ReaderName);
                        Console.WriteLine("\t\tSlotCount: {0}", info.Parameters.SlotCount);

                        // One slot prints its name inline, two or more print an indented list, and
                        // zero prints nothing. SlotNames[0] is read only when SlotCount is 1.
                        if (info.Parameters.SlotCount != 0)
                        {
                            if (info.Parameters.SlotCount == 1)
                            {
                                Console.WriteLine("\t\tSlotName: {0}", info.Parameters.SlotNames[0]);
                            }
                            else
                            {
                                Console.WriteLine("\t\tSlotNames:");
                                foreach (string name in info.Parameters.SlotNames)
                                {
                                    Console.WriteLine("\t\t\t{0}", name);
                                }
                            }
                        }
                    }

                    // Only the static configuration is shown here; dynamic configurations are
                    // listed by config-show.
                    VeldaNix.PCSC.Bridge.Config.BridgeConfig.StaticInstanceConfig staticInstanceConfig = Config.BridgeConfig.StaticInstanceConfig.Load(info.InstanceNumber);
                    if (staticInstanceConfig != null)
                    {
                        Console.WriteLine("\tStatic Bridge configuration:");

                        Console.WriteLine("\t\tLink type: {0}", staticInstanceConfig.LinkType);

                        if (!string.IsNullOrEmpty(staticInstanceConfig.PipeName))
                        {
                            Console.WriteLine("\t\tPipeName: {0}", staticInstanceConfig.PipeName);
                        }
                        if (!string.IsNullOrEmpty(staticInstanceConfig.Server))
                        {
                            Console.WriteLine("\t\tServer: {0}", staticInstanceConfig.Server);
                        }
                        if (staticInstanceConfig.TcpPort != 0)
                        {
                            Console.WriteLine("\t\tTcpPort: {0}", staticInstanceConfig.TcpPort);
                        }
                        // TcpServerOpen is printed only when the link type is TcpServer, in any
                        // letter case.
                        if ((staticInstanceConfig.LinkType ?? "").ToLower() == "tcpserver")
                        {
                            Console.WriteLine("\t\tTcpServerOpen: {0}", staticInstanceConfig.TcpServerOpen.ToString().ToLower());
                        }
                    }

                    if (isRunning)
                    {
                        // Runtime data is read only for running instances. If it cannot be loaded,
                        // isConnectedToReader stays false and the label below shows RUNNING,
                        // WAITING FOR READER.
                        VeldaNix.PCSC.Bridge.Config.BridgeConfig.InstanceRuntime runtimeData = Config.BridgeConfig.InstanceRuntime.Load(info.InstanceNumber);
                        if (runtimeData != null)
                        {
                            isConnectedToReader = runtimeData.Connected;

                            Console.WriteLine("\tBridge runtime data:");

                            Console.WriteLine("\t\tLink type: {0}", runtimeData.LinkType.ToString());
                            Console.WriteLine("\t\tLink description: {0}", runtimeData.LinkDescription);
                            Console.WriteLine("\t\tConnected: {0}", runtimeData.Connected.ToString().ToLower());
                            // The connection start time is printed only while a reader is
                            // connected.
                            if (isConnectedToReader)
                            {
                                Console.WriteLine("\t\tConnected since: {0}", runtimeData.ConnectedSince);
                            }
                            Console.WriteLine("\t\tSetup mode: {0}", runtimeData.Dynamic ? "dynamic" : "static");
                            Console.WriteLine("\t\tRunning in: {0}", runtimeData.Service ? "service" : "user land");
                            Console.WriteLine("\t\tProcessId: {0}", runtimeData.ProcessId);
                            Console.WriteLine("\t\tProcessName: {0}", runtimeData.ProcessName);
                            Console.WriteLine("\t\tRunning since: {0}", runtimeData.RunningSince);
                        }
                    }

                    Console.Write("\tStatus: ");
                    // There are three outcomes: running and connected on green, running without a
                    // connected reader on dark yellow, and not running on red. The background is
                    // set to black after each label.
                    if (isRunning)
                    {
                        if (isConnectedToReader)
                        {
                            Console.BackgroundColor = ConsoleColor.Green;
                            Console.Write("RUNNING, CONNECTED TO READER");
                            Console.BackgroundColor = ConsoleColor.Black;
                        }
                        else
                        {
                            Console.BackgroundColor = ConsoleColor.DarkYellow;
                            Console.Write("RUNNING, WAITING FOR READER");
                            Console.BackgroundColor = ConsoleColor.Black;
                        }
                    }
                    else
                    {
                        Console.BackgroundColor = ConsoleColor.Red;
                        Console.Write("NOT RUNNING");
                        Console.BackgroundColor = ConsoleColor.Black;
                    }
                    Console.WriteLine("");
                }
            }
            return ResultE.Success;
        }

        /// <summary>
        /// Prints the link fields of a static or dynamic configuration, indented by one tab; a null
        /// argument prints nothing. Empty strings and a zero TcpPort are omitted, and TcpServerOpen
        /// appears only for a TcpServer link type.
        /// </summary>
        private void ShowInstanceConfig(Config.BridgeConfig.InstanceConfig instanceConfig)
        {
            if (instanceConfig != null)
            {
                Console.WriteLine("\tLink type: {0}", instanceConfig.LinkType);

                if (!string.IsNullOrEmpty(instanceConfig.PipeName))
                {
                    Console.WriteLine("\tPipeName: {0}", instanceConfig.PipeName);
                }
                if (!string.IsNullOrEmpty(instanceConfig.Server))
                {
                    Console.WriteLine("\tServer: {0}", instanceConfig.Server);
                }
                if (instanceConfig.TcpPort != 0)
                {
                    Console.WriteLine("\tTcpPort: {0}", instanceConfig.TcpPort);
                }
                if ((instanceConfig.LinkType ?? "").ToLower() == "tcpserver")
                {
                    Console.WriteLine("\tTcpServerOpen: {0}", instanceConfig.TcpServerOpen.ToString().ToLower());
                }
            }
        }

        /// <summary>
        /// With --all it lists static and then dynamic configurations. Otherwise a dynamic name is
        /// preferred over a static number, and a missing configuration gives BridgeNotConfigured
        /// (10).
        /// </summary>
        private ResultE ActionConfigShow()
        {
            if (flagAll)
            {
                List<Config.BridgeConfig.StaticInstanceConfig> instanceConfigs = Config.BridgeConfig.StaticInstanceConfig.Enum(false);
                List<Config.BridgeConfig.DynamicInstanceConfig> dynamicInstanceConfigs = Config.BridgeConfig.DynamicInstanceConfig.Enum(false);

                // If neither enumeration has entries, --all prints nothing and still returns
                // Success.
                if (instanceConfigs.Count > 0)
                {
                    Console.WriteLine("{0} static instance(s) found", instanceConfigs.Count);

                    foreach (Config.BridgeConfig.StaticInstanceConfig instanceConfig in instanceConfigs)
                    {
                        Console.WriteLine("- Static instance {0}", instanceConfig.InstanceNumber);
                        ShowInstanceConfig(instanceConfig);
                    }
                }

                if (dynamicInstanceConfigs.Count > 0)
                {
                    Console.WriteLine("{0} dynamic instance(s) found", dynamicInstanceConfigs.Count);

                    foreach (Config.BridgeConfig.DynamicInstanceConfig instanceConfig in dynamicInstanceConfigs)
                    {
                        Console.WriteLine("- Dynamic instance {0}", instanceConfig.InstanceName);
                        ShowInstanceConfig(instanceConfig);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(dynamicInstanceName))
            {
                Config.BridgeConfig.DynamicInstanceConfig instanceConfig = Config.BridgeConfig.DynamicInstanceConfig.Load(dynamicInstanceName);
                if (instanceConfig == null)
                {
                    Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NAME);
                    return ResultE.BridgeNotConfigured;
                }

                ShowInstanceConfig(instanceConfig);
            }
            else if (staticInstanceNumber >= 0)
            {
                Config.BridgeConfig.StaticInstanceConfig instanceConfig = Config.BridgeConfig.StaticInstanceConfig.Load(staticInstanceNumber);
                if (instanceConfig == null)
                {
                    Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NUMBER);
                    return ResultE.BridgeNotConfigured;
                }

                ShowInstanceConfig(instanceConfig);
            }
            else
            {
                Console.WriteLine(MSG_INSTANCE_ARG_MISSING);
                return ResultE.MissingArguments;
            }

            return ResultE.Success;
        }

        /// <summary>
        /// Fills a configuration for the selected instance from command-line options alone. Unlike
        /// run, it never falls back to stored values, so transport and role must both be given
        /// explicitly.
        /// </summary>
        private ResultE ActionConfigWrite()
        {
            Config.BridgeConfig.InstanceConfig instanceConfig;

            if (!String.IsNullOrEmpty(dynamicInstanceName))
            {
                // Create is called before the options are validated. The selector precedence
                // matches run: a dynamic name before a static number.
                instanceConfig = Config.BridgeConfig.DynamicInstanceConfig.Create(dynamicInstanceName);
            }
            else if (staticInstanceNumber >= 0)
            {
                instanceConfig = Config.BridgeConfig.StaticInstanceConfig.Create(staticInstanceNumber);
            }
            else
            {
                Console.WriteLine(MSG_INSTANCE_ARG_MISSING);
                return ResultE.MissingArguments;
            }

            // The same exactly-one-transport and exactly-one-role checks as in run, with the same
            // return codes.
            if (!tcpMode && !pipeMode && !bleMode)
            {
                Console.WriteLine("Please specify communication mode: --tcp or --pipe or --ble");
                return ResultE.MissingArguments;
            }

            if ((tcpMode && pipeMode) || (tcpMode && bleMode) || (pipeMode && bleMode))
            {
                Console.WriteLine("Please specify communication mode: --tcp or --pipe or --ble (not both)");
                return ResultE.InvalidArguments;
            }

            if (!serverMode && !clientMode)
            {
                Console.WriteLine("Please specify communication role: --server or --client");
                return ResultE.MissingArguments;
            }

            if (serverMode && clientMode)
            {
                Console.WriteLine("Please specify communication role: --server or --client (not both)");
                return ResultE.InvalidArguments;
            }

            /* --- BridgeLink --- */

            if (pipeMode)
            {
                // A bare --pipe leaves pipeName null and is rejected with MissingArguments.
                if (string.IsNullOrEmpty(pipeName))
                {
                    Console.WriteLine("Please specify the name of the pipe (--pipe <NAME OF PIPE> parameter)");
                    return ResultE.MissingArguments;
                }

                if (serverMode)
                {
                    instanceConfig.LinkType = "PipeServer";
                    instanceConfig.PipeName = pipeName;
                }

                if (clientMode)
                {
                    instanceConfig.LinkType = "PipeClient";
                    instanceConfig.PipeName = pipeName;
                }
            }

            if (tcpMode)
            {
                // Zero means no --port was given. TcpPort is written only for a parsed value in
                // 1..65535, so omitting --port leaves whatever TcpPort the created configuration
                // carries.
                int port = 0;
                if (!string.IsNullOrEmpty(tcpPort))
                {
                    if (!Int32.TryParse(tcpPort, out port) || port <= 0 || port > 65535)
                    {
                        Console.WriteLine("The specified port number is invalid");
                        return ResultE.InvalidArguments;
                    }
                }

                if (serverMode)
                {
                    // A server without --open is written as closed (false) rather than keeping an
                    // earlier value.
                    bool open = false;
                    if (!string.IsNullOrEmpty(serverOpen))
                    {
                        open = StrUtils.ReadBoolean(serverOpen);
                    }

                    instanceConfig.LinkType = "TcpServer";
                    instanceConfig.TcpServerOpen = open;
                    if (port > 0)
                    {
                        instanceConfig.TcpPort = port;
                    }
                }

                if (clientMode)
                {
                    // A TCP client needs --addr. It is stored as text and not resolved until run
                    // performs the DNS lookup. This branch returns InvalidArguments, whereas run
                    // returns MissingArguments for the same gap.
                    if (string.IsNullOrEmpty(serverAddress))
                    {
                        Console.WriteLine("Please specify the server address or host name (--addr <ADDRESS> parameter)");
                        return ResultE.InvalidArguments;
                    }

                    instanceConfig.LinkType = "TcpClient";
                    instanceConfig.Server = serverAddress;
                    if (port > 0)
                    {
                        instanceConfig.TcpPort = port;
                    }
                }
            }

            // Writes BleClient with the address stored as Server, and requires the address just as
            // the TCP client branch does.
            if (bleMode && clientMode)
            {
                if (string.IsNullOrEmpty(serverAddress))
                {
                    Console.WriteLine("Please specify the bluetooth device address (--addr <ADDRESS> parameter)");
                    return ResultE.InvalidArguments;
                }

                instanceConfig.LinkType = "BleClient";
                instanceConfig.Server = serverAddress;
            }

            logger.info("Configuration saved");
            return ResultE.Success;
        }

        /// <summary>
        /// Removes the selected dynamic or static configuration, with a dynamic name taking
        /// precedence. No existence check is made and Remove reports nothing back, so any present
        /// selector returns Success.
        /// </summary>
        private ResultE ActionConfigRemove()
        {
            if (!String.IsNullOrEmpty(dynamicInstanceName))
            {
                Config.BridgeConfig.DynamicInstanceConfig.Remove(dynamicInstanceName);
            }
            else if (staticInstanceNumber >= 0)
            {
                Config.BridgeConfig.StaticInstanceConfig.Remove(staticInstanceNumber);
            }
            else
            {
                Console.WriteLine(MSG_INSTANCE_ARG_MISSING);
                return ResultE.MissingArguments;
            }

            logger.info("Configuration removed");
            return ResultE.Success;
        }

        /// <summary>
        /// Prints the number and name and the description. When Parameters are present it also
        /// prints the reader name and the slot names joined with ", ", e.g. Slots: Contact,
        /// Contactless.
        /// </summary>
        private void ShowDriverInfo(DriverAccess.DriverInfo driverInfo)
        {
            Console.WriteLine("{0}: {1}", driverInfo.InstanceNumber, driverInfo.InstanceName);
            Console.WriteLine("\tDriverDesc: {0}", driverInfo.Description);
            if (driverInfo.Parameters != null)
            {
                Console.WriteLine("\tReaderName: {0}", driverInfo.Parameters.ReaderName);
                if (driverInfo.Parameters.SlotNames != null)
                {
                    Console.WriteLine("\tSlots: {0}", String.Join(", ", driverInfo.Parameters.SlotNames));
                }
            }
        }

        /// <summary>
        /// Lists installed drivers using Query access. Like status, it returns Success even when
        /// enumeration fails or finds nothing.
        /// </summary>
        private ResultE ActionDriverList()
        {
            List<DriverAccess.DriverInfo> infos = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.Query);
            if (infos == null)
            {
                Console.WriteLine("Failed to enumerate drivers.");
            }
            else if (infos.Count == 0)
            {
                Console.WriteLine("No driver available.");
            }
            else
            {
                foreach (DriverAccess.DriverInfo info in infos)
                {
                    ShowDriverInfo(info);
                }
            }

            return ResultE.Success;
        }

        /// <summary>
        /// Removes installed bridge drivers. Neither form removes a driver whose bridge is
        /// currently running.
        /// </summary>
        private ResultE ActionDriverUninstall()
        {
            if (flagAll)
            {
                List<DriverAccess.DriverInfo> infos = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.Query);
                if (infos == null)
                {
                    Console.WriteLine("Failed to enumerate drivers.");
                }
                else if (infos.Count == 0)
                {
                    Console.WriteLine("No driver installed.");
                }
                else
                {
                    // These counters let skipped running instances be reported. With 3 drivers and
                    // one running, the summary reads 3 installed instance, 2 removed, and the
                    // action still returns Success.
                    int expected = infos.Count;
                    int uninstalled = 0;

                    foreach (DriverAccess.DriverInfo info in infos)
                    {
                        if (BridgeEngine.IsRunning(info.InstanceNumber))
                        {
                            logger.warning("Driver {0} is in use", info.InstanceNumber);
                            Console.WriteLine("Driver instance {0} is running -- stop it before trying to uninstall", info.InstanceNumber);
                        }
                        else
                        {
                            Console.WriteLine("Removing driver instance {0} (please wait)", info.InstanceNumber);
                            // The first failed removal returns OperationFailed at once, so drivers
                            // later in the list are not attempted.
                            if (!DriverInstaller.Uninstall(info))
                            {
                                Console.WriteLine("Failed to remove the PC/SC driver, error {0}", DriverInstaller.LastError);
                                return ResultE.OperationFailed;
                            }

                            Console.WriteLine("Driver instance {0} has been removed", info.InstanceNumber);
                            uninstalled++;

                            // With --clear, a static configuration is removed only after its
                            // driver was removed successfully. Dynamic configurations are not
                            // touched.
                            if (flagClear)
                            {
                                Config.BridgeConfig.StaticInstanceConfig.Remove(info.InstanceNumber);
                            }
                        }
                    }

                    if (uninstalled < expected)
                    {
                        Console.WriteLine("{0} installed instance, {1} removed. Stop the running instance(s) and try again", expected, uninstalled);
                    }
                }
            }
            else
            {
                if (staticInstanceNumber < 0)
                {
                    Console.WriteLine(MSG_INSTANCE_NUMBER_ARG_MISSING);
                    return ResultE.MissingArguments;
                }

                // The single-instance form checks that the driver exists (DriverNotInstalled, 7)
                // and is not running (BridgeAlreadyRunning, 9) before removing it.
                DriverAccess.DriverInfo driverInfo = DriverAccess.GetDriver(staticInstanceNumber, DriverAccess.AccessModeE.Query);
                if (driverInfo == null)
                {
                    Console.WriteLine(MSG_NON_EXISTING_INSTANCE_NUMBER);
                    return ResultE.DriverNotInstalled;
                }

                if (BridgeEngine.IsRunning(driverInfo.InstanceNumber))
                {
                    logger.warning("Driver is in use");
                    Console.WriteLine("Driver instance {0} is running -- stop it before trying to uninstall", driverInfo.InstanceNumber);
                    return ResultE.BridgeAlreadyRunning;
                }

                Console.WriteLine("Removing driver instance {0} (please wait)", driverInfo.InstanceNumber);
                if (!DriverInstaller.Uninstall(driverInfo))
                {
                    Console.WriteLine("Failed to remove the PC/SC driver, error {0}", DriverInstaller.LastError);
                    return ResultE.OperationFailed;
                }

                if (flagClear)
                {
                    Config.BridgeConfig.StaticInstanceConfig.Remove(driverInfo.InstanceNumber);
                }
            }

            return ResultE.Success;
        }

        /// <summary>
        /// Removes only drivers whose Parameters are marked Dynamic; drivers without Parameters and
        /// static drivers are left alone. The first failure returns OperationFailed and ends the
        /// sweep.
        /// </summary>
        private ResultE ActionDriverCleanup()
        {
            List<DriverAccess.DriverInfo> infos = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.Query);
            if (infos == null)
            {
                Console.WriteLine("Failed to enumerate drivers.");
            }
            else if (infos.Count == 0)
            {
                Console.WriteLine("No driver installed.");
            }
            else
            {
                foreach (DriverAccess.DriverInfo info in infos)
                {
                    if ((info.Parameters != null) && info.Parameters.Dynamic)
                    {
                        Console.WriteLine("Removing driver instance {0} (please wait)", info.InstanceNumber);
                        if (DriverInstaller.Uninstall(info))
                        {
                            Console.WriteLine("Driver instance {0} has been removed", info.InstanceNumber);
                        }
                        else
                        {
                            Console.WriteLine("Failed to remove the PC/SC driver, error {0}", DriverInstaller.LastError);
                            return ResultE.OperationFailed;
                        }
                    }
                }
            }
            return ResultE.Success;
        }

        /// <summary>
        /// Installs one new driver for the reader named by --name, with one or two slots. The new
        /// instance number comes back through the out parameter and is printed. _Main has already
        /// stopped invalid or corrupt licenses before this action runs.
        /// </summary>
        private ResultE ActionDriverInstall()
        {
            if (String.IsNullOrEmpty(deviceName))
            {
                Console.WriteLine(MSG_DEVICE_NAME_ARG_MISSING);
                return ResultE.MissingArguments;
            }
            if (slotNames.Count == 0)
            {
                Console.WriteLine(MSG_SLOT_NAMES_ARG_MISSING);
                return ResultE.MissingArguments;
            }
            // More than two slots are refused before the installer is called. For example,
            // --slots="A|B|C" gives three names and InvalidArguments (2).
            if (slotNames.Count > 2)
            {
                Console.WriteLine("You have specified {0} slots for the reader", slotNames.Count);
                Console.WriteLine("Due to a limitation in the current version of the Bridge Driver, it is impossible to install more than 2 slots.");
                Console.WriteLine("Please specify only 2 slots and try again.");
                return ResultE.InvalidArguments;
            }

            logger.info("Installing device {0}", deviceName);

            int instanceNumber;

            Console.WriteLine("Installing the driver, please wait...");
            // On failure, DriverInstaller.LastError supplies the printed error code.
            if (!DriverInstaller.Install(false, deviceName, slotNames.ToArray(), out instanceNumber))
            {
                Console.WriteLine("Failed to install the PC/SC driver, error {0}", DriverInstaller.LastError);
                return ResultE.OperationFailed;
            }
            Console.WriteLine("Success install driver instance {0}", instanceNumber);

            return ResultE.Success;
        }

        /// <summary>
        /// Prints the ASCII banner in cyan, then restores the caller's foreground color.
        /// </summary>
        private void Banner()
        {
            ConsoleColor previousColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(" _____             _____     _   _         ");
            Console.WriteLine("|  _  |___ ___ ___| __  |___|_|_| |___ ___ ");
            Console.WriteLine("|   __|  _|_ -|  _| __ -|  _| | . | . | -_|");
            Console.WriteLine("|__|  |___|___|___|_____|_| |_|___|_  |___|");
            Console.WriteLine("                                  |___|    ");
            Console.ForegroundColor = previousColor;
            Console.WriteLine();
        }

        /// <summary>
        /// Prints the banner, version information and usage, restoring the foreground color at the
        /// end. ParseArgs calls it for --help and then returns false, so help exits with
        /// InvalidArguments (2).
        /// </summary>
        private void ShowHelp()
        {
            Banner();
            ConsoleColor previousColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine("{0} version {1}", AppInfo.Name, AppInfo.LongVersion);
            Console.WriteLine("Copyright(c) 2000 - 2020 VELDANIX SAS");
            Console.WriteLine("FRANCE - www.veldanix.example");
            Console.WriteLine();

            Console.WriteLine("Version of libraries:");
            Console.WriteLine("\tVeldaNix.PCSC.Bridge      : {0}", Library.ModuleInfo.LongVersion);
            Console.WriteLine("\tVeldaNix.PCSC.Bridge.Link : {0}", VeldaNix.PCSC.Bridge.Link.Library.ModuleInfo.LongVersion);
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("Usage:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("  PcscBridge <ACTION> [OPTIONS]");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("ACTIONS and their specific OPTIONS:");

            Console.ForegroundColor = ConsoleColor.Gray;

            Console.WriteLine();
            Console.WriteLine("Show the status of the running Bridges:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tstatus");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Run one bridge:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\trun --instance=<INSTANCE NUMBER> [[COMMUNICATION OPTIONS]]");
            Console.WriteLine("\trun --dynamic=<INSTANCE UNIQID>");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Start one/all bridges:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tstart --instance=<INSTANCE NUMBER>");
            Console.WriteLine("\tstart --dynamic=<INSTANCE UNIQID>");
            Console.WriteLine("\tstart --all");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Stop one/all bridges:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tstop --instance=<INSTANCE NUMBER>");
            Console.WriteLine("\tstop --dynamic=<INSTANCE UNIQID>");
            Console.WriteLine("\tstop --all");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Notify one/all bridges that the computer is entering suspend state:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tsuspend --instance=<INSTANCE NUMBER>");
            Console.WriteLine("\tsuspend --dynamic=<INSTANCE UNIQID>");
            Console.WriteLine("\tsuspend --all");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Notify one/all bridges that the computer is resuming from suspend state:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tresume --instance=<INSTANCE NUMBER>");
            Console.WriteLine("\tresume --dynamic=<INSTANCE UNIQID>");
            Console.WriteLine("\tresume --all");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("");
            Console.WriteLine("Configure a static Bridge:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tconfig-write --instance=<INSTANCE NUMBER> [COMMUNICATION OPTIONS]");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Configure a dynamic Bridge:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tconfig-write --dynamic=<INSTANCE UNIQID> [COMMUNICATION OPTIONS] [--name \"<NAME OF READER>\"] [--slots\"<NAME OF SLOT 0>,<NAME OF SLOT 1>,<...>\"]");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Show the configuration of one/all Bridges:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tconfig-show --instance=<INSTANCE NUMBER>");
            Console.WriteLine("\tconfig-show --dynamic=<INSTANCE UNIQID>");
            Console.WriteLine("\tconfig-show --all");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("");
            Console.WriteLine("List the (installed) drivers:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tdriver-list");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Install a driver:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tdriver-install --name \"<NAME OF READER>\" --slots\"<NAME OF SLOT 0>,<NAME OF SLOT 1>,<...>\"");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Uninstall a driver:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tdriver-uninstall --instance=<INSTANCE NUMBER>");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Clean-up dynamic drivers:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tdriver-cleanup");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("");
            Console.WriteLine("Show PcscBridge service status:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tservice-status");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Install PcscBridge as a service:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tservice-install");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Uninstall PcscBridge service:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tservice-uninstall");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Start PcscBridge as a service:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tservice-start");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Stop PcscBridge service:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\tservice-stop");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine();


            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write("COMMUNICATION OPTIONS FOR ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("run");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write(" AND ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("config-write");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(" ACTIONS");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine();

            Console.WriteLine("\t--tcp             : use TCP for communication");
            Console.WriteLine("\t--pipe <PIPENAME> : use a named pipe for communication");
            Console.WriteLine("\t--server          : be a server");
            Console.WriteLine("\t--client          : be a client");
            Console.WriteLine("\t--port <PORT>     : TCP communication port (if TCP client or server)");
            Console.WriteLine("\t--host <HOST>     : host to connect to (if TCP client)");
            Console.WriteLine("\t--open            : listen on the network (if TCP server - default is localhost only)");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("");

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("GLOBAL OPTIONS");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("");
            Console.WriteLine("\t--window          : show error messages in a Windows message box");
            Console.WriteLine("\t--pause           : keep the program visible after execution");
            Console.WriteLine("\t--verbose [LEVEL] : show debug messages");
            Console.WriteLine("\t--debug           : deep debug of the Bridge engine and communication library");
            Console.WriteLine("\t--help            : show this help screen");

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("");
            Console.ForegroundColor = previousColor;
            Console.WriteLine();
        }

        /// <summary>
        /// Registers long options, several of which share one short code, runs getopt over the
        /// arguments and stores each value in a field. It then reads the first non-option argument
        /// as the action word. Returns false for a syntax error, a bad --instance value, --help or
        /// an unrecognized action, and _Main then returns InvalidArguments without going through
        /// Finish.
        /// </summary>
        private bool ParseArgs(string[] args)
        {
            int c;

            List<LongOpt> opts = new List<LongOpt>();
            // Aliases share one short code: --addr, --host and --address all arrive as 'a', so the
            // last one given wins.
            opts.Add(new LongOpt("server", Argument.No, null, 'S'));
            opts.Add(new LongOpt("client", Argument.No, null, 'C'));
            opts.Add(new LongOpt("tcp", Argument.No, null, 'T'));
            opts.Add(new LongOpt("pipe", Argument.Optional, null, 'P'));

            opts.Add(new LongOpt("name", Argument.Required, null, 'n'));
            opts.Add(new LongOpt("reader-name", Argument.Required, null, 'n'));

            opts.Add(new LongOpt("slots", Argument.Required, null, 's'));
            opts.Add(new LongOpt("slot-names", Argument.Required, null, 's'));
            opts.Add(new LongOpt("slot", Argument.Required, null, 's'));
            opts.Add(new LongOpt("slot-name", Argument.Required, null, 's'));

            opts.Add(new LongOpt("instance", Argument.Required, null, 'i'));
            opts.Add(new LongOpt("static", Argument.Required, null, 'i'));
            opts.Add(new LongOpt("dynamic", Argument.Required, null, 'd'));

            opts.Add(new LongOpt("host", Argument.Required, null, 'a'));
            opts.Add(new LongOpt("addr", Argument.Required, null, 'a'));
            opts.Add(new LongOpt("address", Argument.Required, null, 'a'));
            opts.Add(new LongOpt("port", Argument.Required, null, 'p'));
            opts.Add(new LongOpt("open", Argument.Optional, null, 'o'));

            opts.Add(new LongOpt("auth-mode", Argument.Required, null, 'm'));
            opts.Add(new LongOpt("auth-key", Argument.Required, null, 'k'));

            opts.Add(new LongOpt("all", Argument.No, null, 'y'));
            opts.Add(new LongOpt("clear", Argument.No, null, 'z'));
            opts.Add(new LongOpt("cleanup", Argument.No, null, 'z'));

            opts.Add(new LongOpt("window", Argument.No, null, 'W'));
            opts.Add(new LongOpt("windows", Argument.No, null, 'W'));
            opts.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            opts.Add(new LongOpt("pause", Argument.No, null, 'w'));
            opts.Add(new LongOpt("help", Argument.No, null, 'h'));

            // In the short option string a single colon marks a required value and a double colon
            // an optional one. -P, -o and -v therefore take a value only when it is attached.
            Getopt getopt = new Getopt(Program.ProgName, args, "SCTP::n:s:i:d:a:p:o::m:k:yzTWv::wh", opts.ToArray());
            // With Opterr set, getopt prints its own message for unknown options or missing
            // values. The code it returns has no case below, so the default branch adds the syntax
            // hint.
            getopt.Opterr = true;

            while ((c = getopt.getopt()) != -1)
            {
                string optArg = getopt.Optarg;
                // A short option written with an equals sign, such as -i=3, yields the value "=3".
                // The leading '=' is dropped so that it parses as 3.
                if ((optArg != null) && (optArg.StartsWith("=")))
                {
                    optArg = optArg.Substring(1);
                }

                switch (c)
                {
                    case 'S':
                        serverMode = true;
                        break;

                    case 'C':
                        clientMode = true;
                        break;

                    case 'T':
                        tcpMode = true;
                        break;

                    case 'P':
                        pipeMode = true;
                        pipeName = optArg;
                        break;

                    case 'n':
                        deviceName = optArg;
                        break;

                    case 's':
                        // Slot lists are split on '|' if present, otherwise on ';'. Any other
                        // text, commas included, becomes a single slot name, while
                        // "Contact|Contactless" gives two slots.
                        if (optArg.Contains("|"))
                        {
                            slotNames.AddRange(optArg.Split('|'));
                        }
                        else if (optArg.Contains(";"))
                        {
                            slotNames.AddRange(optArg.Split(';'));
                        }
                        else
                        {
                            slotNames.Add(optArg);
                        }
                        break;

                    case 'i':
                        // A non-numeric value stops parsing immediately. The 0 that TryParse
                        // leaves in staticInstanceNumber is never used because ParseArgs returns
                        // false.
                        if (!Int32.TryParse(optArg, out staticInstanceNumber))
                        {
                            Console.WriteLine("Value {0} is invalid for parameter --instance", optArg);
                            return false;
                        }
                        break;

                    case 'd':
                        dynamicInstanceName = optArg;
                        break;

                    case 'a':
                        serverAddress = optArg;
                        break;

                    case 'p':
                        tcpPort = optArg;
                        break;

                    case 'o':
                        // A bare --open arrives with a null value and is recorded as "1".
                        if (optArg == null)
                        {
                            serverOpen = "1";
                        }
                        else
                        {
                            serverOpen = optArg;
                        }
                        break;

                    case 'm':
                        _auth_mode = optArg;
                        break;

                    case 'k':
                        _auth_key = optArg;
                        break;

                    case 'y':
                        flagAll = true;
                        break;

                    case 'z':
                        flagClear = true;
                        break;

                    case 'v':
                        // --verbose=LEVEL sets the console level through Logger.StringToLevel,
                        // while a bare --verbose selects Trace.
                        if (optArg != null)
                        {
                            VeldaNix.LibCs.Logger.ConsoleLevel = VeldaNix.LibCs.Logger.StringToLevel(optArg);
                            logger.trace("Verbose mode (level {0})", VeldaNix.LibCs.Logger.ConsoleLevel);
                        }
                        else
                        {
                            VeldaNix.LibCs.Logger.ConsoleLevel = VeldaNix.LibCs.Logger.Level.Trace;
                            logger.trace("Verbose mode");
                        }
                        break;

                    case 'W':
                        window = true;
                        break;

                    case 'w':
                        pause = true;
                        break;

                    // Help ends parsing at once. Options after --help are not read and no action
                    // runs.
                    case 'h':
                        ShowHelp();
                        return false;

                    // Any code without a case, including getopt's error result, ends parsing with
                    // the syntax hint.
                    default:
                        Console.WriteLine("Syntax error. Try {0} --help for help.", Program.ProgName);
                        return false;
                }
            }

            // Only the first remaining argument is examined, case-insensitively. Later ones are
            // ignored, and an unknown word leaves action at None.
            if (getopt.Optind < args.Length)
            {
                switch (args[getopt.Optind].ToLower())
                {
                    case "status":
                    case "list":
                        action = Action.Status;
                        break;

                    case "run":
                        action = Action.Run;
                        break;

                    case "start":
                        action = Action.Start;
                        break;

                    case "stop":
                        action = Action.Stop;
                        break;

                    case "suspend":
                        action = Action.Suspend;
                        break;

                    case "resume":
                        action = Action.Resume;
                        break;

                    // Driver and service changes, all except driver-list and service-status, set
                    // elevationRequired. _Main then relaunches the process with administrator
                    // rights.
                    case "driver-add":
                    case "driver-install":
                    case "add-driver":
                    case "install-driver":
                        action = Action.DriverInstall;
                        elevationRequired = true;
                        break;

                    case "driver-remove":
                    case "driver-uninstall":
                    case "remove-driver":
                    case "uninstall-driver":
                        action = Action.DriverUninstall;
                        elevationRequired = true;
                        break;

                    case "driver-cleanup":
                    case "cleanup-driver":
                    case "cleanup-drivers":
                        action = Action.DriverCleanup;
                        elevationRequired = true;
                        break;

                    case "driver-list":
                    case "list-driver":
                    case "list-drivers":
                        action = Action.DriverList;
                        break;

                    case "service-install":
                    case "install-service":
                        action = Action.ServiceInstall;
                        elevationRequired = true;
                        break;

                    case "service-uninstall":
                    case "uninstall-service":
                        action = Action.ServiceUninstall;
                        elevationRequired = true;
                        break;

                    case "service-start":
                    case "start-service":
                        action = Action.ServiceStart;
                        elevationRequired = true;
                        break;

                    case "service-stop":
                    case "stop-service":
                        action = Action.ServiceStop;
                        elevationRequired = true;
                        break;

                    case "service-status":
                    case "status-service":
                        action = Action.ServiceStatus;
                        break;

                    case "service-setup":
                    case "setup-service":
                        action = Action.ServiceSetup;
                        elevationRequired = true;
                        break;

                    case "config-write":
                    case "write-config":
                        action = Action.ConfigWrite;
                        break;

                    case "config-remove":
                    case "remove-config":
                        action = Action.ConfigRemove;
                        break;

                    case "config-show":
                    case "show-config":
                    case "config-dump":
                    case "dump-config":
                        action = Action.ConfigShow;
                        break;
                }
            }

            VeldaNix.LibCs.Logger.Debug("Action={0}", action.ToString());

            // Reached with None when the action word is missing or unrecognized.
            if (action == Action.None)
            {
                Console.WriteLine("No action requested. Try {0} --help for help.", Program.ProgName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Entry point. Its integer result is the ResultE of the chosen action, while the service
        /// branch returns 0 once ServiceBase.Run comes back.
        /// </summary>
        [STAThread]
        static int Main(String[] args)
        {
            VeldaNix.LibCs.Logger.UseFifo = true;

            // When the Service Control Manager starts the process, UserInteractive is false and
            // the same executable runs as PcscBridgeService instead of parsing an action. Mono
            // reports UserInteractive false even from a shell, and its mono-service starts the
            // process with no arguments, so any argument also means the command line.
            // ServiceBase.Run blocks until the service stops.
            if (Environment.UserInteractive || (args.Length > 0))
            {
                Program program = new Program();
                // _Main's ResultE becomes the exit code. For example, run with an unknown
                // --dynamic name exits with 10.
                return (int)program._Main(args);
            }
            else // Run as a service
            {
                Console.WriteLine("Running as a service...");

                ServiceBase[] ServicesToRun = new ServiceBase[]
                {
                    new PcscBridgeService(args)
                };
                ServiceBase.Run(ServicesToRun);

                VeldaNix.LibCs.Logger.Info("Done with the service instance");
                return 0;
            }
        }

        /// <summary>
        /// Formats the message with String.Format, so literal braces in a message must be doubled.
        /// It logs the text as fatal, prints it, and also shows an error box when --window was
        /// given.
        /// </summary>
        private void Alert(String message, params Object[] args)
        {
            String s = String.Format(message, args);

            logger.fatal(s);
            Console.WriteLine(s);
            if (window)
            {
                System.Windows.Forms.MessageBox.Show(s, "PC/SC Bridge command line", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Most exit paths of _Main after parsing go through here, so --pause holds the console for
        /// success and failure alike. The parse failure and the hand-off to an elevated copy return
        /// directly without pausing.
        /// </summary>
        private ResultE Finish(ResultE rc)
        {
            if (pause)
            {
                Console.WriteLine("Hit any key to exit.");
                Console.ReadKey();
            }

            return rc;
        }

        /// <summary>
        /// Runs in a fixed order: parse, elevate if needed, validate the registry subtrees,
        /// configure logging from the registry, check the license for run and driver-install, then
        /// dispatch. A non-elevated caller returns before the registry steps, so only the elevated
        /// copy performs them.
        /// </summary>
        private ResultE _Main(String[] args)
        {
            /*
             * Parse the arguments
             */
            if (!ParseArgs(args))
            {
                // Returned without Finish, so --pause does not apply to parse failures or to
                // --help.
                return ResultE.InvalidArguments;
            }

            /*
             * If an admin level is required
             */
            if (elevationRequired)
            {
                logger.trace("Elevation is required...");
                // Arguments containing a space are wrapped in double quotes before the relaunch.
                // That way, --name=Reader One reaches the elevated copy as one argument rather
                // than two.
                var elevationArgs = new string[args.Length];
                for (var i = 0; i < args.Length; i++)
                {
                    if (args[i].Contains(" "))
                    {
                        elevationArgs[i] = $"\"{args[i]}\"";
                    }
                    else
                    {
                        elevationArgs[i] = args[i];
                    }
                }

                // When RunElevated returns false, this process never performs the action itself.
                // It returns Success once the elevated copy has started, else ElevationFailed.
                if (!LibCs.Windows.Uac.RunElevated(elevationArgs, out bool userCanceled))
                {
                    if (!userCanceled)
                    {
                        logger.info("Elevation OK, exiting caller process");
                        return ResultE.Success;
                    }
                    else
                    {
                        Alert("Elevation failed, exiting");
                        return Finish(ResultE.ElevationFailed);
                    }
                }

                // Only this branch continues in the current process, now running elevated.
                logger.trace("Running elevated!");
            }

            /*
             * Read configuration
             */
            logger.trace("Checking registry");

            // Both registry subtrees must be usable before any action. A failure returns
            // RegistryAccessError (6) through Finish.
            if (!Config.BridgeConfig.Prepare())
            {
                Alert("The Bridge configuration subtree in registry is invalid. Further operation is impossible.");
                return Finish(ResultE.RegistryAccessError);
            }

            if (!DriverParameters.Prepare())
            {
                Alert("The Driver configuration subtree in registry is invalid. Further operation is impossible.");
                return Finish(ResultE.RegistryAccessError);
            }

            logger.trace("The registry is OK");

            logger.trace("Loading configuration");
            // A fresh BridgeConfig holds the registry settings that drive logging, license
            // simulation and license verification below.
            var registryConfig = new Config.BridgeConfig();
            // LogDebug sets the Debug switch of both bridge libraries.
            if (registryConfig.LogDebug)
            {
                Library.Debug = true;
                Link.Library.Debug = true;
            }

            if (registryConfig.LogToSyslog)
            {
                logger.openSysLog(registryConfig.LogLevel, null, 514, false);
            }

            // The log file is ProgName, plus -<process id> when LogByProcess is set, plus .log,
            // inside LogDirectory. Process 4242 would log to ProgName-4242.log, so concurrent
            // instances, such as those launched by start, write separate files.
            if (registryConfig.LogToFile)
            {
                string logFileName;

                logFileName = Program.ProgName;
                if (registryConfig.LogByProcess)
                {
                    logFileName += $"-{Process.GetCurrentProcess().Id}";
                }
                logFileName += ".log";
                logFileName = Path.Combine(registryConfig.LogDirectory, logFileName);

                logger.trace("Logging to file {0}, level {1}", logFileName, registryConfig.LogLevel);

                logger.openLogFile(registryConfig.LogLevel, logFileName, registryConfig.LogByDate);
            }

            // The license is checked only for run and driver-install; other actions leave
            // bridgeLicense at its default value.
            if ((action == Action.Run) || (action == Action.DriverInstall))
            {
                logger.trace("Checking license");
                String licenseErrorMessage;
                bridgeLicense = License.Verify(registryConfig, out licenseErrorMessage);

                // The simulate switches are applied after the real check. SimulateNoLicense forces
                // NoLicense whatever Verify returned, even Invalid or Corrupt. SimulateFreeLicense
                // only downgrades FullLicense and leaves other results alone.
                if (registryConfig.SimulateNoLicense)
                {
                    bridgeLicense = License.VerifyE.NoLicense;
                }
                if (registryConfig.SimulateFreeLicense)
                {
                    if (bridgeLicense == License.VerifyE.FullLicense)
                    {
                        bridgeLicense = License.VerifyE.FreeLicense;
                    }
                }

                // NoLicense continues with a warning, and the runners enforce the
                // MAX_ACTION_COUNTER-minute limit. Invalid and Corrupt stop here with LicenseError
                // (4) through Alert and Finish.
                switch (bridgeLicense)
                {
                    case License.VerifyE.FullLicense:
                        logger.info("License: Open");
                        break;
                    case License.VerifyE.FreeLicense:
                        logger.info("License: Freeware");
                        break;
                    case License.VerifyE.NoLicense:
                        logger.warning("No license");
                        Console.WriteLine("*** Demo installation ***");
                        Console.WriteLine("Execution will stop after {0} minutes", MAX_ACTION_COUNTER);
                        Console.WriteLine("Please contact VeldaNix to buy a license");
                        break;
                    case License.VerifyE.Invalid:
                        logger.error("Invalid license ({0})", licenseErrorMessage);
                        Alert("The license is invalid. Further operation is not allowed.");
                        return Finish(ResultE.LicenseError);
                    case License.VerifyE.Corrupt:
                        logger.error("Invalid license Library ({0})", licenseErrorMessage);
                        Alert("The license Library is corrupt. Further operation is not allowed.");
                        return Finish(ResultE.LicenseError);
                }
            }

            /*
             * Do it!
             */

            ResultE rc;

            logger.trace("Executing action {0}", action.ToString());
            // Each action returns its own ResultE. The default branch covers any Action value
            // without a case.
            switch (action)
            {
                case Action.Status:
                    rc = ActionStatus();
                    break;

                case Action.Run:
                    rc = ActionRun();
                    break;

                case Action.Start:
                    rc = ActionStart();
                    break;
                    
                case Action.Stop:
                    rc = ActionStop();
                    break;

                case Action.Suspend:
                    rc = ActionSuspend();
                    break;

                case Action.Resume:
                    rc = ActionResume();
                    break;

                case Action.ConfigShow:
                    rc = ActionConfigShow();
                    break;

                case Action.ConfigWrite:
                    rc = ActionConfigWrite();
                    break;

                case Action.ConfigRemove:
                    rc = ActionConfigRemove();
                    break;

                case Action.DriverList:
                    rc = ActionDriverList();
                    break;

                case Action.DriverInstall:
                    rc = ActionDriverInstall();
                    break;

                case Action.DriverUninstall:
                    rc = ActionDriverUninstall();
                    break;

                case Action.DriverCleanup:
                    rc = ActionDriverCleanup();
                    break;

                case Action.ServiceInstall:
                    rc = ActionInstallService();
                    break;

                case Action.ServiceUninstall:
                    rc = ActionUninstallService();
                    break;

                case Action.ServiceStart:
                    rc = ActionStartService();
                    break;

                case Action.ServiceStop:
                    rc = ActionStopService();
                    break;

                case Action.ServiceSetup:
                    rc = ActionSetupService();
                    break;

                case Action.ServiceStatus:
                    rc = ActionStatusService();
                    break;

                default:
                    Alert("No action specified.");
                    return Finish(ResultE.InvalidArguments);
            }

            logger.info("Exit code={0}", rc);

            // Any non-success result is raised through Alert, so with --window it also appears in
            // a message box. The code is formatted by enum name, e.g. Execution error, code
            // BridgeNotConfigured.
            if (rc != ResultE.Success)
            {
                Alert("Execution error, code {0}.", rc);
            }

            return Finish(rc);
        }

        /// <summary>
        /// Returns true only when the process already runs as administrator. A user outside the
        /// Administrators group gets a message box and false. Otherwise RunAsAdmin relaunches with
        /// args and false is returned whether the relaunch started or threw, the thrown case adding
        /// an error box, so false means this process should not carry out the action.
        /// </summary>
        public bool RunElevated(String[] args)
        {
            Uac uac = new Uac();

            if (!uac.IsUserInAdminGroup())
            {
                System.Windows.Forms.MessageBox.Show("This application can be run only by Administrators.", "Access denied", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (uac.IsRunAsAdmin())
            {
                return true;
            }

            try
            {
                uac.RunAsAdmin(args);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("This application must be run in (elevated) Administrator state, but it has failed to enter elevated state. Please check your system UAC configuration and policy.", "Elevation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return false;
        }

        /// <summary>
        /// Installs the service like ActionInstallService, then starts it and waits up to 5000 ms
        /// for Running. Each half has its own try, so a start failure is reported as
        /// OperationFailed after an install that already succeeded.
        /// </summary>
        public static ResultE ActionSetupService()
        {
            try
            {
                Console.WriteLine("Installing the service...");
                // ServiceEnabled and ServiceInstalled are set on a new BridgeConfig before the
                // installer runs.
                Config.BridgeConfig config = new Config.BridgeConfig();
                config.ServiceEnabled = true;
                config.ServiceInstalled = true;

                // InstallHelper runs the Installer classes in this assembly, as installutil does,
                // given the path of the running executable. Installer errors surface as exceptions
                // and are caught below.
                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                Console.WriteLine("Installation OK!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to install the service");
                Console.WriteLine("\t{0}", ex.Message);
                return ResultE.OperationFailed;
            }

            try
            {
                Console.WriteLine("Starting the service...");
                // The controller is bound by service name, which must match the name the installer
                // registers.
                ServiceController scController = new ServiceController("VeldaNixPcscBridge");

                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
                scController.Start();
                // WaitForStatus throws if Running is not reached within 5 seconds. The catch
                // reports this as a start failure, although the start request has already been
                // issued.
                scController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                Console.WriteLine("Service started!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to start the service");
                Console.WriteLine("\t{0}", ex.Message);
                return ResultE.OperationFailed;
            }

            return ResultE.Success;
        }

        /// <summary>
        /// Performs the same install step as service-setup, including the two configuration flags,
        /// but does not start the service.
        /// </summary>
        public static ResultE ActionInstallService()
        {
            try
            {
                Console.WriteLine("Installing the service...");
                Config.BridgeConfig config = new Config.BridgeConfig();
                config.ServiceEnabled = true;
                config.ServiceInstalled = true;

                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                Console.WriteLine("Success!");
                return ResultE.Success;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to install the service");
                Console.WriteLine("\t{0}", ex.Message);
                return ResultE.OperationFailed;
            }
        }

        /// <summary>
        /// Clears ServiceInstalled, leaving ServiceEnabled unchanged, then runs the installer with
        /// /u, its uninstall switch, on the running executable.
        /// </summary>
        public static ResultE ActionUninstallService()
        {
            try
            {
                Console.WriteLine("Uninstalling the service...");
                Config.BridgeConfig config = new Config.BridgeConfig();
                config.ServiceInstalled = false;

                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                Console.WriteLine("Success!");
                return ResultE.Success;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to uninstall the service");
                Console.WriteLine("\t{0}", ex.Message);
                return ResultE.OperationFailed;
            }
        }

        /// <summary>
        /// Starts the installed VeldaNixPcscBridge service and waits up to 5 seconds for Running. A
        /// missing service, a service that is already running, or a timeout all throw and are
        /// reported as OperationFailed.
        /// </summary>
        public static ResultE ActionStartService()
        {
            try
            {
                Console.WriteLine("Starting the service...");
                ServiceController scController = new ServiceController("VeldaNixPcscBridge");

                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
                scController.Start();
                scController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                Console.WriteLine("Success!");
                return ResultE.Success;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to start the service");
                Console.WriteLine("\t{0}", ex.Message);
                return ResultE.OperationFailed;
            }
        }

        /// <summary>
        /// Stops the VeldaNixPcscBridge service and waits up to 5 seconds for Stopped. A service
        /// that is not running or does not exist throws and is reported as OperationFailed.
        /// </summary>
        public static ResultE ActionStopService()
        {
            try
            {
                Console.WriteLine("Stopping the service...");
                ServiceController scController = new ServiceController("VeldaNixPcscBridge");

                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
                scController.Stop();
                scController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                Console.WriteLine("Success!");
                return ResultE.Success;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to stop the service");
                Console.WriteLine("\t{0}", ex.Message);
                return ResultE.OperationFailed;
            }
        }

        /// <summary>
        /// Prints the state of the VeldaNixPcscBridge service. A service that is not installed is
        /// reported but still returns Success. Only an error while reading an installed service's
        /// state returns OperationFailed.
        /// </summary>
        public static ResultE ActionStatusService()
        {
            // The current background color is captured so both status labels can restore it.
            ConsoleColor previousBackColor = Console.BackgroundColor;

            bool installed = false;
            // Installation is detected by scanning all services for an exact, case-sensitive
            // ServiceName match before a controller is opened. Reading the properties of a
            // controller for a missing service would throw.
            foreach (ServiceController controller in ServiceController.GetServices())
            {
                if (controller.ServiceName == "VeldaNixPcscBridge")
                {
                    installed = true;
                    break;
                }
            }

            if (installed)
            {
                try
                {
                    ServiceController scController = new ServiceController("VeldaNixPcscBridge");

                    ConsoleColor backColor;
                    string strStatus;
                    // Each pending state is shown on dark yellow. A status outside the seven
                    // listed prints its enum name on cyan.
                    switch (scController.Status)
                    {
                        case ServiceControllerStatus.Running:
                            strStatus = "running";
                            backColor = ConsoleColor.Green;
                            break;

                        case ServiceControllerStatus.Paused:
                            strStatus = "paused";
                            backColor = ConsoleColor.DarkYellow;
                            break;

                        case ServiceControllerStatus.Stopped:
                            strStatus = "stopped";
                            backColor = ConsoleColor.Red;
                            break;

                        case ServiceControllerStatus.StartPending:
                            strStatus = "start pending...";
                            backColor = ConsoleColor.DarkYellow;
                            break;

                        case ServiceControllerStatus.PausePending:
                            strStatus = "pause pending...";
                            backColor = ConsoleColor.DarkYellow;
                            break;

                        case ServiceControllerStatus.ContinuePending:
                            strStatus = "continue pending...";
                            backColor = ConsoleColor.DarkYellow;
                            break;

                        case ServiceControllerStatus.StopPending:
                            strStatus = "stop pending...";
                            backColor = ConsoleColor.DarkYellow;
                            break;

                        default:
                            strStatus = scController.Status.ToString();
                            backColor = ConsoleColor.Cyan;
                            break;
                    }

                    Console.WriteLine("{0} is installed, {1}", "VeldaNixPcscBridge", strStatus);
                    Console.WriteLine("\tDisplayName: {0}", scController.DisplayName);
                    Console.WriteLine("\tServiceName: {0}", scController.ServiceName);
                    // Dependency lists in either direction are printed only when they are
                    // non-empty.
                    if ((scController.ServicesDependedOn != null) && (scController.ServicesDependedOn.Length != 0))
                    {
                        Console.WriteLine("\tService(s) this service is dependent on:");
                        foreach (ServiceController dependency in scController.ServicesDependedOn)
                        {
                            Console.WriteLine("\t\t{0} ({1})", dependency.DisplayName, dependency.ServiceName);
                        }
                    }
                    if ((scController.DependentServices != null) && (scController.DependentServices.Length != 0))
                    {
                        Console.WriteLine("\tService(s) that depend on this service:");
                        foreach (ServiceController dependent in scController.DependentServices)
                        {
                            Console.WriteLine("\t\t{0} ({1})", dependent.DisplayName, dependent.ServiceName);
                        }
                    }
                    Console.WriteLine("\tServiceType: {0}", scController.ServiceType.ToString());
                    Console.WriteLine("\tStartType: {0}", scController.StartType.ToString());

                    Console.Write("\tStatus: ");
                    Console.BackgroundColor = backColor;
                    Console.Write(strStatus.ToUpper());
                    Console.BackgroundColor = previousBackColor;
                    Console.WriteLine("");
                }
                catch (Exception ex)
                {
                    // The exception is only logged through logger and not printed to the console.
                    logger.error("Exception {0} while reading state of service {1}", ex.Message, "VeldaNixPcscBridge");
                    return ResultE.OperationFailed;
                }
            }
            else
            {
                // Uses the same red background and color restore as the stopped state, with the
                // label NOT INSTALLED.
                Console.WriteLine("{0} is not installed", "VeldaNixPcscBridge");
                Console.Write("\tStatus: ");
                Console.BackgroundColor = ConsoleColor.Red;
                Console.Write("NOT INSTALLED");
                Console.BackgroundColor = previousBackColor;
                Console.WriteLine("");
            }

            return ResultE.Success;
        }
    }
}

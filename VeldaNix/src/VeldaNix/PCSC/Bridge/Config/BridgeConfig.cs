/*
 * Stores the bridge's global settings, static and dynamic instance link settings, and per-instance
 * runtime status in the 64-bit HKLM registry view. The static helpers open the base key again on
 * each call. The BridgeConfig properties read or write one value on each access and keep nothing
 * in memory. Record subclasses work differently: their constructor loads every value of one key
 * into a snapshot, later gets are served from that snapshot, and each Set writes to the registry
 * and updates the snapshot. Prepare creates the root subtree with the access rule from RegistryApi
 * when it is missing; the other writers create keys with no explicit security.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.PCSC.Bridge.Driver;

namespace VeldaNix.PCSC.Bridge.Config
{
    /// <summary>
    /// Global settings of the PC/SC Bridge, kept in HKLM\SOFTWARE\VeldaNix\PcscBridge (64-bit
    /// view). The constructor reads nothing in advance: every getter reads the registry, and every
    /// setter writes it at once.
    /// </summary>
    public class BridgeConfig
    {
        /// <summary>
        /// Shared by all static helpers; it reports read failures as warnings and Prepare failures
        /// as errors.
        /// </summary>
        private static Logger logger = new Logger(typeof(BridgeConfig).FullName);

        public const string RegistryKeyName = @"SOFTWARE\VeldaNix\PcscBridge";
        /// <summary>
        /// One subkey per static instance, named by its number padded to four digits.
        /// </summary>
        private const string StaticInstancesKeyName = RegistryKeyName + @"\Instances";
        /// <summary>
        /// One subkey per dynamic instance, named by its lowercased instance name.
        /// </summary>
        private const string DynamicInstancesKeyName = RegistryKeyName + @"\DynamicInstances";

        private static RegistryKey OpenRoot()
        {
            // Asking for the 64-bit view means a 32-bit process is not redirected to WOW6432Node,
            // so processes of either bitness read and write the same values.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        private static object ReadValue(string keyName, string valueName)
        {
            // Any exception, such as access denied, is logged and turned into null, so every
            // reader falls back to its default value instead of failing.
            try
            {
                // A missing key gives a null rk, which is treated the same as a missing value.
                using (RegistryKey root = OpenRoot())
                using (RegistryKey rk = root.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree))
                    return (rk == null) ? null : rk.GetValue(valueName);
            }
            catch (Exception ex)
            {
                logger.warning(@"Failed to read HKLM\{0}\{1} ({2})", keyName, valueName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike ReadValue, this catches nothing, so registry errors reach the caller.
        /// CreateSubKey makes the key first if it is absent.
        /// </summary>
        private static void WriteValue(string keyName, string valueName, object value)
        {
            using (RegistryKey root = OpenRoot())
            using (RegistryKey rk = root.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // Null deletes the value, and false for throwOnMissingValue keeps an absent value
                // from raising an error. A bool or int is stored as a DWORD, with true becoming 1
                // and false 0. Any other value is stored as a REG_SZ of its ToString, so 5 becomes
                // DWORD 5 and "abc" becomes the string "abc".
                if (value == null)
                    rk.DeleteValue(valueName, false);
                else if ((value is bool) || (value is int))
                    rk.SetValue(valueName, (value is bool) ? (((bool)value) ? 1 : 0) : (int)value, RegistryValueKind.DWord);
                else
                    rk.SetValue(valueName, value.ToString(), RegistryValueKind.String);
            }
        }

        private static string ReadString(string keyName, string valueName, string defaultValue)
        {
            object value = ReadValue(keyName, valueName);
            // Whatever kind of value is stored comes back as text, so a DWORD 1 reads as "1".
            return (value == null) ? defaultValue : value.ToString();
        }

        private static int ReadInt(string keyName, string valueName, int defaultValue)
        {
            object value = ReadValue(keyName, valueName);
            int result;
            // The text form is parsed, so both a DWORD 42 and a REG_SZ "42" give 42. A missing
            // value, or one like "abc", gives the default.
            if ((value == null) || !int.TryParse(value.ToString(), out result))
                return defaultValue;
            return result;
        }

        private static bool ReadBool(string keyName, string valueName, bool defaultValue)
        {
            // Any nonzero integer counts as true. A value that won't parse, such as the text
            // "true", gives the default, because the default was passed down as 1 or 0.
            return ReadInt(keyName, valueName, defaultValue ? 1 : 0) != 0;
        }

        private static bool KeyExists(string keyName)
        {
            // No exception is caught here, so a denied open reaches the caller rather than
            // returning false.
            using (RegistryKey root = OpenRoot())
            using (RegistryKey rk = root.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree))
                return rk != null;
        }

        private static void DeleteKey(string keyName)
        {
            using (RegistryKey root = OpenRoot())
                root.DeleteSubKeyTree(keyName, false);
        }

        private static List<string> SubKeyNames(string keyName)
        {
            using (RegistryKey root = OpenRoot())
            using (RegistryKey rk = root.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree))
            {
                // A missing key gives an empty list. The four-digit static names are zero-padded,
                // so sorting them as strings puts them in numeric order.
                List<string> names = new List<string>((rk == null) ? new string[0] : rk.GetSubKeyNames());
                names.Sort();
                return names;
            }
        }

        /// <summary>
        /// Opens, or creates with an ACL that lets every user write, the configuration subtree.
        /// False when it can't be used.
        /// </summary>
        public static bool Prepare()
        {
            try
            {
                using (RegistryKey root = OpenRoot())
                {
                    // Asking for FullControl makes the call throw when the caller lacks those
                    // rights; the catch below turns that into false. When the key already exists,
                    // its ACL is left as it is, and only a newly created key gets the rule below.
                    RegistryKey rk = root.OpenSubKey(RegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                    if (rk == null)
                    {
                        logger.debug(@"HKLM\{0} does not exist, creating...", RegistryKeyName);
                        // RegistryOptions.None makes the key persistent rather than volatile.
                        rk = root.CreateSubKey(RegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None, RegistryApi.FreeRegistrySecurityAccessRule());
                        if (rk == null)
                        {
                            logger.error(@"Failed to create HKLM\{0}", RegistryKeyName);
                            return false;
                        }
                    }
                    // rk is not in a using block, so it is closed here after Flush has committed
                    // the key to disk.
                    rk.Flush();
                    rk.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.error(@"Exception {0} while preparing the registry HKLM\{1}", ex.Message, RegistryKeyName);
                return false;
            }
        }

        /// <summary>
        /// Every instance helper targets the root key. SetString turns null into an empty string,
        /// so setting null stores "" instead of deleting the value.
        /// </summary>
        private string GetString(string name, string defaultValue = "") { return ReadString(RegistryKeyName, name, defaultValue); }
        private void SetString(string name, string value) { WriteValue(RegistryKeyName, name, value ?? ""); }
        private bool GetBool(string name, bool defaultValue = false) { return ReadBool(RegistryKeyName, name, defaultValue); }
        private void SetBool(string name, bool value) { WriteValue(RegistryKeyName, name, value); }
        private int GetInt(string name, int defaultValue = 0) { return ReadInt(RegistryKeyName, name, defaultValue); }
        private void SetInt(string name, int value) { WriteValue(RegistryKeyName, name, value); }

        private static string DefaultLogDirectory
        {
            // CommonApplicationData is the machine-wide data folder shared by all users.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VeldaNix", "PcscBridge", "Logs"); }
        }

        /// <summary>
        /// Each access goes to the registry, so two reads can differ if another process writes in
        /// between. An unset flag reads as false.
        /// </summary>
        public bool LogDebug { get { return GetBool("LogDebug"); } set { SetBool("LogDebug", value); } }
        public bool LogToSyslog { get { return GetBool("LogToSyslog"); } set { SetBool("LogToSyslog", value); } }
        public bool LogToFile { get { return GetBool("LogToFile"); } set { SetBool("LogToFile", value); } }
        /// <summary>
        /// The level is stored as its integer. When the value is missing, Info's integer is used,
        /// and Logger.IntToLevel maps the stored number back to a level.
        /// </summary>
        public Logger.Level LogLevel { get { return Logger.IntToLevel(GetInt("LogLevel", (int)Logger.Level.Info)); } set { SetInt("LogLevel", (int)value); } }
        /// <summary>
        /// The default applies only when the value is missing. A stored empty string, which
        /// SetString writes for null, is returned as an empty string.
        /// </summary>
        public string LogDirectory { get { return GetString("LogDirectory", DefaultLogDirectory); } set { SetString("LogDirectory", value); } }
        public bool LogByProcess { get { return GetBool("LogByProcess"); } set { SetBool("LogByProcess", value); } }
        public bool LogByDate { get { return GetBool("LogByDate"); } set { SetBool("LogByDate", value); } }
        /// <summary>Number of log files kept in LogDirectory; 0 keeps them all.</summary>
        public int LogRotate { get { return GetInt("LogRotate"); } set { SetInt("LogRotate", value); } }

        public bool SimulateNoLicense { get { return GetBool("SimulateNoLicense"); } set { SetBool("SimulateNoLicense", value); } }
        public bool SimulateFreeLicense { get { return GetBool("SimulateFreeLicense"); } set { SetBool("SimulateFreeLicense", value); } }
        /// <summary>
        /// License.Verify takes null or blank text here as having no licence.
        /// </summary>
        public string LicenceString { get { return GetString("LicenceString"); } set { SetString("LicenceString", value); } }
        public string LicenceRequest { get { return GetString("LicenceRequest"); } set { SetString("LicenceRequest", value); } }

        public bool ServiceEnabled { get { return GetBool("ServiceEnabled"); } set { SetBool("ServiceEnabled", value); } }
        public bool ServiceInstalled { get { return GetBool("ServiceInstalled"); } set { SetBool("ServiceInstalled", value); } }
        public bool ServiceLogByProcess { get { return GetBool("ServiceLogByProcess"); } set { SetBool("ServiceLogByProcess", value); } }
        public bool ServiceLogByInstance { get { return GetBool("ServiceLogByInstance"); } set { SetBool("ServiceLogByInstance", value); } }
        public Logger.Level ServiceLogLevel { get { return Logger.IntToLevel(GetInt("ServiceLogLevel", (int)Logger.Level.Info)); } set { SetInt("ServiceLogLevel", (int)value); } }
        /// <summary>Seconds the service waits before it starts its instances, right after boot.</summary>
        public int ServiceStartUpDelay { get { return GetInt("ServiceStartUpDelay"); } set { SetInt("ServiceStartUpDelay", value); } }
        public bool StartPcscService { get { return GetBool("StartPcscService"); } set { SetBool("StartPcscService", value); } }
        /// <summary>
        /// This is the only flag here that reads as true when its value is missing.
        /// </summary>
        public bool ServicePcscMonitor { get { return GetBool("ServicePcscMonitor", true); } set { SetBool("ServicePcscMonitor", value); } }
        public bool DynamicEnabled { get { return GetBool("DynamicEnabled"); } set { SetBool("DynamicEnabled", value); } }

        public bool DisableSplashScreen { get { return GetBool("DisableSplashScreen"); } set { SetBool("DisableSplashScreen", value); } }
        public bool DisableExitConfirm { get { return GetBool("DisableExitConfirm"); } set { SetBool("DisableExitConfirm", value); } }
        public bool DisableConfigIfNotAdmin { get { return GetBool("DisableConfigIfNotAdmin"); } set { SetBool("DisableConfigIfNotAdmin", value); } }
        public bool DisableExitIfNotAdmin { get { return GetBool("DisableExitIfNotAdmin"); } set { SetBool("DisableExitIfNotAdmin", value); } }
        public string TrayTitle { get { return GetString("TrayTitle"); } set { SetString("TrayTitle", value); } }
        public string ConfigTitle { get { return GetString("ConfigTitle"); } set { SetString("ConfigTitle", value); } }
        public string ApplicationProvider { get { return GetString("ApplicationProvider"); } set { SetString("ApplicationProvider", value); } }
        /// <summary>
        /// Where the NDDU discovery sends its lookups: "address[:port]", the port 3999 when not
        /// given. This machine unless set otherwise, e.g. to the LAN's broadcast address.
        /// </summary>
        public string NdduLookupAddress { get { return GetString("NdduLookupAddress", "127.0.0.1"); } set { SetString("NdduLookupAddress", value); } }

        /// <summary>
        /// The values of one registry key as they were read when the object was made; a setter
        /// writes the registry at once and keeps the new value. Two records are equal when they
        /// hold the same values of the same key.
        /// </summary>
        public abstract class Record
        {
            /// <summary>
            /// The path below HKLM that this record reads and writes; Equals and GetHashCode also
            /// use it.
            /// </summary>
            protected readonly string keyName;
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();

            /// <summary>
            /// Every value is read once. A missing key leaves the snapshot empty, so all getters
            /// return their defaults. Registry errors here are not caught.
            /// </summary>
            protected Record(string keyName)
            {
                this.keyName = keyName;
                using (RegistryKey root = OpenRoot())
                using (RegistryKey rk = root.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree))
                    if (rk != null)
                        foreach (string name in rk.GetValueNames())
                            values[name] = rk.GetValue(name);
            }

            protected string Get(string name, string defaultValue)
            {
                object value;
                // Served from the snapshot, so a change another process makes after construction
                // is not seen.
                return values.TryGetValue(name, out value) ? value.ToString() : defaultValue;
            }

            protected int Get(string name, int defaultValue)
            {
                int result;
                // A missing value passes null to TryParse, which fails and yields defaultValue.
                return int.TryParse(Get(name, null), out result) ? result : defaultValue;
            }

            protected bool Get(string name, bool defaultValue)
            {
                return Get(name, defaultValue ? 1 : 0) != 0;
            }

            protected void Set(string name, object value)
            {
                // The registry is written first, so if WriteValue throws, the snapshot stays
                // unchanged.
                WriteValue(keyName, name, value);
                if (value == null)
                    values.Remove(name);
                else
                    values[name] = (value is bool) ? (((bool)value) ? 1 : 0) : value;
            }

            public override bool Equals(object obj)
            {
                Record other = obj as Record;
                // Records of different subclasses or keys never match, and equal counts are needed
                // before the values are compared.
                if ((other == null) || (other.GetType() != GetType()) || (other.keyName != keyName) || (other.values.Count != values.Count))
                    return false;
                foreach (KeyValuePair<string, object> kv in values)
                {
                    object value;
                    // Values are compared by their text, so a DWORD 1 and a string "1" count as
                    // equal. The order of names does not matter.
                    if (!other.values.TryGetValue(kv.Key, out value) || (value.ToString() != kv.Value.ToString()))
                        return false;
                }
                return true;
            }

            public override int GetHashCode()
            {
                // Only the key name is hashed, which stays consistent with Equals because equal
                // records share a keyName.
                return keyName.GetHashCode();
            }
        }

        /// <summary>
        /// Link settings of one bridge instance.
        /// </summary>
        public abstract class InstanceConfig : Record
        {
            protected InstanceConfig(string keyName) : base(keyName)
            {
            }

            /// <summary>"PipeServer", "PipeClient", "TcpServer", "TcpClient" or "BleClient".</summary>
            public string LinkType { get { return Get("LinkType", null); } set { Set("LinkType", value); } }
            public string PipeName { get { return Get("PipeName", null); } set { Set("PipeName", value); } }
            /// <summary>Host name or address of a TCP peer, or the address of a Bluetooth reader.</summary>
            public string Server { get { return Get("Server", null); } set { Set("Server", value); } }
            /// <summary>0 means the default port, 3999.</summary>
            public int TcpPort { get { return Get("TcpPort", 0); } set { Set("TcpPort", value); } }
            /// <summary>A TCP server listens on every interface when true, on this machine only when false.</summary>
            public bool TcpServerOpen { get { return Get("TcpServerOpen", false); } set { Set("TcpServerOpen", value); } }
        }

        public class StaticInstanceConfig : InstanceConfig
        {
            public int InstanceNumber { get; private set; }

            /// <summary>
            /// Private, so instances come only from Load, Create and Enum.
            /// </summary>
            private StaticInstanceConfig(int instanceNumber) : base(KeyName(instanceNumber))
            {
                InstanceNumber = instanceNumber;
            }

            private static string KeyName(int instanceNumber)
            {
                // D4 zero-pads the number, so instance 7 maps to the subkey "0007".
                return string.Format(@"{0}\{1:D4}", StaticInstancesKeyName, instanceNumber);
            }

            /// <summary>
            /// The service runs every configured static instance: nothing stores a choice, and
            /// "start --all" starts the same set in a user session (an instance already running is
            /// skipped by either).
            /// </summary>
            public bool RunInService { get { return true; } }

            /// <summary>
            /// The id of the link this instance is configured for, as BridgeLink.GetConnectionId
            /// gives it once connected: "LinkType:address[:port]".
            /// </summary>
            public string GetDefaultInstanceId()
            {
                // The type is matched without regard to case, but the result keeps the stored
                // casing. A null LinkType falls through to default and gives null.
                switch ((LinkType ?? "").ToLower())
                {
                    case "tcpclient":
                        // TcpPort 0 is replaced by Link.BridgeLink.DefaultTcpPort. For example,
                        // "TcpClient" with Server "host" and port 0 gives "TcpClient:host:"
                        // followed by that default port.
                        return string.Format("{0}:{1}:{2}", LinkType, Server, (TcpPort == 0) ? Link.BridgeLink.DefaultTcpPort : TcpPort);
                    case "tcpserver":
                        return string.Format("{0}:{1}:{2}", LinkType, TcpServerOpen ? "0.0.0.0" : "127.0.0.1", (TcpPort == 0) ? Link.BridgeLink.DefaultTcpPort : TcpPort);
                    case "pipeclient":
                    case "pipeserver":
                        return string.Format("{0}:{1}", LinkType, PipeName);
                    case "bleclient":
                        return string.Format("{0}:{1}", LinkType, Server);
                    default:
                        return null;
                }
            }

            public static StaticInstanceConfig Load(int instanceNumber)
            {
                // Null when the key is missing. A key with no values still loads, with every
                // property at its default.
                return KeyExists(KeyName(instanceNumber)) ? new StaticInstanceConfig(instanceNumber) : null;
            }

            public static StaticInstanceConfig Create(int instanceNumber)
            {
                using (RegistryKey root = OpenRoot())
                    root.CreateSubKey(KeyName(instanceNumber)).Close();
                return new StaticInstanceConfig(instanceNumber);
            }

            public static void Remove(int instanceNumber)
            {
                // An absent key is not an error.
                DeleteKey(KeyName(instanceNumber));
            }

            /// <summary>
            /// Every stored static configuration; one without a link type is left out unless
            /// includeIncomplete is set.
            /// </summary>
            public static List<StaticInstanceConfig> Enum(bool includeIncomplete)
            {
                List<StaticInstanceConfig> result = new List<StaticInstanceConfig>();
                foreach (string name in SubKeyNames(StaticInstancesKeyName))
                {
                    int instanceNumber;
                    // Subkeys whose names are not numbers are skipped, and "0007" parses to 7.
                    if (!int.TryParse(name, out instanceNumber))
                        continue;
                    StaticInstanceConfig config = new StaticInstanceConfig(instanceNumber);
                    // A configuration counts as incomplete when LinkType is null.
                    if (includeIncomplete || (config.LinkType != null))
                        result.Add(config);
                }
                return result;
            }
        }

        public class DynamicInstanceConfig : InstanceConfig
        {
            public string InstanceName { get; private set; }

            /// <summary>
            /// The subkey name is lowercased, so "Office" and "office" map to the same key.
            /// InstanceName keeps the casing the caller passed.
            /// </summary>
            private DynamicInstanceConfig(string instanceName) : base(DynamicInstancesKeyName + @"\" + instanceName.ToLower())
            {
                InstanceName = instanceName;
            }

            public static DynamicInstanceConfig Load(string instanceName)
            {
                // This first object exists only to work out the key path; the constructor reads
                // the key anyway.
                DynamicInstanceConfig config = new DynamicInstanceConfig(instanceName);
                if (!KeyExists(config.keyName))
                    return null;
                // The object is rebuilt with the name stored by Create, so Enum's lowercase subkey
                // name gets back its original casing. For example, Create("Office") writes the key
                // "office"; Enum then passes "office", and the result is named "Office".
                return new DynamicInstanceConfig(config.Get("InstanceName", instanceName));
            }

            public static DynamicInstanceConfig Create(string instanceName)
            {
                // Writing InstanceName creates the key and records the caller's casing. A fresh
                // object is then built so that its snapshot includes that value.
                WriteValue(new DynamicInstanceConfig(instanceName).keyName, "InstanceName", instanceName);
                return new DynamicInstanceConfig(instanceName);
            }

            public static void Remove(string instanceName)
            {
                DeleteKey(new DynamicInstanceConfig(instanceName).keyName);
            }

            /// <summary>
            /// Every stored dynamic configuration; one without a link type is left out unless
            /// includeIncomplete is set.
            /// </summary>
            public static List<DynamicInstanceConfig> Enum(bool includeIncomplete)
            {
                List<DynamicInstanceConfig> result = new List<DynamicInstanceConfig>();
                foreach (string name in SubKeyNames(DynamicInstancesKeyName))
                {
                    // Load returns null if the key is gone by the time it is read, and that entry
                    // is skipped.
                    DynamicInstanceConfig config = Load(name);
                    if ((config != null) && (includeIncomplete || (config.LinkType != null)))
                        result.Add(config);
                }
                return result;
            }
        }

        /// <summary>
        /// What a running bridge publishes about itself, under the driver runtime key of its
        /// instance. It exists while the bridge runs.
        /// </summary>
        public class InstanceRuntime : Record
        {
            public int InstanceNumber { get; private set; }

            private InstanceRuntime(int instanceNumber) : base(KeyName(instanceNumber))
            {
                InstanceNumber = instanceNumber;
            }

            private static string KeyName(int instanceNumber)
            {
                // The path is the driver runtime key joined with the driver's instance name, both
                // built by DriverConstants.
                return DriverConstants.GetDriverRuntimeRegistryKey() + @"\" + DriverConstants.GetDriverInstanceName(instanceNumber);
            }

            public static InstanceRuntime Load(int instanceNumber)
            {
                return KeyExists(KeyName(instanceNumber)) ? new InstanceRuntime(instanceNumber) : null;
            }

            /// <summary>
            /// Starts the record of a bridge that runs in this process.
            /// </summary>
            public static InstanceRuntime Create(int instanceNumber, bool dynamic, bool service)
            {
                // The key is removed before construction so that values from an earlier run, such
                // as ConnectionId or LinkDescription, are not loaded into the new snapshot.
                // Building the object first would keep those old values in memory.
                Remove(instanceNumber);
                InstanceRuntime runtime = new InstanceRuntime(instanceNumber);
                Process process = Process.GetCurrentProcess();
                // Each setter writes at once, and the first write creates the key again.
                runtime.Dynamic = dynamic;
                runtime.Service = service;
                runtime.ProcessId = process.Id;
                runtime.ProcessName = process.ProcessName;
                runtime.RunningSince = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Setting false also deletes any ConnectedSince value.
                runtime.Connected = false;
                return runtime;
            }

            public static void Remove(int instanceNumber)
            {
                DeleteKey(KeyName(instanceNumber));
            }

            /// <summary>
            /// Setting it true also stamps ConnectedSince; false clears it.
            /// </summary>
            public bool Connected
            {
                get { return Get("Connected", false); }
                set
                {
                    Set("Connected", value);
                    // Null makes Set delete the value and drop it from the snapshot, so
                    // ConnectedSince then reads as "".
                    Set("ConnectedSince", value ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : null);
                }
            }
            public string ConnectedSince { get { return Get("ConnectedSince", ""); } }
            public string ConnectionId { get { return Get("ConnectionId", ""); } set { Set("ConnectionId", value); } }
            public string LinkType { get { return Get("LinkType", ""); } }
            public string LinkDescription { get { return Get("LinkDescription", ""); } }
            public bool Dynamic { get { return Get("Dynamic", false); } private set { Set("Dynamic", value); } }
            public bool Service { get { return Get("Service", false); } private set { Set("Service", value); } }
            public int ProcessId { get { return Get("ProcessId", 0); } private set { Set("ProcessId", value); } }
            public string ProcessName { get { return Get("ProcessName", ""); } private set { Set("ProcessName", value); } }
            public string RunningSince { get { return Get("RunningSince", ""); } private set { Set("RunningSince", value); } }

            /// <summary>
            /// Stores what the link tells of its peer (LinkType, LinkDescription, ...).
            /// </summary>
            public void WriteInfoData(IDictionary<string, string> infoData)
            {
                // A null dictionary writes nothing.
                if (infoData == null)
                    return;
                foreach (KeyValuePair<string, string> kv in infoData)
                    Set(kv.Key, kv.Value);
            }
        }
    }
}

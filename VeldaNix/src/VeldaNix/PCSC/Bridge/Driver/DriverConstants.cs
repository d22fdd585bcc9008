/*
 * Supplies the names, registry paths and lookups that the driver code shares. The SmartCardReader
 * device class GUID is resolved once through SetupAPI when the class is first used. Instance
 * numbers map to ROOT#SMARTCARDREADER# instance names and back, and fixed keys locate per-device
 * configuration and runtime data. GetCompleteInfFileName builds the INF path beside the running
 * assembly, picking the architecture and framework subfolders from the OS version that
 * GetOSVersionAndCaption reads through WMI.
 */
using Microsoft.Win32;
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VeldaNix.PCSC.Bridge.Driver
{
    public class DriverConstants
    {
        static private Logger logger = new Logger(typeof(DriverConstants).FullName);
        /// <summary>
        /// Prefix of every driver instance name; GetDriverInstanceName appends a four-digit number
        /// and GetDriverInstanceNumber strips it off again.
        /// </summary>
        public const string SmartCardReaderDriverRoot = @"ROOT#SMARTCARDREADER#";
        public const string SmartCardReaderDriverEnumRegistryKey = @"SYSTEM\CurrentControlSet\Enum\ROOT\SmartCardReader";

        public const string SmartCardReaderClassName = "SmartCardReader";
        /// <summary>
        /// Resolved once by the static initializer; an empty GUID means the class name could not be
        /// resolved, and no exception reaches callers.
        /// </summary>
        public static readonly Guid SmartCardReaderClassGuid = GetSmartCardReaderClassGuid();

        private static Guid GetSmartCardReaderClassGuid()
        {
            Guid[] guids = new Guid[1];
            uint size = 0;
            // The first call passes a zero-size buffer only to learn the required count in size,
            // so any error other than insufficient buffer ends the lookup.
            if (!SafeNativeMethods.SetupDiClassGuidsFromName(SmartCardReaderClassName, ref guids[0], size, ref size) && SafeNativeMethods.GetLastError() != (uint)122 /* ERROR_INSUFFICIENT_BUFFER */)
            {
                logger.error("SetupDiClassGuidsFromName error {0}", SafeNativeMethods.GetLastError());
                return new Guid();
            }

            // A zero count means the class name is not registered on this machine.
            if (size == 0)
            {
                logger.error("SetupDiClassGuidsFromName: required size=0 -- class {0} is unknown", SmartCardReaderClassName);
                return new Guid();
            }

            // The second call fills a buffer sized to the reported count; when several GUIDs
            // match, only the first is returned.
            guids = new Guid[size];
            if (!SafeNativeMethods.SetupDiClassGuidsFromName(SmartCardReaderClassName, ref guids[0], size, ref size))
            {
                logger.error("SetupDiClassGuidsFromName: read GUID for class {0} failed {1}", SmartCardReaderClassName, SafeNativeMethods.GetLastError());
                return new Guid();
            }

            return guids[0];
        }

        public static string GetDriverInstanceName(int instanceNumber)
        {
            // Pads to at least four digits, so instance 7 gives ROOT#SMARTCARDREADER#0007 and
            // 12345 gives ROOT#SMARTCARDREADER#12345.
            return string.Format("{0}{1:D4}", SmartCardReaderDriverRoot, instanceNumber);
        }

        public static int GetDriverInstanceNumber(string instanceName)
        {
            // Returns -1 for a name without the prefix or with a non-numeric suffix:
            // ROOT#SMARTCARDREADER#0007 parses to 7, ROOT#SMARTCARDREADER#ABCD gives -1.
            if (!instanceName.StartsWith(SmartCardReaderDriverRoot))
                return -1;

            int instanceNumber = -1;
            if (!int.TryParse(instanceName.Substring(SmartCardReaderDriverRoot.Length), out instanceNumber))
                return -1;

            return instanceNumber;
        }

        public static string GetDriverDescription()
        {
            return "VeldaNix PCSC ";
        }

        public static string GetDriverInfName()
        {
            return "VeldaNixPCSC.inf";
        }

        public static string GetDriverConfigRegistryKey()
        {
            return @"SOFTWARE\VeldaNix\Drivers\Devices";
        }

        public static string GetDriverRuntimeRegistryKey()
        {
            return @"SOFTWARE\VeldaNix\Drivers\Runtime";
        }
        public static KeyValuePair<string, string> GetOSVersionAndCaption()
        {
            // Stays as two empty strings if the query throws or returns nothing; if several
            // objects come back, the last one wins. Key holds the caption, Value the version.
            KeyValuePair<string, string> kvp = new KeyValuePair<string, string>("", "");
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");
            try
            {
                foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                {
                    string version = managementObject["Version"].ToString();
                    string caption = managementObject["Caption"].ToString();

                    kvp = new KeyValuePair<string, string>(caption, version);
                }
            }
            catch
            {
            }
            // Reached even after an exception, because the empty catch swallows it.
            managementObjectSearcher.Dispose();
            return kvp;
        }
        public static string GetCompleteInfFileName()
        {
            // The path is rooted at the folder holding the executing assembly, then Driver, then
            // x64 or x86 according to OS bitness.
            string inf = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Driver");

            if (Environment.Is64BitOperatingSystem)
                inf = Path.Combine(inf, "x64");
            else
                inf = Path.Combine(inf, "x86");

            KeyValuePair<string, string> osvc = GetOSVersionAndCaption();

            logger.debug("OS Version: {0} {1}", osvc.Key, osvc.Value);

            // Windows 8 reports version 6.2 and Windows 8.1 6.3.
            if (osvc.Value.StartsWith("10."))
            {
                // Version 10.x picks UMDF215; for example 10.0.19045 on a 64-bit OS yields
                // <assembly folder>\Driver\x64\UMDF215\VeldaNixPCSC.inf.
                inf = Path.Combine(inf, "UMDF215");
            }
            else if (osvc.Value.StartsWith("6.2"))
            {
                inf = Path.Combine(inf, "KMDF");
            }
            else if (osvc.Value.StartsWith("6.3"))
            {
                inf = Path.Combine(inf, "UMDF200");
            }
            else
            {
                // Any other version falls back to KMDF, including the empty string left behind
                // when the WMI query fails.
                inf = Path.Combine(inf, "KMDF");
            }

            inf = Path.Combine(inf, GetDriverInfName());

            return inf;
        }


    }
}

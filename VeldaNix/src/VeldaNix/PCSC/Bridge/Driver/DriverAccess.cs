/*
 * Finds reader driver instances by reading the subkeys of ROOT\SmartCardReader in the 64-bit
 * registry view, building one DriverInfo per subkey that passes the checks. Depending on
 * AccessModeE, each entry also gets its DriverParameters and the device interface paths that
 * GetDriverPathNames collects through SetupAPI. GetDriver runs a full enumeration on every call
 * and picks one entry by instance number. DriverInfo compares entries through an MD5 hash of their
 * registry fields, and its properties split the description into an INF file name and a display
 * name.
 */
using Microsoft.Win32;
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace VeldaNix.PCSC.Bridge.Driver
{
    public static class DriverAccess
    {
        private const string SmartCardReaderRegistryPath = "SYSTEM\\CurrentControlSet\\Enum\\ROOT\\SmartCardReader";

        private static Logger logger = new Logger(typeof(DriverAccess).FullName);

        /// <summary>
        /// Matches by InstanceNumber against a fresh enumeration and returns the first hit, or null
        /// when none matches. With the default mode every driver gets its parameters and path names
        /// loaded, not only the one returned. A subkey whose name is not a number has
        /// InstanceNumber 0, so asking for 0 can return it.
        /// </summary>
        public static DriverInfo GetDriver(int instanceNumber, AccessModeE accessMode = (AccessModeE.WithParameters | AccessModeE.WithPathNames))
        {
            List<DriverInfo> list = EnumDrivers(accessMode);

            foreach (DriverInfo driver in list)
            {
                if (driver.InstanceNumber == instanceNumber)
                {
                    return driver;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one DriverInfo per subkey whose DeviceDesc contains "VeldaNix ". Subkeys that
        /// can't be opened or read are skipped. Any other exception stops the walk and returns the
        /// drivers collected so far, so the list may be partial but is never null.
        /// </summary>
        public static List<DriverInfo> EnumDrivers(AccessModeE accessMode = (AccessModeE.WithParameters | AccessModeE.WithPathNames))
        {
            List<DriverInfo> drivers = new List<DriverInfo>();

            logger.debug("Enumerating drivers");

            try
            {
                // The 64-bit registry view is requested explicitly, whatever the bitness of the
                // running process.
                RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                RegistryKey smartcardreaderKey = regKey.OpenSubKey(SmartCardReaderRegistryPath, RegistryKeyPermissionCheck.ReadSubTree);
                if (smartcardreaderKey == null)
                {
                    logger.info("Key {0} not found in registry", SmartCardReaderRegistryPath);
                    return drivers;
                }

                logger.trace("Reading registry {0}...", SmartCardReaderRegistryPath);

                foreach (string subKeyName in smartcardreaderKey.GetSubKeyNames())
                {
                    DriverInfo driver = new DriverInfo();
                    driver.RegistryKeyName = Path.Combine(SmartCardReaderRegistryPath, subKeyName);
                    logger.trace("\t{0} -> {1}", subKeyName, driver.RegistryKeyName);

                    RegistryKey driverKey = smartcardreaderKey.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadSubTree);
                    if (driverKey == null)
                    {
                        Logger.Error("Can't access key {0} in registry", driver.RegistryKeyName);
                        continue;
                    }

                    // ClassGUID and Driver are read only to be logged. A missing value comes back
                    // as null and passes the cast. A value that is not a string makes the cast
                    // throw, and that subkey is then skipped.
                    try
                    {
                        // récuperation du GUID de la class
                        string ClassGUID_read = (string)driverKey.GetValue("ClassGUID");
                        logger.trace("\t\tClassGUID={0}", ClassGUID_read);

                        // récuperation du nom d'enregistrement du driver dans regedit
                        string Driver_read = (string)driverKey.GetValue("Driver");
                        logger.trace("\t\tDriver={0}", Driver_read);
                    }
                    catch (Exception ex)
                    {
                        logger.debug(ex.Message);
                        continue;
                    }

                    // Identifiant hardware du driver

                    try
                    {

                        // A REG_MULTI_SZ value arrives as string[] and its first entry is used,
                        // and a REG_SZ value is used as is. Any other type, or a missing value,
                        // leaves DriverId null and the subkey is still kept. An empty string[]
                        // throws on index 0, and that subkey is skipped.
                        object hardwareId = driverKey.GetValue("HardwareID");
                        if (hardwareId is string[] hardwareIds)
                        {
                            driver.DriverId = hardwareIds[0];
                        }
                        else if (hardwareId is string singleHardwareId)
                        {
                            driver.DriverId = singleHardwareId;
                        }
                        logger.trace("\t\tDriverId={0}", driver.DriverId);
                    }
                    catch (Exception ex)
                    {
                        logger.debug("\t\tNo DriverId ({0})", ex.Message);
                        continue;
                    }

                    try
                    {
                        // Description du driver
                        driver.Description = (string)driverKey.GetValue("DeviceDesc");
                        // Closed once read: Mono keeps an open key's folder and values cached, even
                        // after the device manager has removed the key.
                        driverKey.Close();
                        logger.trace("\t\tDescription={0}", driver.Description);
                        // The trailing space in "VeldaNix " is part of the match, so a description
                        // with the bare word alone is ignored.
                        if (driver.Description == null || !driver.Description.Contains("VeldaNix "))
                        {
                            logger.debug("Ignoring non-VeldaNix driver");
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.debug("\t\tNo DeviceDesc ({0})", ex.Message);
                        continue;
                    }

                    // This is the text GetDriverPathNames searches for in interface paths; subkey
                    // 0000 gives ROOT#SMARTCARDREADER#0000.
                    driver.InstanceName = "ROOT#SMARTCARDREADER#" + subKeyName;
                    logger.trace("\t\tInstanceName={0}", driver.InstanceName);

                    // The TryParse result is ignored: subkey 0003 gives 3, and a name that is not
                    // a number leaves InstanceNumber at 0.
                    int.TryParse(subKeyName, out driver.InstanceNumber);
                    logger.trace("\t\tInstanceNumber={0}", driver.InstanceNumber);

                    // Each flag is tested on its own, so EnumOnly (0) skips both lookups and All
                    // runs both. Parameters are keyed by the parsed instance number, and path
                    // names by the instance name built above.
                    if ((accessMode & AccessModeE.WithParameters) != 0)
                        driver.Parameters = DriverParameters.Load(driver.InstanceNumber);

                    // On peut arrêter ici s'il n'y a pas besoin de connaître les PathName
                    if ((accessMode & AccessModeE.WithPathNames) != 0)
                        driver.PathNames = GetDriverPathNames(driver.InstanceName);

                    // A driver is added only after every read above succeeded and its description
                    // passed the marker check.
                    drivers.Add(driver);
                }
                smartcardreaderKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception {0} while enumerating the drivers", ex.Message);
            }

            return drivers;
        }

        /// <summary>
        /// Donne tous les PathNames connus du driver de lecteur de carte a l'instance 'instanceName'
        /// via Win32.SetupDiGetClassDevs()
        /// </summary>
        public static List<String> GetDriverPathNames(String InstanceName)
        {
            IntPtr hInterfaceList = IntPtr.Zero;
            uint lastError = 0;

            SafeNativeMethods.SP_DEVICE_INTERFACE_DATA devInterfaceData;
            SafeNativeMethods.SP_DEVINFO_DATA devInfoData;

            String deviceId;
            IntPtr ptrDest;


            IntPtr detailDataBuffer = IntPtr.Zero;
            Int32 size = 0;
            Boolean status = true;
            UInt32 index = 0;
            UInt32 copyLength = 0;


            // Collects the matching interface paths. The function returns this list sorted, or
            // null on the failures handled below.
            List<String> pathNames = new List<String>();


            // Use Smart Card DeviceSetup class
            Guid smartcardreaderGuid = DriverConstants.SmartCardReaderClassGuid;  /* GUID for the generic USB SmartCard Reader Driver */
            // With DIGCF_DEVICEINTERFACE set, the GUID is taken as a device interface class, and
            // DIGCF_PRESENT limits the set to devices now present.
            hInterfaceList = SafeNativeMethods.SetupDiGetClassDevs(ref smartcardreaderGuid,
                                                                IntPtr.Zero,
                                                                IntPtr.Zero,
                                                                0x1A /* DIGCF_PRESENT | DIGCF_PROFILE | DIGCF_DEVICEINTERFACE */);


            if (hInterfaceList == Win32.INVALID_HANDLE_VALUE)
            {
                logger.trace("SetupDiGetClassDevs error {0}", SafeNativeMethods.GetLastError());
                return null;
            }

            devInfoData = new SafeNativeMethods.SP_DEVINFO_DATA();
            devInfoData.cbSize = Marshal.SizeOf(typeof(SafeNativeMethods.SP_DEVINFO_DATA));

            // An empty set fails at index 0, so having no present device yields null after the
            // list is freed, not an empty list.
            if (!SafeNativeMethods.SetupDiEnumDeviceInfo(hInterfaceList, 0, ref devInfoData))
            {
                logger.trace("SetupDiEnumDeviceInfo error {0}", SafeNativeMethods.GetLastError());
                SafeNativeMethods.SetupDiDestroyDeviceInfoList(hInterfaceList);
                return null;
            }

            // This first pass only logs device IDs. A 200-byte buffer holds 100 UTF-16 chars, the
            // length CM_Get_Device_ID is given, and a longer ID makes it fail, so that ID is not
            // logged.
            ptrDest = Marshal.AllocHGlobal(200);

            // Walks the devices until SetupDiEnumDeviceInfo fails past the last index. The walk
            // reuses devInfoData and only feeds the log.
            for (index = 0; SafeNativeMethods.SetupDiEnumDeviceInfo(hInterfaceList, index, ref devInfoData); index++)
            {
                if (SafeNativeMethods.CM_Get_Device_ID(devInfoData.DevInst, ptrDest, 100, 0) == SafeNativeMethods.CR_SUCCESS)
                {
                    deviceId = Marshal.PtrToStringAuto(ptrDest);
                    logger.debug("Found instance {0}", deviceId);
                }
            }

            Marshal.FreeHGlobal(ptrDest);

            // Enumerate present driver instances
            index = 0;

            try
            {
                if (hInterfaceList != Win32.INVALID_HANDLE_VALUE)
                {
                    // The detail calls below also overwrite status. The loop therefore ends when
                    // SetupDiEnumDeviceInterfaces runs out of interfaces or fails, or when the
                    // second detail call fails for some interface. index still advances before
                    // status is tested again.
                    while (status)
                    {
                        // get info data
                        devInterfaceData = new SafeNativeMethods.SP_DEVICE_INTERFACE_DATA();
                        // SetupAPI checks cbSize, so it is set on each fresh struct before the
                        // call.
                        devInterfaceData.cbSize = Marshal.SizeOf(devInterfaceData);

                        status = SafeNativeMethods.SetupDiEnumDeviceInterfaces(hInterfaceList, IntPtr.Zero, ref smartcardreaderGuid, index, ref devInterfaceData);

                        lastError = SafeNativeMethods.GetLastError();
                        // Reached on the last pass; it only logs when no path has matched so far.
                        if (lastError == SafeNativeMethods.ERROR_NO_MORE_ITEMS)
                        {
                            if (pathNames.Count == 0)
                            {
                                logger.debug("End of loop");
                            }
                        }
                        // end of info data **

                        if (status)
                        {
                            // display result * 
                            status = SafeNativeMethods.SetupDiGetDeviceInterfaceDetail(hInterfaceList, ref devInterfaceData, IntPtr.Zero, 0, ref size, IntPtr.Zero);

                            // The preceding detail call passes no buffer and only fills size with
                            // the byte count needed; its false result is expected, and that size
                            // is allocated here.
                            detailDataBuffer = Marshal.AllocHGlobal(size);
                            // The structure's cbSize is the size of its fixed part, not of the
                            // buffer. That is 8 in a 64-bit process, and 4 + 2 = 6 in a 32-bit
                            // process with 2-byte characters.
                            Marshal.WriteInt32(detailDataBuffer, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                            copyLength = (UInt32)size;

                            // The second call fills the buffer. If it fails, the path is not read,
                            // the buffer is still freed, and the loop ends.
                            status = SafeNativeMethods.SetupDiGetDeviceInterfaceDetail(hInterfaceList, ref devInterfaceData, detailDataBuffer, copyLength, ref size, IntPtr.Zero);
                            lastError = SafeNativeMethods.GetLastError();
                            if (status)
                            {
                                IntPtr pDevicePathName = IntPtr.Zero;

                                // The path text starts right after the 4-byte cbSize field on both
                                // 32- and 64-bit, so both branches add 4; they differ only in how
                                // the address is read.
                                if (IntPtr.Size == 8)
                                {
                                    pDevicePathName = new IntPtr(detailDataBuffer.ToInt64() + 4);
                                }
                                else
                                {
                                    pDevicePathName = new IntPtr(detailDataBuffer.ToInt32() + 4);
                                }
                                String pathName = Marshal.PtrToStringAuto(pDevicePathName);

                                // Le InstanceName fourni par cette fonction a la forme \\?\usb#vid_08e6&pid_3437&mi_01#6&1894acb1&0&0000#{50dd5230-ba8a-11d1-bf5d-0000f805f530}
                                // dans laquelle on retrouve le "USB\VID_08E6&PID_3437&MI_01\6&1894ACB1&0&0000"
                                // Pour simplifier, on cherche donc l'inclusion du "ROOT#SMARTCARDREADER#"
                                // Attention, on canonicalise cela via ToUpper() et Replace().
                                if (pathName.ToUpper().Replace("\\", "#").Contains(InstanceName))
                                {
                                    logger.trace("\t\tAdding path {0}", pathName);
                                    pathNames.Add(pathName);
                                }
                                else
                                {
                                    logger.debug("\tSkiping path {0}", pathName);
                                }
                            }
                            // Freed once per interface, whether or not the detail read succeeded.
                            Marshal.FreeHGlobal(detailDataBuffer);
                            // end of display result **
                        }
                        index++;
                    }

                    // The device list is freed only after the loop; an exception goes to the
                    // catch, which returns null.
                    SafeNativeMethods.SetupDiDestroyDeviceInfoList(hInterfaceList);
                }
                else
                {
                    logger.trace("SetupDiGetClassDevs error {0}", lastError);
                }
            } // end of loop for Enumerate present driver instances
            catch (Exception ex)
            {
                logger.trace("Exception {0} in GetDriverPathNames({1})", ex.Message, InstanceName);

                return null;
            }

            // Sorting gives the same order for the same set of paths, whatever order SetupAPI
            // listed them in.
            pathNames.Sort();
            return pathNames;

        }

        /// <summary>
        /// Plain holder filled by EnumDrivers. Parameters and PathNames stay null when the access
        /// mode leaves them out, and PathNames is also null when GetDriverPathNames fails.
        /// </summary>
        public class DriverInfo
        {
            public String RegistryKeyName;
            public String Description;
            public String DriverId;
            public String InstanceName;
            public Int32 InstanceNumber;

            public DriverParameters Parameters;

            public List<String> PathNames;

            /// <summary>
            /// An entry's identity is the MD5 hex of the registry key name, description, driver ID,
            /// instance name and the parameters' own hash, joined with ';'. Null fields format as
            /// empty text, and a missing Parameters adds an empty string. InstanceNumber and
            /// PathNames do not affect it.
            /// </summary>
            private String Hash
            {
                get
                {
                    String s = "";
                    if (Parameters != null)
                        s = Parameters.Hash;
                    return MD5.HashToHex(String.Format("{0};{1};{2};{3};{4}", RegistryKeyName, Description, DriverId, InstanceName, s));
                }
            }

            /// <summary>
            /// Two entries are equal when their hashes match; the hash is recomputed on each call.
            /// </summary>
            public override Boolean Equals(System.Object obj)
            {
                return (obj is DriverInfo) && (((DriverInfo)obj).Hash == Hash);
            }

            /// <summary>
            /// Built from the same hash string as Equals, so equal entries share a hash code.
            /// </summary>
            public override Int32 GetHashCode()
            {

                return Hash.GetHashCode();
            }

            /// <summary>
            /// Description is split on ';' and the second piece is returned, so
            /// "oem5.inf,%Desc%;Reader X" gives "Reader X" and "a;b;c" gives "b". A null or empty
            /// description, or one without ';', gives {Not defined}.
            /// </summary>
            public String DriverName  // Texte de description, après le premier ';'
            {
                get
                {
                    if (!String.IsNullOrEmpty(Description))
                    {
                        var parts = Description.Split(';');
                        if (parts.Length >= 2)
                        {
                            return parts[1];
                        }
                    }
                    return "{Not defined}";
                }
            }

            /// <summary>
            /// Only when a ';' is present does it take the text before the first ';' and cut it at
            /// the first ','. "oem5.inf,%Desc%;Reader X" gives "oem5.inf". Without a ';' it returns
            /// {Not defined}, even if the text holds a file name.
            /// </summary>
            public String InfFileName  // Informations de description récupéré de l'INF..., exemple "oem5.inf;..."
            {
                get
                {
                    if (!String.IsNullOrEmpty(Description))
                    {
                        var parts = Description.Split(';');
                        if (parts.Length >= 2)
                        {
                            var infParts = parts[0].Split(',');
                            return infParts[0];
                        }
                    }
                    return "{Not defined}";
                }
            }


        }

        /// <summary>
        /// Mode d'acces aux infos des driver
        /// </summary>
        [Flags]
        public enum AccessModeE
        {
            /// <summary>
            /// EnumOnly is 0, so the bitwise tests in EnumDrivers find neither flag set.
            /// </summary>
            EnumOnly = 0,               // Uniquement l'enumeration
            WithParameters = 1 << 0,    // Avec parametres
            WithPathNames = 1 << 1,     // Avec Path names
            /// <summary>
            /// Manage, GenericRead and LocalSystem are aliases of EnumOnly, and Query and List of
            /// WithParameters. All equals the default argument of GetDriver and EnumDrivers.
            /// </summary>
            Manage = EnumOnly,
            GenericRead = EnumOnly,
            LocalSystem = EnumOnly,
            Query = WithParameters,
            List = WithParameters,
            All = WithParameters | WithPathNames
        }

    }
}

/*
 * Adds and removes root-enumerated smart card reader device instances through SetupAPI and the
 * configuration manager, and picks free instance numbers from the registry. A machine-wide named
 * mutex serializes the work: each constructor blocks until it owns the mutex, and Dispose releases
 * it, so the work done between the two is serialized across processes and sessions. Dispose must
 * come from the thread that constructed the object. Install checks the INF file; InstallDriver
 * then creates and registers a device, binds the driver to it, and verifies the generated instance
 * suffix, calling Uninstall to remove a mismatched device. Win32 error codes are stored in the
 * static LastError and logged, and failures return false, except in GetNextInstanceNumber, which
 * rethrows.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

using Microsoft.Win32;
using VeldaNix.LibCs;
using System.Security.AccessControl;
using System.Threading;
using System.Security.Principal;
using VeldaNix.PCSC.Bridge.Utils;
using static VeldaNix.PCSC.Bridge.Utils.SafeNativeMethods;

namespace VeldaNix.PCSC.Bridge.Driver
{
    public class DevconInstaller
    {
        /// <summary>
        /// The Global prefix puts the mutex in the machine-wide kernel namespace, so processes in
        /// every logon session share one lock under this name.
        /// </summary>
        public const string MutexName = "Global\\VeldaNixPcscBridge#DevconInstaller";
        /// <summary>
        /// Shared by every instance: the static constructor creates it once, and each instance
        /// acquires it in its constructor.
        /// </summary>
        private static Mutex mutex;
        private static Logger logger;
        /// <summary>
        /// Overwritten by every GetLastError read in this class, including reads taken after calls
        /// that succeeded, so it reflects only the most recent read by any instance.
        /// </summary>
        internal static UInt32 LastError = 0;
        /// <summary>
        /// Guards Dispose so that a second call does not release the mutex a second time.
        /// </summary>
        private bool disposed = false;

        static DevconInstaller()
        {
            // parameter 'false' means the mutex is initially unowned
            // http://msdn.microsoft.com/en-us/library/system.threading.mutex.mutex(v=vs.110).aspx
            logger = new Logger(typeof(DevconInstaller).FullName);
            logger.trace("Creating mutex {0}", MutexName);
            
            // The access list grants full control to LocalSystem, the Administrators group and the
            // World (Everyone) SID, so a process under any account can open and wait on the mutex,
            // whichever process created it first.
            MutexSecurity ms = new MutexSecurity();
            SecurityIdentifier sidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier sidAdmin = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier sidUser = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            MutexAccessRule mutexRuleSystem = new MutexAccessRule(sidSystem, MutexRights.FullControl, AccessControlType.Allow);
            MutexAccessRule mutexRuleAdmin = new MutexAccessRule(sidAdmin, MutexRights.FullControl, AccessControlType.Allow);
            MutexAccessRule mutexRuleUser = new MutexAccessRule(sidUser, MutexRights.FullControl, AccessControlType.Allow);
            ms.AddAccessRule(mutexRuleSystem);
            ms.AddAccessRule(mutexRuleAdmin);
            ms.AddAccessRule(mutexRuleUser);

            Boolean createdNew;
            // With initiallyOwned false, even the creating process waits in the constructor like
            // any other. The security object applies only when this call creates the mutex;
            // createdNew reports whether that happened.
            mutex = new Mutex(false, MutexName, out createdNew, ms);
            if (createdNew)
                logger.trace("Mutex {0} has been created", MutexName);
            else
                logger.trace("Mutex {0} was already existing", MutexName);
        }

        public DevconInstaller()
        {
            // Blocks with no timeout until the mutex is free. The mutex is re-entrant per thread,
            // so a second instance made on the same thread succeeds at once and needs its own
            // Dispose. If an owner thread ended without releasing, WaitOne throws
            // AbandonedMutexException, though this thread then owns the mutex.
            mutex.WaitOne();
            logger.debug("DevconInstaller object ready...");
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                logger.debug("Releasing DevconInstaller object");
                // ReleaseMutex must run on the thread that acquired the mutex in the constructor;
                // on another thread it throws ApplicationException. Because disposed is already
                // true by then, a later Dispose does not try again.
                mutex.ReleaseMutex();
            }
        }

        public bool Uninstall(int InstanceNumber)
        {
            // The name comes from DriverConstants.GetDriverInstanceName and must match the device
            // ID after backslashes are turned into '#', because the string overload compares the
            // two exactly.
            return Uninstall(DriverConstants.GetDriverInstanceName(InstanceNumber));
        }

        /// <summary>
        /// Removes present root-enumerated SMARTCARDREADER devices of the reader class. A null
        /// InstanceName removes every such device; otherwise only the device whose converted ID
        /// equals InstanceName is removed. Returns true even when nothing matched, and false on a
        /// setup error or any exception.
        /// </summary>
        public bool Uninstall(string InstanceName)
        {
            IntPtr hReaderDevInfo;
            Guid SmartCardReaderClassGuid = DriverConstants.SmartCardReaderClassGuid;

            try
            {
                logger.info("Uninstall all smartcard drivers");

                // Flag 2 lists only the devices currently present in the setup class from
                // DriverConstants; the loop below walks this set and removes devices from it.
                hReaderDevInfo = SetupDiGetClassDevs(ref SmartCardReaderClassGuid, IntPtr.Zero, IntPtr.Zero, 2u); /* DIGCF_PRESENT */
                if (hReaderDevInfo == Win32.INVALID_HANDLE_VALUE)
                {
                    LastError = GetLastError();
                    logger.error(string.Format("SetupDiGetClassDevs({0}) failed with error {1}", SmartCardReaderClassGuid.ToString(), LastError));
                    return false;
                }

                UInt32 i = 0;
                Guid GUID_DEVINTERFACE_SMARTCARD_READER = new Guid("50DD5230-BA8A-11D1-BF5D-0000F805F530");
                SP_DEVICE_INTERFACE_DATA oInterface = new SP_DEVICE_INTERFACE_DATA();
                IntPtr hDevInfo = SetupDiGetClassDevs(ref GUID_DEVINTERFACE_SMARTCARD_READER, IntPtr.Zero, IntPtr.Zero, 26u); /* DIGCF_DEVICEINTERFACE | DIGCF_PROFILE | DIGCF_PRESENT */
                if (hDevInfo == Win32.INVALID_HANDLE_VALUE)
                {
                    LastError = GetLastError();
                    logger.error(string.Format("SetupDiGetClassDevs({0}) failed with error {1}", GUID_DEVINTERFACE_SMARTCARD_READER.ToString(), LastError));
                    return false;
                }

                // cbSize must be set before enumeration, because SetupAPI rejects a structure
                // whose size field does not match.
                oInterface.cbSize = Marshal.SizeOf(oInterface);
                SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref GUID_DEVINTERFACE_SMARTCARD_READER, i, ref oInterface);
                LastError = GetLastError();
                IntPtr oDeviceDetail = IntPtr.Zero;
                int DeviceDetailNeeded = 0;
                SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                devInfoData.cbSize = Marshal.SizeOf(devInfoData);
                SP_DEVICE_INTERFACE_DETAIL_DATA oDetail = new SP_DEVICE_INTERFACE_DETAIL_DATA();
                oDetail.DevicePath = new byte[ANYSIZE_ARRAY];

                // The detail structure's cbSize is the size of its fixed part, a DWORD plus one
                // character. That is padded to 8 on 64-bit; on 32-bit with a 2-byte character it
                // gives 4 + 2 = 6.
                if (IntPtr.Size == 8) // for 64 bit operating systems
                    oDetail.cbSize = 8;
                else
                    oDetail.cbSize = 4 + Marshal.SystemDefaultCharSize; // for 32 bit systems

                UInt32 RequiredSize_UInt32 = (UInt32)oDetail.cbSize;

                // First call with a null buffer only reports the size needed in
                // DeviceDetailNeeded, which stays 0 when no interface was found; the buffer still
                // holds the cbSize written below.
                SetupDiGetDeviceInterfaceDetail(hDevInfo, ref oInterface, IntPtr.Zero, 0, ref DeviceDetailNeeded, IntPtr.Zero);
                // Math.Max keeps at least four bytes, so the cbSize write on the next line fits
                // even when the size query left DeviceDetailNeeded at 0.
                oDeviceDetail = Marshal.AllocHGlobal(Math.Max(DeviceDetailNeeded, sizeof(int)));

                // SetupAPI reads cbSize from the first four bytes of this unmanaged buffer, so the
                // same value computed above is written there.
                Marshal.WriteInt32(oDeviceDetail, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);
                RequiredSize_UInt32 = (UInt32)DeviceDetailNeeded;


                SetupDiGetDeviceInterfaceDetail(hDevInfo, ref oInterface, oDeviceDetail,
                    RequiredSize_UInt32, ref DeviceDetailNeeded, IntPtr.Zero);
                LastError = GetLastError();
                // The detail buffer and the interface set are released here; the steps after this
                // use only hReaderDevInfo.
                Marshal.FreeHGlobal(oDeviceDetail);
                SetupDiDestroyDeviceInfoList(hDevInfo);


                SP_DEVINFO_DATA DeviceInfoData = new SP_DEVINFO_DATA();
                // cbSize is set once, and SetupDiEnumDeviceInfo refills the same structure for
                // each index.
                DeviceInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                // The loop ends when SetupDiEnumDeviceInfo returns false, which happens once the
                // index passes the last device in the set.
                for (i = 0; SetupDiEnumDeviceInfo(hReaderDevInfo, i, ref DeviceInfoData); i++)
                {
                    // 200 bytes holds up to 100 UTF-16 characters of device ID; CM_Get_Device_ID
                    // receives 100, the buffer length in characters.
                    IntPtr pBuff = Marshal.AllocHGlobal(200);

                    CM_Get_Device_ID(DeviceInfoData.DevInst, pBuff, 100, 0);
                    string deviceId = Marshal.PtrToStringAuto(pBuff);

                    Marshal.FreeHGlobal(pBuff);
                    logger.debug(string.Format("\t{0}", deviceId));
                    // Backslashes become '#' so the ID can be compared with InstanceName in that
                    // form; for example, ROOT\SMARTCARDREADER\0003 becomes
                    // ROOT#SMARTCARDREADER#0003.
                    deviceId = deviceId.Replace('\\', '#');

                    // Only root-enumerated SMARTCARDREADER instances qualify. IndexOf is
                    // case-sensitive here, so the ID must contain this text in upper case.
                    if (deviceId.IndexOf("ROOT#SMARTCARDREADER#") >= 0)
                    {
                        // The comparison is exact and case-sensitive, so InstanceName must already
                        // use the '#' form.
                        if (InstanceName != null && InstanceName != deviceId)
                        {
                            logger.debug(string.Format("Ignoring {0} (not the expected instance)", deviceId));
                            continue;
                        }

                        logger.info(string.Format("Removing driver {0}...", deviceId));
                        // On the first failure the set is destroyed and the remaining matches are
                        // left installed.
                        if (!SetupDiCallClassInstaller(Constants.DIF_REMOVE, hReaderDevInfo, ref DeviceInfoData))
                        {
                            LastError = GetLastError();
                            logger.error(string.Format("SetupDiCallClassInstaller(REMOVE, {0}) failed with error {1}", deviceId, LastError));
                            SetupDiDestroyDeviceInfoList(hReaderDevInfo);
                            return false;
                        }
                        logger.trace(string.Format("Driver {0} removed OK", deviceId));
                    }
                }
                SetupDiDestroyDeviceInfoList(hReaderDevInfo);
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception {0} while removing the driver(s)", ex.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Computes the hardware ID from InstanceNumber, checks that the INF exists, and installs.
        /// DriverId is set even when false is returned.
        /// </summary>
        public bool Install(int InstanceNumber, out string DriverId)
        {
            // Hardware IDs are one-based with two digits: instance 0 gives root\veldanixccid01,
            // instance 9 gives root\veldanixccid10.
            DriverId = string.Format("root\\veldanixccid{0:00}", InstanceNumber + 1);
            logger.trace(string.Format("DriverId set to {0}", DriverId));

            string infFile = DriverConstants.GetCompleteInfFileName();
            if (!File.Exists(infFile))
            {
                logger.error(string.Format("Driver INF file {0} not found", infFile));
                return false;
            }

            // InstanceNumber is passed unchanged as the expected instance suffix, while the
            // hardware ID used InstanceNumber + 1. For example, instance 0 installs
            // root\veldanixccid01 and must land on suffix 0000.
            if (!InstallDriver(infFile, DriverId, InstanceNumber))
            {
                logger.info(string.Format("Driver {0} installation failed", DriverId));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a root device for the INF's setup class, gives it DriverId as its hardware ID,
        /// registers it, and installs the INF driver on it. It then reads back the generated
        /// instance ID and checks the numeric suffix against ExpectedInstanceNumber. Each step
        /// logs, stores LastError and returns false when it fails.
        /// </summary>
        private bool InstallDriver(string InfFileName, string DriverId, int ExpectedInstanceNumber)
        {
            StringBuilder ClassName = new StringBuilder(32);
            Guid ClassGuid = Guid.Empty;
            StringBuilder HardwareIDs = new StringBuilder(260);
            IntPtr hDevInfo;
            SP_DEVINFO_DATA DeviceInfoData;
            IntPtr rebootRequired = new IntPtr(0);

            logger.trace(string.Format("Installing driver"));
            logger.trace(string.Format("\tInfFile={0}", InfFileName));
            logger.trace(string.Format("\tHardwareID={0}", DriverId));

            try
            {
                /* Retrieve the device setup class associated with this INF file */
                if (!SetupDiGetINFClass(InfFileName, ref ClassGuid, ClassName, 32, IntPtr.Zero))
                {
                    LastError = GetLastError();
                    logger.error(String.Format("SetupDiGetINFClass({0}) failed with error {1}", InfFileName, LastError));
                    return false;
                }

                /* Create a device information set from the class */
                HardwareIDs.Clear();
                HardwareIDs.Append(DriverId);
                // An empty set bound to the INF's class GUID; the device created next is its only
                // element.
                hDevInfo = SetupDiCreateDeviceInfoList(ref ClassGuid, IntPtr.Zero);
                if (hDevInfo == Win32.INVALID_HANDLE_VALUE)
                {
                    LastError = GetLastError();
                    logger.error(string.Format("SetupDiCreateDeviceInfoList failed with error {0}", LastError));
                    return false;
                }

                /* Create a device instance from the device information set*/
                DeviceInfoData = new SP_DEVINFO_DATA();
                DeviceInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                // DICD_GENERATE_ID treats ClassName as a base name and lets the system append a
                // unique four-digit instance under ROOT, such as ROOT\<ClassName>\0002. That
                // suffix is parsed after installation.
                if (!SetupDiCreateDeviceInfo(
                    hDevInfo,
                    ClassName.ToString(),
                    ref ClassGuid,
                    null,
                    IntPtr.Zero,
                    Constants.DICD_GENERATE_ID,
                    ref DeviceInfoData))
                {
                    LastError = GetLastError();
                    logger.error(string.Format("SetupDiCreateDeviceInfo({0}) failed with error {1}", ClassName.ToString(), LastError));
                    /* Clean up the device info created */
                    SetupDiDestroyDeviceInfoList(hDevInfo);
                    return false;
                }

                /* Set the hardware ID of the device information */
                if (!SetupDiSetDeviceRegistryProperty(
                    hDevInfo,
                    ref DeviceInfoData,
                    Constants.SPDRP_HARDWAREID,
                    DriverId,
                    (DriverId.Length + 2) * 2))
                {
                    LastError = GetLastError();
                    logger.error(string.Format("SetupDiSetDeviceRegistryProperty({0}) failed with error {1}", DriverId, LastError));
                    SetupDiDestroyDeviceInfoList(hDevInfo);
                    return false;
                }

                /* Register the device */
                if (!SetupDiCallClassInstaller(
                    Constants.DIF_REGISTERDEVICE,
                    hDevInfo,
                    ref DeviceInfoData))
                {
                    LastError = GetLastError();
                    if (LastError == Constants.ERROR_INVALID_CLASS_INSTALLER)
                    {
                        logger.error(string.Format("SetupDiCallClassInstaller failed with error {0} (ERROR_INVALID_CLASS_INSTALLER)", LastError));
                    }
                    else
                    {
                        logger.error(string.Format("SetupDiCallClassInstaller failed with error {0} ({0:X08})", LastError));
                    }
                    SetupDiDestroyDeviceInfoList(hDevInfo);
                    return false;
                }

                logger.trace(string.Format("Driver installed OK, updating P'n'P"));

                uint flags = 1; // INSTALLFLAG_FORCE

                // Installs the INF's driver on every present device whose hardware ID matches
                // DriverId. INSTALLFLAG_FORCE makes this happen even when the device already has a
                // driver that matches as well or better. rebootRequired is a null pointer, so
                // SetupAPI itself starts a system restart if one is needed.
                if (!UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, DriverId, InfFileName, flags, rebootRequired))
                {
                    LastError = GetLastError();
                    string hint = null;
                    // The switch only picks a readable hint for the log; every path still destroys
                    // the set and returns false. Codes without a case are logged in decimal and in
                    // eight-digit hex instead.
                    switch (LastError)
                    {
                        case 0x00000002: // ERROR_FILE_NOT_FOUND
                            hint = "ERROR_FILE_NOT_FOUND";
                            break;
                        case 0x000003ec: // ERROR_INVALID_FLAGS
                            hint = "ERROR_INVALID_FLAGS";
                            break;
                        case 0x00000057: // ERROR_INVALID_PARAMETER
                            hint = "ERROR_INVALID_PARAMETER";
                            break;
                        case ERROR_NO_MORE_ITEMS:
                            hint = "ERROR_NO_MORE_ITEMS";
                            break;
                        case 0xe000020b: // ERROR_NO_SUCH_DEVINST
                            hint = "ERROR_NO_SUCH_DEVINST";
                            break;
                        case 0xe0000235: // ERROR_IN_WOW64
                            hint = "ERROR_IN_WOW64";
                            break;
                        case 0xe000022f: // rejected / unsigned 
                            hint = "reject unsigned driver policy is enforced";
                            break;
                        
                        // https://docs.microsoft.com/en-us/previous-versions/windows/hardware/develop/ff557580(v=vs.85)?redirectedfrom=MSDN
                        case 0xe0000003: // ERROR_GENERAL_SYNTAX
                            hint = "ERROR_GENERAL_SYNTAX the syntax of the inf is invalid or the inf is empty";
                            break;
                        case 0xe0000217: // ERROR_BAD_SERVICE_INSTALLSECT
                            hint = "ERROR_BAD_SERVICE_INSTALLSECT";
                            break;
                        case 0xe0000304: // ERROR_INVALID_CATALOG_DATA
                            hint = "ERROR_INVALID_CATALOG_DATA => no cat";
                            break;
                        case 0xe000023f: // ERROR_NO_AUTHENTICODE_CATALOG
                            hint = "ERROR_NO_AUTHENTICODE_CATALOG => user cancelled on warnings";
                            break;
                        case 0xe0000247: // ERROR_DRIVER_STORE_ADD_FAILED
                            hint = "ERROR_DRIVER_STORE_ADD_FAILED if user decided not to install on warnings";
                            break;
                        case 0xe0000203: // ERROR_NO_DRIVER_SELECTED
                            hint = "ERROR_NO_DRIVER_SELECTED if the driver provided is not compatible with the target platform";
                            break;
                        case 0x800b0100: // TRUST_E_NOSIGNATURE
                            hint = "ERROR_WRONG_INF_STYLE => missing cat entry in inf";
                            break;
                        case 0xe0000243: // ERROR_AUTHENTICODE_PUBLISHER_NOT_TRUSTED
                            hint = "ERROR_AUTHENTICODE_PUBLISHER_NOT_TRUSTED => user doesn't trust the cert that signed the cat";
                            break;
                        case 0x000000b7: // ERROR_ALREADY_EXISTS
                            hint = "missing DRIVER_PACKAGE_REPAIR flag";
                            break;
                        default:
                            break;
                    }
                    if (hint != null)
                    {
                        logger.error(string.Format("UpdateDriverForPlugAndPlayDevices({0}, {1}) failed with error {2} ({3})", InfFileName, DriverId, LastError, hint));
                    }
                    else
                    {
                        logger.error(string.Format("UpdateDriverForPlugAndPlayDevices({0}, {1}) failed with error {2} ({2:X08})", InfFileName, DriverId, LastError));
                    }
                    SetupDiDestroyDeviceInfoList(hDevInfo);
                    return false;
                }

                // The same 100-character device ID read as in Uninstall, here for the newly
                // created device.
                IntPtr pBuffer = Marshal.AllocHGlobal(200);

                CM_Get_Device_ID(DeviceInfoData.DevInst, pBuffer, 100, 0);
                string deviceId = Marshal.PtrToStringAuto(pBuffer);

                Marshal.FreeHGlobal(pBuffer);
                logger.trace(string.Format("Driver installed, instance name={0}", deviceId));
                // The set can be released now: DevInst has already been used, and the registered
                // device outlives the set.
                SetupDiDestroyDeviceInfoList(hDevInfo);

                deviceId = deviceId.Replace('\\', '#');
                logger.info(string.Format("Driver installed, instance name={0}", deviceId));

                // The last '#'-separated part is the generated suffix: ROOT#SMARTCARDREADER#0002
                // gives "0002", which parses to 2.
                string[] split = deviceId.Split('#');
                if (!int.TryParse(split[split.Length - 1], out int instance_number))
                {
                    logger.error(string.Format("Driver instance name {0} is invalid", deviceId));
                    // Removes just the device created here, by its exact converted ID; if that ID
                    // lacks ROOT#SMARTCARDREADER#, Uninstall skips it.
                    Uninstall(deviceId);
                    return false;
                }
                // The system picked a different free suffix than the caller expected, so the
                // device is removed rather than left under the wrong number.
                if (instance_number != ExpectedInstanceNumber)
                {
                    logger.error(string.Format("Driver instance number is {0}, instead of {1}", instance_number, ExpectedInstanceNumber));
                    Uninstall(deviceId);
                    return false;
                }
                logger.trace(string.Format("Driver instance number {0} is OK", instance_number));
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception {0} while installing the driver {1} for hardwareId {2}", ex.Message, InfFileName, DriverId));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the lowest four-digit suffix not yet used under the ROOT\SmartCardReader
        /// enumeration key. With subkeys 0000, 0001 and 0003 it returns 2, and with no key at all
        /// it returns 0. Unlike the other methods, it logs and rethrows exceptions.
        /// </summary>
        public int GetNextInstanceNumber()
        {
            try
            {
                // Registry64 selects the 64-bit view on a 64-bit system, whether this process is
                // 32- or 64-bit.
                RegistryKey subKeyRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey openSubKey = subKeyRoot.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\ROOT\SmartCardReader", RegistryKeyPermissionCheck.ReadSubTree);
                if (openSubKey == null)
                {
                    logger.debug("No driver instance present");
                    return 0;
                }

                logger.debug("Checking already installed instances...");

                // The names are copied into an array and the key is closed before the scan, so the
                // search works on a snapshot.
                var subKeyNames = openSubKey.GetSubKeyNames();
                openSubKey.Close();
                // Names are compared as zero-padded four-digit strings, so a subkey named in any
                // other form never counts as in use.
                for (int subKey = 0; subKey < 10000; subKey++)
                {
                    var subKeyName = string.Format("{0:0000}", subKey);
                    if (!subKeyNames.Contains(subKeyName))
                    {
                        logger.debug(string.Format("\t{0} --> gotcha", subKeyName));
                        return subKey;
                    }

                    logger.debug(string.Format("\t{0} (already in use)", subKeyName));
                }

                logger.debug(string.Format("No space left?"));
                // Reached only when all 10000 names from 0000 to 9999 exist, so the count returned
                // is then at least 10000.
                return subKeyNames.Length;
            }
            catch (Exception ex)
            {
                logger.error(string.Format("Exception {0} in GetNextInstanceNumber", ex.Message));
                throw;
            }
        }
    }
}

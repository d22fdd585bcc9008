/*
 * Installs and removes bridge driver instances, keeping the registry parameters and the device
 * node in step. Install predicts the next instance number from DevconInstaller, writes the
 * parameters under it, installs the device, then saves again with the driver ID; if the device
 * install fails, the parameters it wrote are removed. Uninstall removes the device, its device
 * registry tree and its parameters, carrying on after each failure and returning false if any step
 * failed. EnterExclusive and LeaveExclusive wrap such work in a named mutex shared across
 * processes.
 */
using Microsoft.Win32;
using VeldaNix.LibCs;
using System.Threading;
using System;

namespace VeldaNix.PCSC.Bridge.Driver
{
    public static class DriverInstaller
    {
        private static Logger logger = new Logger(typeof(DriverInstaller).FullName);

        /// <summary>
        /// Copied from DevconInstaller.LastError whenever a device install or uninstall fails;
        /// successful calls leave it unchanged, so it holds the code from the latest failure.
        /// </summary>
        public static UInt32 LastError = 0;

        /// <summary>
        /// Non-null while this process holds the named mutex; being one static field, it allows a
        /// single hold per process.
        /// </summary>
        private static Mutex mutexHandle = null;

        public static bool EnterExclusive()
        {
            // A second EnterExclusive before LeaveExclusive returns false.
            if (mutexHandle != null)
            {
                logger.error("Trying to take the mutex again");
                return false;
            }

            Mutex m = null;

            try
            {
                // The Global\ prefix puts the name in the global namespace, so processes in every
                // session open the same mutex; passing false means ownership comes only from
                // WaitOne.
                m = new Mutex(false, "Global\\VeldaNixPcscDriverOperation");

                // Gives up after 30 seconds, disposing the handle it never came to own.
                if (!m.WaitOne(30000))
                {
                    logger.error("Failed to acquire mutex {0}", "Global\\VeldaNixPcscDriverOperation");
                    m.Dispose();
                    return false;
                }
            }
            catch (Exception ex)
            {
                // When the mutex is abandoned, this thread still acquires it as the exception is
                // thrown, so this case falls through and keeps the handle as held.
                if (ex is AbandonedMutexException)
                    logger.trace("Mutex {0} has been abandoned", "Global\\VeldaNixPcscDriverOperation");
                else
                {
                    logger.error("Exception while trying to acquire mutex {0}: {1}", "Global\\VeldaNixPcscDriverOperation", ex.Message);
                    return false;
                }
            }

            mutexHandle = m;
            logger.trace("Mutex acquired OK");

            return true;

        }

        public static void LeaveExclusive()
        {
            if (mutexHandle != null)
            {
                logger.trace("Releasing mutex");
                // The field is cleared before releasing, so a later LeaveExclusive does nothing;
                // ReleaseMutex must run on the thread that acquired it, because Mutex ownership is
                // per thread.
                Mutex m = mutexHandle;
                mutexHandle = null;
                m.ReleaseMutex();
                m.Dispose();
            }
        }

        public static bool Install(bool Dynamic, string ReaderName, string[] SlotNames, out int InstanceNumber)
        {
            logger.trace("Installing a driver for PC/SC reader {0}", ReaderName);
            logger.trace("The driver has {0} slot(s): {1}", SlotNames.Length, string.Join(", ", SlotNames));

            DevconInstaller di = new DevconInstaller();
            // The number is only a prediction; the parameters are written under it before the
            // device exists.
            InstanceNumber = di.GetNextInstanceNumber();
            logger.trace("Expected instance number: {0}", InstanceNumber);

            DriverParameters parameters = DriverParameters.Create(InstanceNumber);
            if (parameters == null)
            {
                logger.error("Failed to create the driver parameters in registry");
                di.Dispose();
                return false;
            }
            parameters.Dynamic = Dynamic;
            parameters.ReaderName = ReaderName;
            parameters.SlotNames = SlotNames;

            // The first save writes the reader and slot names before the device is installed,
            // while DriverId is still unknown.
            if (!parameters.Save())
            {
                logger.error("Failed to save the driver parameters in registry");
                di.Dispose();
                return false;
            }

            string driver_id;
            if (!di.Install(InstanceNumber, out driver_id))
            {
                LastError = DevconInstaller.LastError;
                logger.error("Failed to install the driver");
                // Rolls back the parameters key written above, so no configuration is left for a
                // device that was never created.
                if (!DriverParameters.Remove(InstanceNumber))
                    logger.warning("You may have to do some manual cleanup in the registry and in the device manager");
                di.Dispose();
                return false;
            }

            di.Dispose();

            logger.trace("The drivers has been installed, driver ID={0}", driver_id);
            // The second save adds the driver ID returned by the install; if it fails, the device
            // stays installed and Install still returns false.
            parameters.DriverId = driver_id;
            if (!parameters.Save())
            {
                logger.error("Failed to save the driver parameters in registry");
                return false;
            }

            return true;
        }

        public static bool Uninstall(DriverAccess.DriverInfo driverInfo)
        {
            bool ret = true;

            logger.trace("Removing driver {0}", driverInfo.InstanceNumber);
            DevconInstaller di = new DevconInstaller();
            // A failure here does not stop the registry cleanup below; each step can clear ret on
            // its own.
            ret = di.Uninstall(driverInfo.InstanceName);
            di.Dispose();

            if (!ret)
            {
                LastError = DevconInstaller.LastError;
                logger.warning("Failed to uninstall {0}", driverInfo.InstanceNumber);
            }

            logger.trace("Deleting driver keys from registry ({0})", driverInfo.RegistryKeyName);
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // With throwOnMissingSubKey set to false, a missing tree is not an error; only
                // other exceptions count as failures.
                rk.DeleteSubKeyTree(driverInfo.RegistryKeyName, false);
            }
            catch (Exception ex)
            {
                logger.warning("Exception {0} while erasing the drivers keys for driver {1}", ex.Message, driverInfo.InstanceNumber);
                ret = false;
            }

            logger.trace("Erasing driver parameters from registry ({0})", driverInfo.RegistryKeyName);
            if (!DriverParameters.Remove(driverInfo.InstanceNumber)) {
                logger.warning("Faile to erase the driver parameters for {0}",driverInfo.InstanceNumber);
                ret = false;
            }

            if (!ret)
            {
                logger.warning("You may have to do some manual cleanup in the registry and in the device manager");
                return false;
            }

            return true;
        }

    }
}

/*
 * Installs a virtual PC/SC reader driver for the bridged device, waits for the new instance to
 * show up, opens it and starts the bridge runtime and monitor. The activate hook sets
 * activeDriverInfo only on full success, and the release hook uses it to uninstall that instance.
 * The activate hook must not run again before the release hook, because a second activation while
 * a driver is recorded throws. Any failure after install tries to uninstall the driver again
 * before returning false.
 */
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Link;
using System;
using System.Threading;

namespace VeldaNix.PCSC.Bridge
{
    /// <summary>
    /// Dynamic Bridge Engine : creates a virtual on-the-fly PCSC driver for the device
    /// </summary>
    public class BridgeEngineDynamic : BridgeEngine
    {
        /// <summary>
        /// Non-null only between a successful activation and the next release; it guards against
        /// double activation and records which instance to uninstall.
        /// </summary>
        private DriverAccess.DriverInfo activeDriverInfo = null;

        /// <summary>
        /// Create a dynamic engine (creates a PC/SC virtual reader for the Bridge)
        /// </summary>
        public BridgeEngineDynamic(BridgeLink deviceLink, Logger parentLogger = null)
            : base(deviceLink, parentLogger)
        {
            slotNamesRequired = true;

            CreateTimers();
        }

        /// <summary>
        /// Create a PC/SC virtual reader for the provided Bridge
        /// </summary>
        /// <returns>true if OK, false if error</returns>
        protected override bool HookDriverActivate()
        {
            if (activeDriverInfo != null)
                throw new Exception("Invalid state -- Driver already active");

            logger.info("Installing a dynamic driver for device");

            // Vendor and product names are joined with one space to form the reader name shown for
            // the virtual reader.
            string readerName = deviceMetaData.VendorName + " " + deviceMetaData.ProductName;
            logger.trace("\tReader name={0}", readerName);

            string[] slotNames;
            // The driver is given at most two slots: with four names only the first two are used,
            // while two or fewer pass through as the device's own array.
            if (deviceMetaData.SlotNames.Length > 2)
            {
                slotNames = new string[2];
                for (int i = 0; i < slotNames.Length; i++)
                    slotNames[i] = deviceMetaData.SlotNames[i];
            }
            else
                slotNames = deviceMetaData.SlotNames;

            for (int i = 0; i < slotNames.Length; i++)
                logger.trace("\tSlot {0} name={1}", i, slotNames[i]);

            // A failed install skips all the steps below and ends in the final false return
            // without an error log here.
            if (DriverInstaller.Install(true, readerName, slotNames, out int instanceNumber))
            {
                logger.info("Dynamic driver installed, instance number={0}", instanceNumber);

                DriverAccess.DriverInfo driverInfo = null;

                // Polls up to 40 times with a 250 ms pause each time, so about 10 seconds pass
                // before the instance is treated as not running.
                for (int i = 0; i < 40; i++)
                {
                    logger.trace("Waiting for driver activation...");
                    Thread.Sleep(250);

                    driverInfo = DriverAccess.GetDriver(instanceNumber, DriverAccess.AccessModeE.WithParameters | DriverAccess.AccessModeE.WithPathNames);
                    if (driverInfo != null)
                        break;
                }

                if (driverInfo != null)
                {
                    logger.trace("Creating driver interface for instance {0}", instanceNumber);
                    driverInterface = new DriverInterface(instanceNumber, logger);

                    if (driverInterface.Valid())
                    {
                        // Callbacks are set on the new interface before it is opened.
                        SetCallbacks();

                        if (driverInterface.Open())
                        {
                            // Runtime data is created and filled only after the driver opens, then
                            // the monitor starts.
                            CreateRuntime(true, false);

                            runtimeData.Connected = true;
                            runtimeData.ConnectionId = deviceLink.GetConnectionId();
                            runtimeData.WriteInfoData(deviceLink.ClientInfoData);

                            StartMonitor();

                            // To remember what to uninstall in HookDriverRelease()
                            activeDriverInfo = driverInfo;

                            return true;
                        }
                        else
                            logger.error("Failed to open the driver for dynamic instance {0}", instanceNumber);
                    }
                    else
                        logger.error("No driver interface for dynamic instance {0}", instanceNumber);

                    // If we come here, driver install succeeded, but we cannot register
                    // to the driver -> uninstall it now 

                    logger.trace("Removing the dynamic driver (instance {0})", instanceNumber);
                    // Reached when the interface is invalid or will not open; the installed
                    // instance is removed so it does not stay behind.
                    if (DriverInstaller.Uninstall(driverInfo))
                        logger.info("Driver for dynamic instance {0} has been uninstalled", instanceNumber);
                    else
                    {
                        logger.error("Failed to uninstall the driver for dynamic instance {0}", instanceNumber);
                        logger.error("*** You may have to do some cleanup manually ***");
                    }
                }
                else
                {
                    // No uninstall is attempted here because no driver info was obtained for the
                    // instance.
                    logger.error("The driver for dynamic instance {0} has been installed, but is not running", instanceNumber);
                    logger.error("*** You may have to do some cleanup manually ***");
                }
            }

            return false;
        }

        /// <summary>
        /// Close the PC/SC virtual reader (undo the action of HookDriverActivate)
        /// </summary>
        protected override void HookDriverRelease()
        {
            // The monitor is stopped only while the bridge is running; the driver uninstall below
            // does not depend on it.
            if (bridgeRunning)
                StopMonitor();

            if (activeDriverInfo != null)
            {
                int instanceNumber = activeDriverInfo.InstanceNumber;

                logger.trace("Removing the dynamic driver (instance {0})", instanceNumber);
                if (DriverInstaller.Uninstall(activeDriverInfo))
                    logger.info("Driver for dynamic instance {0} has been uninstalled", instanceNumber);
                else
                {
                    logger.error("Failed to uninstall the driver for dynamic instance {0}", instanceNumber);
                    logger.error("*** You may have to do some cleanup manually ***");
                }

                // Cleared even when uninstall fails, so a later activation does not throw.
                activeDriverInfo = null;
            }
        }
    }
}

/*
 * Represents one driver instance, found by its instance number, together with the pipes that
 * connect to it. Valid enumerates drivers through DriverAccess and caches the matching DriverInfo,
 * which SlotCount and Open depend on. Open builds one DriverDataLink per slot from the first path
 * names and a DriverControlLink on the last one, then starts the data links; Close disposes them
 * all. The object is passed to each data link, and disconnect and receive events are forwarded to
 * the OnDisconnect and OnRecv delegates, or only logged when none is set.
 */
using System;
using System.Collections.Generic;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.Bridge.Utils;

namespace VeldaNix.PCSC.Bridge.Driver
{
    public class DriverInterface : IAsyncDriverCallbacks
    {
        private Logger logger;

        private string FriendlyName;
        public int InstanceNumber { get; private set; }
        /// <summary>
        /// Null until Valid finds the instance; each Valid call replaces it with the latest
        /// enumeration result.
        /// </summary>
        private DriverAccess.DriverInfo DriverInfo;

        public DriverControlLink ControlLink { get; private set; }
        public List<DriverDataLink> DataLinks { get; private set; }
        /// <summary>
        /// True only between a successful Open and the next Close.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Reads the cached DriverInfo, so it is 0 until Valid has found the instance, and also 0
        /// when the driver reports no parameters.
        /// </summary>
        public int SlotCount
        {
            get
            {
                if (DriverInfo == null)
                    return 0;

                if (DriverInfo.Parameters == null)
                    return 0;

                return DriverInfo.Parameters.SlotCount;
            }
        }

        public DriverInterface(int instanceNumber, Logger parentLogger = null)
        {
            this.FriendlyName = String.Format("Instance{0}", instanceNumber);
            this.logger = new Logger(parentLogger, this, FriendlyName);
            // The log level follows Library.Debug once, at construction only.
            this.logger.level = Library.Debug ? Logger.Level.Debug : Logger.Level.Info;

            this.InstanceNumber = instanceNumber;

            Active = false;
        }

        public bool Valid()
        {
            // Parameters and path names are both requested because the slot count and the pipe
            // paths are checked below.
            var drivers = DriverAccess.EnumDrivers(
                DriverAccess.AccessModeE.WithParameters
                | DriverAccess.AccessModeE.WithPathNames
            );

            if (drivers == null)
            {
                logger.trace("Driver is not OK (DriverAccess.EnumDrivers error)");
                return false;
            }

            /* Retrieve our DriverInfo */
            DriverInfo = null;
            // The first enumerated driver with a matching InstanceNumber wins.
            foreach (DriverAccess.DriverInfo i in drivers)
            {
                if (i.InstanceNumber == InstanceNumber)
                {
                    logger.trace("Found driver instance");
                    DriverInfo = i;
                    break;
                }
            }
            if (DriverInfo == null)
            {
                logger.trace("Driver instance not found");
                return false;
            }

            if (DriverInfo.PathNames == null)
            {
                logger.trace("Driver is not OK (DriverInfo.PathNames is null)");
                return false;
            }

            if (DriverInfo.PathNames.Count == 0)
            {
                logger.trace("Driver is not OK (no path to driver)");
                return false;
            }

            /* The first N=SlotCount pipes are for data are for to the slots, and the last one is for PC/SC command interface */
            if (DriverInfo.PathNames.Count < SlotCount + 1)
            {
                // For example, SlotCount 2 needs at least three paths: indices 0 and 1 for the
                // slots and the last one for control. Any paths between those are not opened.
                logger.trace(
                    $"Driver is not OK ({DriverInfo.PathNames.Count} paths to driver, {SlotCount+1} expected)");
                return false;
            }

            /* OK ! */
            logger.trace("Driver is OK");
            return true;
        }

        public bool Open()
        {
            // A second Open on an active instance returns true without checking the driver again.
            if (Active)
                return true;

            if (!Valid())
                return false;

            logger.trace($"OpenDriver for {SlotCount} slot(s)...");

            try
            {
                // A fresh list is built on each attempt, so links from an earlier failed attempt
                // are not reused.
                DataLinks = new List<DriverDataLink>();

                /* See DriverInfo.PathNames for the order in which pipe & device path are declared */
                for (byte slot_number = 0; slot_number < SlotCount; slot_number++)
                {
                    // Each data pipe name carries its slot index and is paired with the path at
                    // the same index.
                    string pipe = $"VeldaNix-CCID-{slot_number}";
                    logger.trace($"Slot {slot_number}: pipe={pipe} path={DriverInfo.PathNames[slot_number]}");

                    DriverDataLink dataLink = new DriverDataLink(
                        FriendlyName,
                        slot_number,
                        pipe,
                        DriverInfo.PathNames[slot_number],
                        this,
                        logger
                    );
                    DataLinks.Add(dataLink);
                }

                // Ouverture du pipe pour le controle de PC/SC
                logger.trace("ConnectDriver DriverControlLink");

                // The same text as slot 0's pipe name.
                string pipeControl = "VeldaNix-CCID-0";
                logger.trace($"Control: pipe={pipeControl} path={DriverInfo.PathNames[DriverInfo.PathNames.Count - 1]}");

                // The control link takes the last path name, which Valid guaranteed lies past the
                // slot paths.
                ControlLink = new DriverControlLink(
                    FriendlyName,
                    pipeControl,
                    DriverInfo.PathNames[DriverInfo.PathNames.Count - 1],
                    logger
                );
                logger.trace("Driver is open");

                /* Let's start the dataLinks after the controlLink */
                foreach (var link in DataLinks)
                {
                    link.Start();
                }
            }
            catch (Exception ex)
            {
                // If any constructor or Start throws, every data link created so far is disposed
                // and Active stays false.
                logger.warning($"Exception {ex.Message} in OpenDriver");
                foreach (DriverDataLink link in DataLinks)
                    link.Dispose();
                return false;
            }

            Active = true;

            return true;
        }

        public void Close()
        {
            if (!Active)
            {
                return;
            }

            // An instance that no longer enumerates still has its links closed.
            if (!Valid())
            {
                logger.trace("Driver instance is gone");
            }

            logger.trace("CloseDriver...");

            try
            {
                /* Close the pipes */
                foreach (DriverDataLink link in DataLinks)
                {
                    link.Dispose();
                }

                // The control link is disposed after all the data links.
                ControlLink.Dispose();

                DataLinks = null;
                ControlLink = null;

                GC.Collect();
            }
            catch (Exception ex)
            {
                logger.warning($"Exception {ex.Message} in CloseDriver");
            }

            // Active is cleared even if disposing threw, so a later Open rebuilds every link.
            Active = false;
        }

        /* When IAsyncDriverCallbacks.OnDriverDisconnected is received from driver/client */
        public delegate void DriverStateCallback();

        /// <summary>
        /// A public field; while it is null, disconnect events are only logged.
        /// </summary>
        public DriverStateCallback OnDisconnect;

        /* When IAsyncDriverCallbacks.OnDriverRecv is received from driver/client */
        public delegate void DriverRecvBulkOutCallback(byte slot_id, byte[] buffer);

        public DriverRecvBulkOutCallback OnRecv;


        /// <summary>
        /// An explicit interface implementation, reachable only through an IAsyncDriverCallbacks
        /// reference, such as the object passed to each DriverDataLink.
        /// </summary>
        void IAsyncDriverCallbacks.OnDriverDisconnected()
        {
            if (OnDisconnect != null)
            {
                logger.debug("OnDriverLinkDown");
                OnDisconnect();
            }
            else
            {
                logger.debug("OnDriverLinkDown - no bridge engine");
            }
        }

        /// <summary>
        /// Passes the slot number and buffer unchanged to OnRecv; with no handler set, the data is
        /// dropped after logging.
        /// </summary>
        void IAsyncDriverCallbacks.OnDriverRecv(byte slot, byte[] buffer)
        {
            if (OnRecv != null)
            {
                logger.debug("OnDriverLinkRecv");
                OnRecv(slot, buffer);
            }
            else
            {
                logger.debug("OnDriverLinkRecv - no bridge engine");
            }
        }
    }
}

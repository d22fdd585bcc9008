/*
 * Wraps the pipes used to talk to the driver. DriverControlLink owns one ControlPipe for control
 * traffic; DriverDataLink owns one DataPipe per slot and hands it the callback object that
 * receives that slot's incoming data. Both expose SendToDriver, which writes a whole buffer and
 * turns any exception into a false return, and both release their pipe on Dispose or finalization.
 * A DriverDataLink starts receiving only after Start is called.
 */
using VeldaNix.LibCs;
using static VeldaNix.PCSC.Bridge.Driver.Communication;
using System;
using System.IO;
using System.Security.Permissions;

namespace VeldaNix.PCSC.Bridge.Driver
{
    public class DriverControlLink : Link, IAsyncDriverCallbacks, IDisposable
    {
        private Logger logger;

        private ControlPipe controlPipe;

        private bool disposed;

        public DriverControlLink(string deviceFriendlyName, string pipeName, string deviceName, Logger parentLogger = null)
        {
            logger = new Logger(parentLogger, this, deviceFriendlyName);
            // Logs at trace level only when Library.Debug is set, and at info level otherwise.
            logger.level = Library.Debug ? Logger.Level.Trace : Logger.Level.Info;

            logger.debug("Open the control Pipe\n\tDeviceName={0}\n\tPipe={1}", deviceName, pipeName);
            controlPipe = new ControlPipe(deviceFriendlyName, pipeName, deviceName, logger);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls do nothing.
            if (disposed)
                return;

            logger.debug("Dispose ");

            if (controlPipe != null)
            {
                controlPipe.Dispose();
                // Nulling the field makes later SendToDriver calls return false instead of writing
                // to a disposed pipe.
                controlPipe = null;
            }

            disposed = true;
        }

        ~DriverControlLink()
        {
            Dispose(false);
        }

        #region Slot callbacks
        /// <summary>
        /// The control link only logs these callbacks and takes no action on a disconnect or on
        /// received data.
        /// </summary>
        public void OnDriverDisconnected()
        {
            logger.error("OnDriverLinkDown");
        }

        public void OnDriverRecv(byte slot_id, byte[] buffer)
        {
            logger.error("OnDriverLinkRecv");
        }
        #endregion


        #region Driver const
        public bool SendToDriver(byte[] data)
        {
            if (controlPipe == null)
                return false;

            try
            {
                controlPipe.Write(data, 0, data.Length);
            }
            catch (FileNotFoundException ex)
            {
                logger.debug(string.Format(ex.ToString() + ": " + ex.Message));
                return false;
            }
            catch (Exception ex)
            {
                logger.debug(string.Format(ex.ToString() + ": " + ex.Message));
                return false;
            }

            return true;
        }
        #endregion
    }

    public class DriverDataLink : Link, IDisposable
    {
        private Logger logger;

        private DataPipe dataPipe;

        private bool disposed;

        public DriverDataLink(string deviceFriendlyName, byte slotNumber, string pipeName, string deviceName, IAsyncDriverCallbacks callbacks, Logger parentLogger = null)
        {
            // The log name carries the slot, for example "MyReader, Slot1" for slot 1.
            logger = new Logger(parentLogger, this, string.Format("{0}, Slot{1}", deviceFriendlyName, slotNumber));
            logger.level = Library.Debug ? Logger.Level.Trace : Logger.Level.Info;

            logger.debug("Open the slot Pipe\n\tDeviceName={0}\n\tPipe={1}", deviceName, pipeName);
            // The callbacks go to the DataPipe, which delivers this slot's incoming data through
            // them; pipeName is only logged here.
            dataPipe = new DataPipe(deviceFriendlyName, callbacks, deviceName, slotNumber, logger);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            logger.debug("Dispose DriverDataLink");

            if (dataPipe != null)
            {
                dataPipe.Dispose();
                // After this, SendToDriver returns false because dataPipe is null.
                dataPipe = null;
            }

            disposed = true;
        }

        ~DriverDataLink()
        {
            Dispose(false);
        }

        #region Driver const
        public bool SendToDriver(byte[] data)
        {
            if (dataPipe == null)
                return false;

            try
            {
                dataPipe.Write(data, 0, data.Length);
            }
            catch (FileNotFoundException ex)
            {
                logger.debug(string.Format(ex.ToString() + ": " + ex.Message));
                return false;
            }
            catch (Exception ex)
            {
                logger.debug(string.Format(ex.ToString() + ": " + ex.Message));
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Start the reception thread
        /// </summary>
        public void Start()
        {
            // Call only before Dispose, because dataPipe is null afterwards.
            dataPipe.Start();
        }
    }
}

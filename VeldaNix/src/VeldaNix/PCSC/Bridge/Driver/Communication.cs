/*
 * Wraps the Win32 device handles of one reader driver into a control channel and per-slot data
 * channels. Both pipe classes open the device interface named by deviceName in overlapped mode.
 * They then duplicate that handle within the current process, close the original and keep only the
 * copy. ControlPipe gives its copy to an AsyncWriter at once. DataPipe keeps its copy until Start
 * builds an AsyncReader and an AsyncWriter on it, so Start must run before Write. Received bytes
 * and disconnects leave DataPipe through IAsyncDriverCallbacks, tagged with the slot number.
 */
using Microsoft.Win32.SafeHandles;
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Utils;
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using LogLevel = VeldaNix.LibCs.Logger.Level;

namespace VeldaNix.PCSC.Bridge.Driver
{
    /// <summary>
    /// Only groups the pipe types; it has no members of its own.
    /// </summary>
    abstract class Communication
    {
        internal abstract class Pipe
        {

        } // End of class Pipe

        internal class ControlPipe : Pipe, IDisposable
        {
            Logger logger;

            private String deviceFriendlyName;
            /// <summary>
            /// Starts as a zero placeholder that owns its handle; the out argument of
            /// CreateInterfaceEx replaces it, and it is closed right after duplication.
            /// </summary>
            private SafeFileHandle _hPipe = new SafeFileHandle(IntPtr.Zero, true);
            /// <summary>
            /// The duplicated handle that every control write goes through; the AsyncWriter is
            /// built on it and Dispose closes it.
            /// </summary>
            private SafeFileHandle _hDeviceIO = new SafeFileHandle(IntPtr.Zero, true);
            private String deviceName = "";
            private AsyncWriter m_StdDeviceIO;                     // Control writer

            Boolean disposed = false;

            /**
             * Small constructor
             */
            public ControlPipe(String deviceFriendlyName, String pipename, String deviceName, Logger parentLogger = null)
            {
                this.deviceFriendlyName = deviceFriendlyName;
                this.logger = new Logger(parentLogger, this, deviceFriendlyName);
                // Debug messages are emitted only when Library.Debug is set; otherwise the level
                // is Info.
                this.logger.level = Library.Debug ? LogLevel.Debug : LogLevel.Info;

                int index = pipename.LastIndexOf('-');
                String driverName = pipename.Substring(0, index);
                String portNum = pipename.Substring(driverName.Length, 1);
                IntPtr errorValue = new IntPtr(-1);
                this.deviceName = deviceName;

                // The attributes ask for an inheritable handle, but DuplicateHandle below passes
                // false for inheritance, so the copy kept in _hDeviceIO is not inheritable.
                NativeMethods.SECURITY_ATTRIBUTES security = new NativeMethods.SECURITY_ATTRIBUTES();
                security.nLength = Marshal.SizeOf(typeof(NativeMethods.SECURITY_ATTRIBUTES));
                security.bInheritHandle = true;
                security.lpSecurityDescriptor = IntPtr.Zero;

                logger.debug("Starting control pipe...");

                // Open the pipe in overlapped mode.
                if (!Utils.Win32.CreateInterfaceEx(deviceName, out _hPipe, ref security, NativeMethods.FileAttributes.FILE_FLAG_OVERLAPPED))
                {
                    logger.error("CreateInterfaceEx failed");
                    // DisposeWithException releases whatever is already open and turns the saved
                    // Win32 error into an exception.
                    DisposeWithException();
                }

                // Duplicate handle
                Boolean success = UnsafeNativeMethods.DuplicateHandle(
                    SafeNativeMethods.GetCurrentProcess(), _hPipe,       // actual process
                    SafeNativeMethods.GetCurrentProcess(), out _hDeviceIO,
                    0, false, NativeMethods.DuplicateOptions.DUPLICATE_SAME_ACCESS);
                // The original is closed whether or not duplication worked, so from here on only
                // _hDeviceIO refers to the device; the IsClosed checks in Dispose keep it from
                // being closed twice.
                _hPipe.Close();
                if (!success)
                {
                    logger.error("DuplicateHandle failed");
                    DisposeWithException();
                }

                // The writer takes the duplicated handle, so data passed to Write goes out over
                // it.
                m_StdDeviceIO = new AsyncWriter(deviceFriendlyName + ":StdIo", _hDeviceIO, true, logger);
            }

            /// <summary>
            /// The error code is read before Dispose because the Close calls made there can replace
            /// the thread's last Win32 error. Passing -1 as the second argument makes
            /// ThrowExceptionForHR ignore any current IErrorInfo.
            /// </summary>
            private void DisposeWithException()
            {
                int dw = Marshal.GetLastWin32Error();
                Dispose();
                Marshal.ThrowExceptionForHR(Win32.HResultFromWin32(dw), new IntPtr(-1));
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Both Dispose() and the finalizer come here, and the disposed flag turns every call
            /// after the first into a no-op. The disposing argument is not consulted, so the same
            /// releases run on either path.
            /// </summary>
            [SecurityPermissionAttribute(SecurityAction.Demand, UnmanagedCode = true)]
            protected virtual void Dispose(bool disposing)
            {
                if (disposed)
                    return;

                logger.debug("Dispose DriverControlPipe");

                if (_hPipe != null && !_hPipe.IsClosed)
                    _hPipe.Close();

                if (_hDeviceIO != null && !_hDeviceIO.IsClosed)
                    _hDeviceIO.Close();

                if (m_StdDeviceIO != null)
                {
                    m_StdDeviceIO.Dispose();
                }

                disposed = true;
            }

            /// <summary>
            /// Runs the same release path when Dispose was never called.
            /// </summary>
            ~ControlPipe()
            {
                Dispose(false);
            }

            /// <summary>
            /// Queues the bytes on the AsyncWriter and reports true at once, so the result does not
            /// tell whether the device took the data.
            /// </summary>
            public Boolean Write(byte[] buffer, int offset, int count)
            {
                m_StdDeviceIO.OnDataToWrite(buffer, offset, count);
                return true;
            }
        } // End of class ControlPipe

        /// <summary>
        /// One slot's data channel. The constructor only opens and duplicates the device handle,
        /// Start attaches the reader and writer, and received data flows back through the callbacks
        /// with this slot's number.
        /// </summary>
        internal class DataPipe : Pipe, IDisposable
        {
            Logger logger;

            private readonly IAsyncDriverCallbacks callbacks;
            AsyncReader m_StdReadIO;   // Data reader
            private SafeFileHandle _hPipe = new SafeFileHandle(IntPtr.Zero, true);                   // device
            /// <summary>
            /// The duplicated handle that the reader and the writer created in Start share.
            /// </summary>
            private SafeFileHandle _hReadIO = new SafeFileHandle(IntPtr.Zero, true);

            private String deviceFriendlyName;
            private String deviceName = "";

            private AsyncWriter m_StdWriteIO; // Data writer
            private byte slotNumber;
            private AutoResetEvent writeEventTodo = new AutoResetEvent(false);
            private AutoResetEvent readerlink_started = new AutoResetEvent(false);

            enum State
            {
                Stop = 0,
                Run
            }

            private const uint EXT_APDU_SIZE = 65536 + 64;
            private const uint CCID_CMDE_SIZE = 10 + 1;

            private Boolean disposed = false;

            /**
            * Small constructor
            */
            public DataPipe(String deviceFriendlyName, IAsyncDriverCallbacks callbacks, String deviceName, byte slotNumber, Logger parentLogger = null)
            {
                // The logger name carries the slot, e.g. friendly name R with slot 1 gives "R,
                // Slot1".
                this.logger = new Logger(parentLogger, this, String.Format("{0}, Slot{1}", deviceFriendlyName, slotNumber));
                this.logger.level = Library.Debug ? LogLevel.Debug : LogLevel.Info;

                this.deviceFriendlyName = deviceFriendlyName;
                this.callbacks = callbacks;
                this.deviceName = deviceName;
                this.slotNumber = slotNumber;

                NativeMethods.SECURITY_ATTRIBUTES security = new NativeMethods.SECURITY_ATTRIBUTES();
                security.nLength = Marshal.SizeOf(typeof(NativeMethods.SECURITY_ATTRIBUTES));
                security.bInheritHandle = true;
                security.lpSecurityDescriptor = IntPtr.Zero;

                // Open the pipe in overlapped mode.
                if (!Utils.Win32.CreateInterfaceEx(this.deviceName, out _hPipe, ref security, NativeMethods.FileAttributes.FILE_FLAG_OVERLAPPED))
                {
                    // Unlike ControlPipe, the failure is not logged before DisposeWithException
                    // raises the Win32 error.
                    DisposeWithException();
                }

                // Duplicate handle
                Boolean success = UnsafeNativeMethods.DuplicateHandle(
                    SafeNativeMethods.GetCurrentProcess(), _hPipe,      // actual process
                    SafeNativeMethods.GetCurrentProcess(), out _hReadIO,
                    0, false, NativeMethods.DuplicateOptions.DUPLICATE_SAME_ACCESS);
                // As in ControlPipe, the original handle is closed straight away and only _hReadIO
                // is kept.
                _hPipe.Close();
                if (!success)
                {
                    DisposeWithException();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Disposes and nulls the two events and closes both handles if they are still open. It
            /// then disposes the writer and reader only if Start created them; the disposed flag
            /// makes later calls do nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposed)
                    return;

                logger.debug("Dispose DriverDataPipe");

                if (writeEventTodo != null)
                {
                    writeEventTodo.Dispose();
                    writeEventTodo = null;
                }

                if (readerlink_started != null)
                {
                    readerlink_started.Dispose();
                    readerlink_started = null;
                }

                if (_hReadIO != null && !_hReadIO.IsClosed)
                    _hReadIO.Close();

                if (_hPipe != null && !_hPipe.IsClosed)
                    _hPipe.Close();

                if (m_StdWriteIO != null)
                {
                    m_StdWriteIO.Dispose();
                }

                if (m_StdReadIO != null)
                {
                    m_StdReadIO.Dispose();
                }

                disposed = true;
            }

            ~DataPipe()
            {
                Dispose(false);
            }

            /// <summary>
            /// The error code is captured before Dispose can overwrite it, and -1 tells
            /// ThrowExceptionForHR to ignore any current IErrorInfo.
            /// </summary>
            private void DisposeWithException()
            {
                int dw = Marshal.GetLastWin32Error();
                Dispose();
                Marshal.ThrowExceptionForHR(Win32.HResultFromWin32(dw), new IntPtr(-1));
            }

            /// <summary>
            /// An empty write returns true without touching the writer or the reader. Otherwise the
            /// bytes are queued and the reader is told to move to its next read. Both objects exist
            /// only after Start, so Start must come first.
            /// </summary>
            public Boolean Write(byte[] buffer, int offset, int count)
            {
                if (count == 0)
                    return true;

                m_StdWriteIO.OnDataToWrite(buffer, offset, count);
                m_StdReadIO.GoToNextRead();
                return true;
            }

            /// <summary>
            /// Builds the reader and writer on the same duplicated handle and wires the reader's
            /// events to the callbacks; slot 2 gives names ending in "Slot 2 (read)" and "Slot 2
            /// (write)".
            /// </summary>
            public void Start()
            {
                logger.debug("Start");

                m_StdReadIO = new AsyncReader(String.Format("{0}, Slot {1} (read)", deviceFriendlyName, slotNumber), _hReadIO, logger);
                m_StdReadIO.DataReceived += DataReceivedEvent;
                m_StdReadIO.OffReceived += OffReceivedEvent;

                m_StdWriteIO = new AsyncWriter(String.Format("{0}, Slot {1} (write)", deviceFriendlyName, slotNumber), _hReadIO, false, logger);
            }

            /// <summary>
            /// The reader passes the received bytes as the sender rather than in the EventArgs,
            /// hence the cast; a sender of any other type would make the cast throw.
            /// </summary>
            private void DataReceivedEvent(System.Object sender, EventArgs e)
            {
                byte[] memory_recv = (byte[])sender;
                logger.debug("DataReceivedEvent");
                callbacks.OnDriverRecv(slotNumber, memory_recv);
            }

            /// <summary>
            /// Tells the owner the device went away; unlike received data, no slot number is
            /// passed.
            /// </summary>
            private void OffReceivedEvent(System.Object sender, EventArgs e)
            {
                logger.debug("OffReceivedEvent");
                callbacks.OnDriverDisconnected();
            }
        } // End of class DataPipe
    }
}

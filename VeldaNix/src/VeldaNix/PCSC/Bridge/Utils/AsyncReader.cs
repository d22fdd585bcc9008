using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using VeldaNix.LibCs;

namespace VeldaNix.PCSC.Bridge.Utils
{
    /// <summary>
    /// Reads a driver channel opened for overlapped I/O on a thread of its own, one message per
    /// read. The first read is armed as soon as DataReceived has a subscriber, each further one by
    /// GoToNextRead. DataReceived gets the message as sender (byte[]); OffReceived is raised once
    /// when a read fails, i.e. the driver is gone.
    /// </summary>
    public class AsyncReader : IDisposable
    {
        private const uint BufferSize = 65536 + 64;

        private readonly string name;
        private readonly Logger logger;
        private readonly SafeFileHandle handle;
        private readonly IntPtr hFile;
        private readonly IntPtr buffer;
        private readonly IntPtr overlapped;
        private readonly IntPtr ioEvent;
        private readonly IntPtr armEvent;
        private readonly IntPtr stopEvent;
        private readonly object sync = new object();
        private Thread thread;
        private bool disposed;
        private bool released;
        private EventHandler dataReceived;

        public event EventHandler DataReceived
        {
            add
            {
                lock (sync)
                {
                    dataReceived += value;
                    if (thread == null && !disposed)
                    {
                        thread = new Thread(ReadLoop);
                        thread.IsBackground = true;
                        thread.Name = name;
                        thread.Start();
                    }
                }
            }
            remove
            {
                lock (sync)
                    dataReceived -= value;
            }
        }

        public event EventHandler OffReceived;

        public AsyncReader(string name, SafeFileHandle overlappedHandle, Logger logger)
        {
            this.name = name;
            this.logger = logger;

            // The handle stays open until the reader is disposed, even if its owner closes it first.
            handle = overlappedHandle;
            bool added = false;
            handle.DangerousAddRef(ref added);
            hFile = handle.DangerousGetHandle();

            buffer = Marshal.AllocHGlobal((int)BufferSize);
            ioEvent = UnsafeNativeMethods.CreateEvent(IntPtr.Zero, true, false, null);
            // Auto-reset and initially set: the first read needs no GoToNextRead, and each
            // GoToNextRead allows exactly one more read, however often it is called before that
            // read is armed.
            armEvent = UnsafeNativeMethods.CreateEvent(IntPtr.Zero, false, true, null);
            stopEvent = UnsafeNativeMethods.CreateEvent(IntPtr.Zero, true, false, null);

            NativeOverlapped ov = new NativeOverlapped();
            ov.EventHandle = ioEvent;
            overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
            Marshal.StructureToPtr(ov, overlapped, false);
        }

        /// <summary>
        /// Arms one more read.
        /// </summary>
        public void GoToNextRead()
        {
            lock (sync)
            {
                if (!disposed)
                    UnsafeNativeMethods.SetEvent(armEvent);
            }
        }

        private void ReadLoop()
        {
            IntPtr[] armOrStop = { stopEvent, armEvent };
            IntPtr[] ioOrStop = { stopEvent, ioEvent };
            bool off = false;
            uint count;

            // Any result other than the arm event, including a stop or a failed wait, ends the
            // loop.
            while (Win32.WaitAny(armOrStop) == NativeMethods.WAIT_OBJECT_0 + 1)
            {
                // No byte count is taken here; a read that completes at once still signals ioEvent
                // and is collected below.
                if (!UnsafeNativeMethods.ReadFile(hFile, buffer, BufferSize, IntPtr.Zero, overlapped))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != NativeMethods.ERROR_IO_PENDING)
                    {
                        logger.debug("{0}: ReadFile failed with error {1}", name, error);
                        off = true;
                        break;
                    }
                }

                if (Win32.WaitAny(ioOrStop) != NativeMethods.WAIT_OBJECT_0 + 1)
                {
                    // Stopping: the read must end before its buffer is freed.
                    UnsafeNativeMethods.CancelIoEx(hFile, overlapped);
                    // Waits until the cancelled read has really finished.
                    UnsafeNativeMethods.GetOverlappedResult(hFile, overlapped, out count, true);
                    break;
                }

                if (!UnsafeNativeMethods.GetOverlappedResult(hFile, overlapped, out count, false))
                {
                    int error = Marshal.GetLastWin32Error();
                    logger.debug("{0}: read failed with error {1}", name, error);
                    // A read aborted by cancellation does not mean the driver is gone.
                    off = (error != NativeMethods.ERROR_OPERATION_ABORTED);
                    break;
                }

                // A zero-byte read is delivered as an empty message.
                byte[] message = new byte[count];
                Marshal.Copy(buffer, message, 0, (int)count);
                logger.debug("{0}: {1} byte(s) received", name, count);

                EventHandler handler;
                // The handler runs outside the lock, so it may call GoToNextRead or Dispose
                // without blocking.
                lock (sync)
                    handler = dataReceived;
                try
                {
                    if (handler != null)
                        handler(message, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    // A failing subscriber does not stop the reader; the next read still waits for
                    // GoToNextRead.
                    logger.error("{0}: exception {1} in DataReceived", name, ex.Message);
                }
            }

            // A disposed reader never raises OffReceived.
            lock (sync)
                off &= !disposed;
            if (off && OffReceived != null)
                OffReceived(new byte[0], EventArgs.Empty);

            lock (sync)
            {
                // The released flag makes the second Release, from Dispose after Join, a no-op.
                if (disposed)
                    Release();
            }
        }

        public void Dispose()
        {
            Thread t;
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                // Set under the lock with disposed, so GoToNextRead never signals an event after
                // Release closed it.
                UnsafeNativeMethods.SetEvent(stopEvent);
                t = thread;
            }

            // Disposed from one of its own events, the thread releases everything on its way out.
            if (t == Thread.CurrentThread)
                return;
            if (t != null)
                t.Join();
            lock (sync)
                Release();
        }

        private void Release()
        {
            if (released)
                return;
            released = true;
            UnsafeNativeMethods.CloseHandle(ioEvent);
            UnsafeNativeMethods.CloseHandle(armEvent);
            UnsafeNativeMethods.CloseHandle(stopEvent);
            Marshal.FreeHGlobal(overlapped);
            Marshal.FreeHGlobal(buffer);
            // Last, after any pending read has ended and its buffer is freed.
            handle.DangerousRelease();
        }
    }
}

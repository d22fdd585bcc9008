using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using VeldaNix.LibCs;

namespace VeldaNix.PCSC.Bridge.Utils
{
    /// <summary>
    /// Writes the messages queued by OnDataToWrite to a driver channel opened for overlapped I/O,
    /// one write each and in order, on a thread of its own. Dispose writes what is still queued.
    /// An exclusive writer is the only user of its handle; otherwise (a reader shares it) a write
    /// that does not complete cancels only itself.
    /// </summary>
    public class AsyncWriter : IDisposable
    {
        private const uint WriteTimeout = 5000;

        private readonly string name;
        private readonly Logger logger;
        private readonly SafeFileHandle handle;
        private readonly IntPtr hFile;
        private readonly bool exclusive;
        private readonly IntPtr overlapped;
        private readonly IntPtr ioEvent;
        private readonly IntPtr dataEvent;
        private readonly IntPtr stopEvent;
        private readonly Queue<byte[]> queue = new Queue<byte[]>();
        private readonly object sync = new object();
        private readonly Thread thread;
        private bool disposed;

        public AsyncWriter(string name, SafeFileHandle overlappedHandle, bool exclusive, Logger logger)
        {
            this.name = name;
            this.logger = logger;
            this.exclusive = exclusive;

            // The handle stays open until the writer is disposed, even if its owner closes it first.
            handle = overlappedHandle;
            bool added = false;
            handle.DangerousAddRef(ref added);
            hFile = handle.DangerousGetHandle();

            ioEvent = UnsafeNativeMethods.CreateEvent(IntPtr.Zero, true, false, null);
            dataEvent = UnsafeNativeMethods.CreateEvent(IntPtr.Zero, false, false, null);
            stopEvent = UnsafeNativeMethods.CreateEvent(IntPtr.Zero, true, false, null);

            NativeOverlapped ov = new NativeOverlapped();
            ov.EventHandle = ioEvent;
            overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
            Marshal.StructureToPtr(ov, overlapped, false);

            thread = new Thread(WriteLoop);
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        public void OnDataToWrite(byte[] buffer, int offset, int count)
        {
            byte[] data = new byte[count];
            Buffer.BlockCopy(buffer, offset, data, 0, count);
            lock (sync)
            {
                if (disposed)
                    return;
                queue.Enqueue(data);
                UnsafeNativeMethods.SetEvent(dataEvent);
            }
        }

        private void WriteLoop()
        {
            IntPtr[] dataOrStop = { stopEvent, dataEvent };
            uint wait;
            do
            {
                wait = Win32.WaitAny(dataOrStop);
                while (true)
                {
                    byte[] data;
                    lock (sync)
                    {
                        if (queue.Count == 0)
                            break;
                        data = queue.Dequeue();
                    }
                    Write(data);
                }
            } while (wait == NativeMethods.WAIT_OBJECT_0 + 1);
        }

        private bool Write(byte[] data)
        {
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                if (!UnsafeNativeMethods.WriteFile(hFile, buffer, (uint)data.Length, IntPtr.Zero, overlapped))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != NativeMethods.ERROR_IO_PENDING)
                    {
                        logger.debug("{0}: WriteFile failed with error {1}", name, error);
                        return false;
                    }
                }

                uint count;
                if (UnsafeNativeMethods.WaitForMultipleObjects(1, new IntPtr[] { ioEvent }, false, WriteTimeout) != NativeMethods.WAIT_OBJECT_0)
                {
                    logger.debug("{0}: write not completed, cancelled", name);
                    UnsafeNativeMethods.CancelIoEx(hFile, exclusive ? IntPtr.Zero : overlapped);
                    UnsafeNativeMethods.GetOverlappedResult(hFile, overlapped, out count, true);
                    return false;
                }
                if (!UnsafeNativeMethods.GetOverlappedResult(hFile, overlapped, out count, false))
                {
                    logger.debug("{0}: write failed with error {1}", name, Marshal.GetLastWin32Error());
                    return false;
                }
                logger.debug("{0}: {1} byte(s) written", name, count);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                UnsafeNativeMethods.SetEvent(stopEvent);
            }

            if (thread != Thread.CurrentThread)
                thread.Join();
            UnsafeNativeMethods.CloseHandle(ioEvent);
            UnsafeNativeMethods.CloseHandle(dataEvent);
            UnsafeNativeMethods.CloseHandle(stopEvent);
            Marshal.FreeHGlobal(overlapped);
            handle.DangerousRelease();
        }
    }
}

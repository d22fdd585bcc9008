/*
 * Fills a SERVICE_STATUS record for an own-process service and hands it to the advapi32
 * SetServiceStatus function, returning whether that call succeeded. The static checkPoint counter
 * is shared by all calls: each pending state takes the next value, while Running and Stopped
 * report zero.
 */
using System;
using System.Runtime.InteropServices;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>
    /// Reports the state of an own-process service to the Service Control Manager.
    /// </summary>
    public static class Services
    {
        public enum ServiceState
        {
            Stopped = 1,
            StartPending = 2,
            StopPending = 3,
            Running = 4,
            ContinuePending = 5,
            PausePending = 6,
            Paused = 7
        }

        /// <summary>
        /// Sequential layout keeps the fields in native order, so the struct can be marshalled by
        /// ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const int SERVICE_ACCEPT_STOP = 0x00000001;
        private const int SERVICE_ACCEPT_SHUTDOWN = 0x00000004;
        private const int SERVICE_ACCEPT_POWEREVENT = 0x00000040;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// Static and only ever incremented, so checkpoints keep rising across every call in the
        /// process.
        /// </summary>
        private static int checkPoint = 0;

        public static bool SetServiceStatus(IntPtr serviceHandle, ServiceState state, int waitHint)
        {
            SERVICE_STATUS status = new SERVICE_STATUS
            {
                dwServiceType = SERVICE_WIN32_OWN_PROCESS,
                dwCurrentState = state,
                dwControlsAccepted = (state == ServiceState.StartPending) ? 0 : SERVICE_ACCEPT_STOP | SERVICE_ACCEPT_SHUTDOWN | SERVICE_ACCEPT_POWEREVENT,
                dwWaitHint = waitHint,
                dwCheckPoint = ((state == ServiceState.Running) || (state == ServiceState.Stopped)) ? 0 : ++checkPoint
            };
            // A false result means the native call failed; SetLastError keeps its error code
            // readable.
            return SetServiceStatus(serviceHandle, ref status);
        }
    }
}

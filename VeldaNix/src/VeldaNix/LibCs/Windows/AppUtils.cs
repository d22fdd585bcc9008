using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Threading;

namespace VeldaNix.LibCs.Windows
{
    public static class AppUtils
    {
        private const string RunKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static Mutex singleInstanceMutex;

        private static RegistryKey RunKey(bool allUsers)
        {
            return (allUsers ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(RunKeyName);
        }

        /// <summary>
        /// Starts this program at logon: of every user when allUsers, else of the current user.
        /// </summary>
        public static void RegisterForAutoStart(bool allUsers)
        {
            using (RegistryKey rk = RunKey(allUsers))
                rk.SetValue(AppInfo.Name, "\"" + AppInfo.ExecutableName + "\"", RegistryValueKind.String);
        }

        public static void UnregisterForAutoStart(bool allUsers)
        {
            using (RegistryKey rk = RunKey(allUsers))
                rk.DeleteValue(AppInfo.Name, false);
        }

        /// <summary>
        /// True when this process is the only one holding the named mutex; it keeps it until it
        /// exits.
        /// </summary>
        public static bool IsSingleInstance(string mutexName)
        {
            bool createdNew;
            Mutex mutex = new Mutex(true, mutexName, out createdNew);
            if (createdNew)
                singleInstanceMutex = mutex;
            else
                mutex.Dispose();
            return createdNew;
        }

        /// <summary>
        /// Brings the window of the other running copy of this program to the front.
        /// </summary>
        public static void RestorePreviousInstance()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if ((process.Id != current.Id) && (process.MainWindowHandle != IntPtr.Zero))
                {
                    SafeNativeMethods.ShowWindow(process.MainWindowHandle, 9 /* SW_RESTORE */);
                    SafeNativeMethods.SetForegroundWindow(process.MainWindowHandle);
                }
            }
        }

        private static class SafeNativeMethods
        {
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);
        }
    }

    public static class SystemConsole
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        /// <summary>
        /// Gives this windowed program a console: the one of its parent, or a new one.
        /// </summary>
        public static void Show()
        {
            if (!AttachConsole(-1 /* ATTACH_PARENT_PROCESS */))
                AllocConsole();
        }
    }
}

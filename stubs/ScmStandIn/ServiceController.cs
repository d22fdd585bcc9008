/*
 * Stand-in for the Windows Service Control Manager, compiled into PcscBridge.exe,
 * PcscBridgeConfig.exe and PcscBridgeTray.exe in place of Mono's ServiceController, which is not
 * implemented on Linux (ManagedInstallerClass.cs installs the services it controls).
 *
 * A service is installed where Windows keeps it: HKLM\SYSTEM\CurrentControlSet\Services\<name>.
 * An installed service is run by mono-service on its ImagePath, with the lock file
 * $PCSC_STANDIN_DIR/<name>.lock; it is stopped by TERM to the lock file's pid. While that pid
 * lives, its state is the one the SetServiceStatus stand-in writes to
 * $PCSC_STANDIN_DIR/service-status. SCardSvr (the smart-card service, here the winscard
 * stand-in) and Tcpip are always present and running.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    internal class ServiceController : IDisposable
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        private static readonly Dictionary<string, string> present = new Dictionary<string, string>
        {
            { "SCardSvr", "Smart Card" },
            { "Tcpip", "TCP/IP Protocol Driver" },
        };

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// Holds no handle: every member reads the registry and the state folder anew.
        /// </summary>
        public void Dispose()
        {
        }

        public string DisplayName => present.TryGetValue(ServiceName, out string name) ? name : (string)Read("DisplayName", ServiceName);

        public ServiceType ServiceType => (ServiceType)Read("Type", (int)ServiceType.Win32OwnProcess);

        public ServiceStartMode StartType => (ServiceStartMode)Read("Start", (int)ServiceStartMode.Automatic);

        public ServiceController[] ServicesDependedOn => ((string[])Read("DependOnService", new string[0])).Select(n => new ServiceController(n)).ToArray();

        public ServiceController[] DependentServices => GetServices().Where(s => s.ServicesDependedOn.Any(d => d.ServiceName == ServiceName)).ToArray();

        public static ServiceController[] GetServices()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey))
                // Mono's registry keeps key names in lower case: the name itself is a value too.
                return present.Keys.Concat((key?.GetSubKeyNames() ?? new string[0]).Select(n => (string)new ServiceController(n).Read("ServiceName", n))).Select(n => new ServiceController(n)).ToArray();
        }

        internal string KeyName => ServicesKey + @"\" + ServiceName;

        internal bool Installed
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
                    return present.ContainsKey(ServiceName) || (key != null);
            }
        }

        private object Read(string value, object missing)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
                return key?.GetValue(value) ?? missing;
        }

        private static string StateDirectory => Environment.GetEnvironmentVariable("PCSC_STANDIN_DIR") ?? "/tmp/pcsc-standin";

        private string LockFile => Path.Combine(StateDirectory, ServiceName + ".lock");

        /// <summary>
        /// The pid of the running mono-service, or 0.
        /// </summary>
        private int Pid
        {
            get
            {
                int pid;
                try
                {
                    pid = int.Parse(File.ReadAllText(LockFile).Trim());
                }
                catch (Exception)
                {
                    return 0;
                }
                return (kill(pid, 0) == 0) ? pid : 0;
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!Installed)
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName));
                if (present.ContainsKey(ServiceName))
                    return ServiceControllerStatus.Running;
                int pid = Pid;
                if (pid == 0)
                    return ServiceControllerStatus.Stopped;
                // The state file tells of this process only once it has reported.
                string file = Path.Combine(StateDirectory, "service-status");
                string[] lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
                if (!lines.Contains("pid=" + pid))
                    return ServiceControllerStatus.StartPending;
                return (ServiceControllerStatus)int.Parse(lines.First(l => l.StartsWith("state=")).Substring(6));
            }
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException(string.Format("Cannot start service {0}: an instance of it is already running.", ServiceName));
            if (StartType == ServiceStartMode.Disabled)
                throw new InvalidOperationException(string.Format("Cannot start service {0}: it is disabled.", ServiceName));
            string image = (string)Read("ImagePath", null);
            Directory.CreateDirectory(StateDirectory);
            using (Process process = Process.Start(new ProcessStartInfo("mono-service", string.Format("-d:{0} -l:{1} {2}", Path.GetDirectoryName(image), LockFile, image)) { UseShellExecute = false }))
                process.WaitForExit();
        }

        public void Stop()
        {
            int pid = present.ContainsKey(ServiceName) ? 0 : Pid;
            if ((Status == ServiceControllerStatus.Stopped) || (pid == 0))
                throw new InvalidOperationException(string.Format("Cannot stop service {0}: it is not running.", ServiceName));
            kill(pid, 15);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (watch.Elapsed > timeout)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(250);
            }
        }
    }
}

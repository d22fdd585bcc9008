/*
 * Stand-in for the Windows service installer, compiled into PcscBridge.exe in place of Mono's
 * ManagedInstallerClass, which is not implemented on Linux: records the services of an
 * assembly's installers where Windows keeps them, HKLM\SYSTEM\CurrentControlSet\Services\<name>,
 * for the ServiceController stand-in beside it.
 */
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace System.Configuration.Install
{
    internal static class ManagedInstallerClass
    {
        /// <summary>
        /// Runs the [RunInstaller(true)] installers of the assembly whose path is the last
        /// argument: installs their services, or uninstalls them when "/u" comes first.
        /// </summary>
        public static void InstallHelper(string[] args)
        {
            bool uninstall = (args.Length > 1) && (args[0] == "/u");
            Reflection.Assembly assembly = Reflection.Assembly.LoadFrom(args[args.Length - 1]);
            foreach (Type type in assembly.GetTypes())
            {
                if (!typeof(Installer).IsAssignableFrom(type) || !type.GetCustomAttributes(typeof(ComponentModel.RunInstallerAttribute), false).Cast<ComponentModel.RunInstallerAttribute>().Any(a => a.RunInstaller))
                    continue;
                // The installer is only created and read, unlike the public InstallHelper, which
                // runs each installer's Install or Uninstall with its BeforeInstall and
                // AfterInstall handlers, and rolls back services already recorded when a later one
                // fails.
                Installer installer = (Installer)Activator.CreateInstance(type);
                ServiceProcessInstaller process = installer.Installers.OfType<ServiceProcessInstaller>().FirstOrDefault();
                foreach (ServiceInstaller service in installer.Installers.OfType<ServiceInstaller>())
                {
                    if (uninstall)
                        Uninstall(service.ServiceName);
                    else
                        Install(service, process, assembly.Location);
                }
            }
        }

        private static void Install(ServiceInstaller service, ServiceProcessInstaller process, string image)
        {
            if (new ServiceController(service.ServiceName).Installed)
                throw new InvalidOperationException(string.Format("Service {0} can't be installed: the specified service already exists.", service.ServiceName));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(new ServiceController(service.ServiceName).KeyName))
            {
                key.SetValue("ServiceName", service.ServiceName);
                key.SetValue("DisplayName", service.DisplayName);
                key.SetValue("Description", service.Description);
                key.SetValue("ImagePath", image);
                key.SetValue("Start", (int)service.StartType);
                key.SetValue("Type", (int)ServiceType.Win32OwnProcess);
                key.SetValue("DependOnService", service.ServicesDependedOn ?? new string[0]);
                ServiceAccount account = (process != null) ? process.Account : ServiceAccount.LocalSystem;
                // The account's password is never stored, whereas Windows passes it to the Service
                // Control Manager.
                key.SetValue("ObjectName", (account == ServiceAccount.User) ? process.Username : (account == ServiceAccount.LocalSystem) ? "LocalSystem" : @"NT AUTHORITY\" + account);
            }
        }

        private static void Uninstall(string name)
        {
            ServiceController controller = new ServiceController(name);
            if (!controller.Installed)
                throw new InvalidOperationException(string.Format("Service {0} can't be removed: the specified service does not exist as an installed service.", name));
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            Registry.LocalMachine.DeleteSubKeyTree(controller.KeyName);
        }
    }
}

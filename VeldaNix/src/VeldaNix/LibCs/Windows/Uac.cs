using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>
    /// User Account Control: tells whether the process runs elevated, and starts an elevated copy
    /// of it through the "runas" verb.
    /// </summary>
    public class Uac
    {
        public bool IsUserInAdminGroup()
        {
            return IsRunAsAdmin();
        }

        public bool IsRunAsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Starts this program elevated with the given arguments; throws when that fails or the
        /// user declines.
        /// </summary>
        public Process RunAsAdmin(string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(AppInfo.ExecutableName, string.Join(" ", args))
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppInfo.ExecutionDirectory
            };
            return Process.Start(psi);
        }

        /// <summary>
        /// True when this process is elevated and goes on. Otherwise an elevated copy is started
        /// (userCanceled tells that it did not start: the user declined it, or the start failed)
        /// and false is returned, so this copy stops.
        /// </summary>
        public static bool RunElevated(string[] args, out bool userCanceled)
        {
            userCanceled = false;
            Uac uac = new Uac();
            if (uac.IsRunAsAdmin())
                return true;
            try
            {
                uac.RunAsAdmin(args);
            }
            catch (Exception)
            {
                // No elevated copy: the user declined the prompt (ERROR_CANCELLED) or the start
                // failed.
                userCanceled = true;
            }
            return false;
        }

        public static bool RunElevated(string[] args)
        {
            return RunElevated(args, false, true);
        }

        /// <summary>
        /// As RunElevated(args, out userCanceled); waitForExit waits for the elevated copy, and
        /// showErrors tells a failure in a message box.
        /// </summary>
        public static bool RunElevated(string[] args, bool waitForExit, bool showErrors)
        {
            Uac uac = new Uac();
            if (uac.IsRunAsAdmin())
                return true;
            try
            {
                Process process = uac.RunAsAdmin(args);
                if (waitForExit && (process != null))
                    process.WaitForExit();
            }
            catch (Exception e)
            {
                if (showErrors)
                    MessageBox.Show(e.Message, "Elevation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }
    }
}

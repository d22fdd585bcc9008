/*
 * Starts a companion program from the application's folder, with that folder as working directory,
 * and reports success as a bool while logging each step to the trace and error log. Hidden runs
 * wait for the program and succeed only on exit code zero; shown runs succeed as soon as the
 * process starts and are not waited on.
 */
using VeldaNix.LibCs;
using System;
using System.Diagnostics;

namespace VeldaNix.PCSC.Bridge.Forms
{
	public static class PcscBridgeInvoker
	{
		public const string CliExeName = "PcscBridge.exe";
		public const string TrayExeName = "PcscBridgeTray.exe";
		public const string ConfigExeName = "PcscBridgeConfig.exe";
		public const string ServiceName = "VeldaNixPcscBridge";

		/// <summary>
		/// Runs the command-line tool, beside this application, with the given arguments.
		/// </summary>
		public static bool Execute(string arguments, bool show = false)
		{
			return Execute(System.IO.Path.Combine(AppInfo.ExecutionDirectory, CliExeName), arguments, show);
		}

		public static bool Execute(string program, string arguments, bool show = false)
		{
			Process process = new Process();
			process.StartInfo = new ProcessStartInfo(program, arguments);
			process.StartInfo.WorkingDirectory = AppInfo.ExecutionDirectory;
			// Hidden runs need UseShellExecute off for CreateNoWindow to take effect; shown runs
			// go through the shell with a normal window.
			if (!show)
			{
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				process.StartInfo.UseShellExecute = false;
			}
			else
			{
				process.StartInfo.CreateNoWindow = false;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
				process.StartInfo.UseShellExecute = true;
			}
			Logger.Trace("Launching {0}", process.StartInfo.FileName);
			Logger.Trace("Arguments: {0}", process.StartInfo.Arguments);
			Logger.Trace("Directory: {0}", process.StartInfo.WorkingDirectory);
			try
			{
				if (process.Start())
				{
					if (show)
					{
						Logger.Trace("Launched OK, process Id={0}, leaving window open until termination", process.Id);
						return true;
					}
					Logger.Trace("Launched OK, process Id={0}, waiting for termination", process.Id);
					// Waits at most 3000 ms; on timeout the program is left running, the error is
					// logged and the method falls through to return false.
					if (process.WaitForExit(3000))
					{
						if (process.ExitCode == 0)
						{
							Logger.Trace("Exited OK");
							return true;
						}
						Logger.Error("Command {0} {1} has exited with error {2}", program, arguments, process.ExitCode);
						return false;
					}
					else
					{
						Logger.Error("Command {0} {1} did not exit", program, arguments);
					}
				}
				else
				{
					Logger.Error("Failed to execute {0} {1}", program, arguments);
				}
			}
			catch (Exception ex)
			{
				// Start failures, such as a missing program file, end here and give false instead
				// of an exception.
				Logger.Error("Failed to execute {0}", program);
				Logger.Error("Exception {0}", ex.Message);
			}
			finally
			{
				// Releases the handle only: a shown program goes on running.
				process.Dispose();
			}
			return false;
		}
	}
}

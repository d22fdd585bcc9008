using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using Xunit;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The service VeldaNixPcscBridge of PcscBridge.exe, run by mono-service as a user runs it.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        readonly string folder = TestEnv.NewFolder("service");
        readonly List<Process> processes = new List<Process>();
        string lockFile;

        public ServiceTests()
        {
            TestEnv.Init();
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", Path.Combine(folder, "standin"));
        }

        public void Dispose()
        {
            int pid;
            if (File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out pid))
                Run("kill", "-9 " + pid);
            foreach (Process p in processes)
            {
                try { p.Kill(); p.WaitForExit(2000); } catch (Exception) { }
            }
            Bridge("driver-uninstall --all --clear");
        }

        static string Run(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // A service has no desktop.
            info.EnvironmentVariables.Remove("DISPLAY");
            var p = Process.Start(info);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(60000);
            return output.Trim();
        }

        static string Bridge(string args)
        {
            return Run("mono", Path.Combine(OutDir, "PcscBridge.exe") + " " + args);
        }

        static int InstallDriver(string name)
        {
            Match m = Regex.Match(Bridge($"driver-install --name \"{name}\" --slots \"Contactless\""), @"driver instance (\d+)");
            Assert.True(m.Success);
            return int.Parse(m.Groups[1].Value);
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; (i < 600) && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        string RuntimeKeyFolder(int instance)
        {
            string key = DriverConstants.GetDriverRuntimeRegistryKey() + @"\" + DriverConstants.GetDriverInstanceName(instance);
            return Path.Combine(TestEnv.RegistryPath, "LocalMachine", key.ToLower().Replace('\\', '/'));
        }

        [Fact]
        public void MonoServiceRunsTheConfiguredInstancesUntilKilled()
        {
            var reader = Process.Start(new ProcessStartInfo("mono", Path.Combine(OutDir, "ReaderStandIn.exe") + " --tcp-listen=0")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            processes.Add(reader);
            string port = reader.StandardOutput.ReadLine().Split(':')[1];

            int served = InstallDriver("Svc Reader");
            int bare = InstallDriver("Bare Reader");
            int piped = InstallDriver("Piped Reader");
            Bridge($"config-write --instance={served} --tcp --client --addr=127.0.0.1 --port={port}");
            Bridge($"config-write --instance={piped} --pipe=svc-{Guid.NewGuid():N} --server");

            string logDirectory = Path.Combine(folder, "logs");
            Directory.CreateDirectory(logDirectory);
            new BridgeConfig { LogDirectory = logDirectory, ServiceLogLevel = Logger.Level.Trace };
            string log = Path.Combine(logDirectory, "PcscBridgeService.log");
            Func<string, bool> logged = text => File.Exists(log) && File.ReadAllText(log).Contains(text);

            lockFile = Path.Combine(folder, "service.lock");
            Run("mono-service", $"-l:{lockFile} -d:{OutDir} PcscBridge.exe");
            WaitFor(() => logged("Device connected"));

            Assert.True(logged("VeldaNixPcscBridge: No license"));
            Assert.True(logged("Starting instance " + served));
            Assert.True(logged("Instance " + bare + " does not have a static configuration"));
            Assert.True(logged("Instance " + piped + " requires an Open license"));
            WaitFor(() => logged("PC/SC: Svc Reader Contactless " + served));
            Assert.False(logged("Exception"));
            Assert.Contains("state=4", File.ReadAllText(Path.Combine(folder, "standin", "service-status")));
            Assert.True(Directory.Exists(RuntimeKeyFolder(served)));

            // SELECT of the card's application, answered through the service's bridge
            Assert.Equal("6F078405F0564E58019000", Run(Path.Combine(OutDir, "driver-standin"), $"apdu {served} 0 00A4040005F0564E5801 -t 20000"));

            // Stopping the service as mono-service documents it: kill of the pid in the lock file
            Run("kill", File.ReadAllText(lockFile).Trim());
            WaitFor(() => logged("Service is stopped") && !File.Exists(lockFile));
            Assert.True(logged("The Bridge has exited"));
            Assert.False(Directory.Exists(RuntimeKeyFolder(served)));
            Assert.Contains("state=1", File.ReadAllText(Path.Combine(folder, "standin", "service-status")));
        }
    }
}

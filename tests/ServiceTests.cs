using System;
using System.IO;
using System.Text.RegularExpressions;
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using Xunit;
using static PcscBridge.Tests.TestEnv;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The service VeldaNixPcscBridge of PcscBridge.exe, run by mono-service as a user runs it.
    /// </summary>
    public class ServiceTests : TestBase
    {
        /// <summary>
        /// Null until the test sets it. File.Exists(null) is false, so Dispose then skips ending a
        /// service.
        /// </summary>
        string lockFile;

        public override void Dispose()
        {
            // A lock file still present means the test did not stop the service. Proc.End with 0
            // seconds kills the process at once if its cmdline still names PcscBridge.exe, then
            // waits up to 10 s for it to go.
            if (File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out int pid))
                Proc.End(pid, 0);
            // Runs after the service has ended, so no bridge of the service still runs an instance
            // while the drivers are uninstalled.
            Bridge("driver-uninstall --all --clear");
            base.Dispose();
        }

        /// <summary>
        /// A service has no desktop.
        /// </summary>
        static string Run(string file, string args)
        {
            // Removing DISPLAY starts the child without a display, as a service has none. The
            // output is stdout and stderr together.
            TestEnv.Run(file, args, out string output, i => i.EnvironmentVariables.Remove("DISPLAY"));
            return output.Trim();
        }

        static string Bridge(string args)
        {
            return Run("mono", Exe("PcscBridge.exe") + " " + args);
        }

        static int InstallDriver(string name)
        {
            // The instance number is read from the command's output, e.g. "driver instance 3"
            // gives 3. The assertion fails the test when no such phrase was printed.
            Match m = Regex.Match(Bridge($"driver-install --name \"{name}\" --slots \"Contactless\""), @"driver instance (\d+)");
            Assert.True(m.Success);
            return int.Parse(m.Groups[1].Value);
        }

        string RuntimeKeyFolder(int instance)
        {
            string key = DriverConstants.GetDriverRuntimeRegistryKey() + @"\" + DriverConstants.GetDriverInstanceName(instance);
            // Mono keeps the registry as folders under RegistryPath, with the key path lower-cased
            // and '\' turned into '/'.
            return Path.Combine(TestEnv.RegistryPath, "LocalMachine", key.ToLower().Replace('\\', '/'));
        }

        [Fact]
        public void MonoServiceRunsTheConfiguredInstancesUntilKilled()
        {
            StartReader("--tcp-listen=0", out string line);
            int port = Port(line);

            int served = InstallDriver("Svc Reader");
            int bare = InstallDriver("Bare Reader");
            int piped = InstallDriver("Piped Reader");
            Bridge($"config-write --instance={served} --tcp --client --addr=127.0.0.1 --port={port}");
            Bridge($"config-write --instance={piped} --pipe=svc-{Guid.NewGuid():N} --server");

            string logDirectory = NewFolder("logs");
            // The object itself is not kept; the checks below rely on these two settings being
            // read by the service, since its log must appear in logDirectory.
            new BridgeConfig { LogDirectory = logDirectory, ServiceLogLevel = Logger.Level.Trace };
            string log = Path.Combine(logDirectory, "PcscBridgeService.log");
            // Reads the whole log again on each call, so WaitFor can poll it.
            Func<string, bool> logged = text => File.Exists(log) && File.ReadAllText(log).Contains(text);

            lockFile = Path.Combine(Standin, "service.lock");
            // -l names the lock file that holds the service's pid, -d the folder PcscBridge.exe is
            // run from. Run waits only for mono-service itself; the service goes on in a process
            // of its own.
            Run("mono-service", $"-l:{lockFile} -d:{OutDir} PcscBridge.exe");
            WaitFor(() => logged("Device connected"), "device connected");

            // Without a licence only the TCP-configured instance is started; the unconfigured and
            // the pipe instance are each skipped with their own message.
            Assert.True(logged("VeldaNixPcscBridge: No license"));
            Assert.True(logged("Starting instance " + served));
            Assert.True(logged("Instance " + bare + " does not have a static configuration"));
            Assert.True(logged("Instance " + piped + " requires an Open license"));
            // The reader can be announced after the device connected, so this line is waited for
            // rather than asserted at once.
            WaitFor(() => logged("PC/SC: Svc Reader Contactless " + served), "reader announced");
            Assert.False(logged("Exception"));
            Assert.Contains("state=4", File.ReadAllText(Path.Combine(Standin, "service-status")));
            Assert.True(Directory.Exists(RuntimeKeyFolder(served)));

            // SELECT of the card's application, answered through the service's bridge
            Assert.Equal("6F078405F0564E58019000", Run(Exe("driver-standin"), $"apdu {served} 0 00A4040005F0564E5801 -t 20000"));

            // Stopping the service as mono-service documents it: kill of the pid in the lock file
            Run("kill", File.ReadAllText(lockFile).Trim());
            // Both are waited for: the log line, and the lock file gone, so Dispose does not find
            // it and kill that pid again.
            WaitFor(() => logged("Service is stopped") && !File.Exists(lockFile), "service stopped");
            Assert.True(logged("The Bridge has exited"));
            Assert.False(Directory.Exists(RuntimeKeyFolder(served)));
            Assert.Contains("state=1", File.ReadAllText(Path.Combine(Standin, "service-status")));
        }
    }
}

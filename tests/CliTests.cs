/*
 * Runs PcscBridge.exe under mono as a separate process for each action, with MONO_REGISTRY_PATH
 * pointed at a per-test folder so what one invocation writes (settings, licence, configurations)
 * is read back by the next. Tests check exit codes and output text, start reader processes for
 * bridges to reach, and read state back only through status, driver-list and config-show. Bridges
 * launched by start or run outlive the command that launched them, so StartStop collects their
 * process ids and Dispose stops all bridges, ends those processes and uninstalls every driver
 * before the base cleanup.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static PcscBridge.Tests.TestEnv;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The command-line program as a user runs it: mono out/PcscBridge.exe ACTION [options], each
    /// test with a registry and a driver stand-in state folder of its own, against the reader
    /// stand-in and the driver-side tool.
    /// </summary>
    public class CliTests : TestBase
    {
        /// <summary>
        /// xUnit builds a new test class object for each test, so each test writes into its own
        /// registry folder.
        /// </summary>
        readonly string registry = NewFolder("cli-registry");
        /// <summary>
        /// Filled only by the start/stop test from the process ids that status reports, so Dispose
        /// can end them.
        /// </summary>
        readonly List<int> bridges = new List<int>();

        public override void Dispose()
        {
            // Stop through the program first; any bridge process still alive is then ended by id,
            // and only then are drivers removed.
            Cli("stop --all");
            foreach (int pid in bridges)
                Proc.End(pid);
            Cli("driver-uninstall --all");
            base.Dispose();
        }

        /// <summary>
        /// The programs run with the test's registry.
        /// </summary>
        void Env(ProcessStartInfo info)
        {
            // Mono keeps its emulated registry under this folder, so every child process sees the
            // same test-local registry.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        }

        /// <summary>
        /// A bridge launched by "start" keeps the output open: don't wait for its end then.
        /// </summary>
        int Cli(string args, out string output, int drainMs = 20000)
        {
            // Callers pass drainMs 0 for "start", because the bridge it launches keeps the output
            // open.
            return Run("mono", Exe("PcscBridge.exe") + " " + args, out output, Env, drainMs);
        }

        int Cli(string args)
        {
            return Cli(args, out string _);
        }

        Proc StartCli(string args)
        {
            return Start("mono", Exe("PcscBridge.exe") + " " + args, Env);
        }

        string Status()
        {
            Assert.Equal(0, Cli("status", out string output));
            return output;
        }

        void WaitForApdu(int instance)
        {
            // Polled with a 3-second timeout per attempt until the command succeeds with the
            // expected answer; a bridge still connecting makes Apdu fail and the wait tries again.
            WaitFor(() => (Apdu(instance, out string answer, 3000) == 0) && (answer == SelectAnswer), "APDU answered on instance " + instance);
        }

        int InstallDriver(string name, string slots)
        {
            Assert.Equal(0, Cli($"driver-install --name \"{name}\" --slots \"{slots}\"", out string output));
            // If the success line is missing, the group value is empty and int.Parse throws,
            // failing the test.
            return int.Parse(Regex.Match(output, @"Success install driver instance (\d+)").Groups[1].Value);
        }

        [Fact]
        public void HelpListsTheActions()
        {
            // Help exits with 2, the same code as other argument errors below.
            Assert.Equal(2, Cli("--help", out string output));
            Assert.Contains("PcscBridge <ACTION> [OPTIONS]", output);
            foreach (string action in new[] { "status", "run --dynamic=", "start --all", "config-write", "driver-install", "driver-cleanup", "service-install" })
                Assert.Contains(action, output);
        }

        [Fact]
        public void ArgumentAndLicenceErrorsAreRefusedWithTheirExitCodes()
        {
            // "help" without dashes is not an action.
            Assert.Equal(2, Cli("help", out string output));
            Assert.Contains("No action requested", output);
            Assert.Equal(3, Cli("run --tcp --client --addr=127.0.0.1", out output));
            Assert.Contains("A valid instance number or name must be specified", output);
            Assert.Equal(3, Cli("stop"));
            // Instance 5 has no configuration yet: 10, the code config-show also gives for a
            // removed configuration.
            Assert.Equal(10, Cli("run --instance=5"));
            Assert.Equal(2, Cli("config-write --instance=5 --tcp --client --addr=127.0.0.1 --port=abc", out output));
            Assert.Contains("The specified port number is invalid", output);
            Assert.Equal(0, Cli("config-write --instance=5 --tcp --client --addr=127.0.0.1"));
            // 70000 is above the TCP port range of 0 to 65535, so run refuses it like config-write
            // refuses "abc".
            Assert.Equal(2, Cli("run --instance=5 --port=70000", out output));
            Assert.Contains("The specified port number is invalid", output);

            // A licence that does not verify stops run and driver-install.
            string key = Path.Combine(registry, "LocalMachine", "software", "veldanix", "pcscbridge");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"LicenceString\"\ntype=\"string\">garbage</value>\n</values>\n");
            // Instance 5 is configured now, so run gets past the configuration check and stops at
            // the licence with code 4.
            Assert.Equal(4, Cli("run --instance=5", out output));
            Assert.Contains("The license is invalid", output);
            Assert.Equal(4, Cli("driver-install --name R --slots S"));
        }

        [Fact]
        public void ConfigWriteShowRemoveForStaticAndDynamicInstances()
        {
            string pipe = PipeName();
            Assert.Equal(0, Cli("config-write --instance=3 --tcp --client --addr=127.0.0.1 --port=4100"));
            // A dynamic configuration is named instead of numbered.
            Assert.Equal(0, Cli($"config-write --dynamic=pad --pipe={pipe} --server"));
            Assert.Equal(0, Cli("config-show --instance=3", out string output));
            // The exact layout: one tab-indented "Name: value" line per setting.
            Assert.Equal("\tLink type: TcpClient\n\tServer: 127.0.0.1\n\tTcpPort: 4100\n", output);
            Assert.Equal(0, Cli("config-show --dynamic=pad", out output));
            Assert.Equal($"\tLink type: PipeServer\n\tPipeName: {pipe}\n", output);
            Assert.Equal(0, Cli("config-show --all", out output));
            Assert.Contains("1 static instance(s) found\n- Static instance 3\n", output);
            Assert.Contains("1 dynamic instance(s) found\n- Dynamic instance pad\n\tLink type: PipeServer", output);

            // Only the mode changes; Server and TcpPort from the earlier write stay in the shown
            // configuration.
            Assert.Equal(0, Cli("config-write --instance=3 --tcp --server --open"));
            Assert.Equal(0, Cli("config-show --instance=3", out output));
            Assert.Contains("\tLink type: TcpServer\n\tServer: 127.0.0.1\n\tTcpPort: 4100\n\tTcpServerOpen: true\n", output);

            // A refused config-write leaves a configuration without link type: shown and run
            // refused, without a crash.
            Assert.Equal(3, Cli("config-write --instance=4", out output));
            Assert.Contains("Please specify communication mode", output);
            Assert.Equal(0, Cli("config-show --instance=4"));
            Assert.Equal(3, Cli("run --instance=4", out output));
            Assert.Contains("Please specify communication mode", output);

            Assert.Equal(0, Cli("config-remove --dynamic=pad"));
            Assert.Equal(10, Cli("config-show --dynamic=pad"));
            Assert.Equal(0, Cli("config-remove --instance=3"));
            Assert.Equal(10, Cli("config-show --instance=3"));
            // config-show without an instance, name or --all is refused with 3.
            Assert.Equal(3, Cli("config-show"));
        }

        [Fact]
        public void DriverInstallListAndUninstall()
        {
            // Three slots are one more than the driver takes, so install is refused before
            // anything is installed.
            Assert.Equal(2, Cli("driver-install --name \"Bridge Reader\" --slots \"A|B|C\"", out string output));
            Assert.Contains("impossible to install more than 2 slots", output);
            Assert.Equal(0, Cli("driver-list", out output));
            Assert.Contains("No driver available.", output);

            int first = InstallDriver("Bridge Reader", "Contact|Contactless");
            int second = InstallDriver("Other", "X");
            int third = InstallDriver("Third", "Y");
            Assert.Equal(0, Cli("driver-list", out output));
            // The device id pads the instance number to four digits, for instance 7 giving
            // ROOT#SMARTCARDREADER#0007.
            Assert.Contains($"{first}: ROOT#SMARTCARDREADER#{first:D4}\n", output);
            Assert.Contains("\tReaderName: Bridge Reader\n\tSlots: Contact, Contactless\n", output);
            Assert.Contains("\tReaderName: Other\n\tSlots: X\n", output);

            Assert.Equal(0, Cli($"driver-uninstall --instance={first}"));
            // Uninstalling the same instance again gives 7; with no instance at all, 3.
            Assert.Equal(7, Cli($"driver-uninstall --instance={first}"));
            Assert.Equal(3, Cli("driver-uninstall"));
            Assert.DoesNotContain("ReaderName: Bridge Reader", Status());

            // --clear also removes the static configurations.
            Assert.Equal(0, Cli($"config-write --instance={second} --tcp --server"));
            Assert.Equal(0, Cli($"config-write --instance={third} --tcp --server"));
            // --clear also removes the static configuration, so config-show now gives 10.
            Assert.Equal(0, Cli($"driver-uninstall --instance={second} --clear"));
            Assert.Equal(10, Cli($"config-show --instance={second}"));
            // Installed without a configuration, so --all --clear has to handle drivers that have
            // none.
            InstallDriver("Fourth", "Z");
            Assert.Equal(0, Cli("driver-uninstall --all --clear", out output));
            Assert.Contains($"Driver instance {third} has been removed", output);
            Assert.Equal(10, Cli($"config-show --instance={third}"));
            Assert.Equal(0, Cli("driver-list", out output));
            Assert.Contains("No driver available.", output);
        }

        /// <summary>
        /// Each row pairs a bridge link with the opposite reader role; {0} is replaced by the port
        /// and {1} by the pipe name.
        /// </summary>
        [Theory]
        [InlineData("--tcp --client --addr=127.0.0.1 --port={0}", "--tcp-listen=0")]
        [InlineData("--tcp --server --port={0}", "--tcp-connect={0}")]
        [InlineData("--pipe={1} --client", "--pipe-server={1}")]
        [InlineData("--pipe={1} --server", "--pipe-client={1}")]
        public void RunCarriesAnApduOverEachLinkAndAnnouncesTheDemoStop(string link, string readerArgs)
        {
            int port = FreePort();
            string pipe = PipeName();
            StartReader(string.Format(readerArgs, port, pipe), out string line);
            // Only a reader listening on port 0 reports its port; other rows keep FreePort's value
            // for both sides.
            Match listening = Regex.Match(line, @"listening on 127\.0\.0\.1:(\d+)");
            if (listening.Success)
                port = int.Parse(listening.Groups[1].Value);
            int instance = InstallDriver("Bridge Reader", "Contact|Contactless");
            Assert.Equal(0, Cli($"config-write --instance={instance} " + string.Format(link, port, pipe)));

            // Started in the background so status and APDUs can be checked while the bridge runs.
            Proc run = StartCli($"run --instance={instance}");
            WaitFor(() => Status().Contains("Status: RUNNING, CONNECTED TO READER"), "bridge connected");
            WaitForApdu(instance);

            Assert.Equal(0, Cli($"stop --instance={instance}"));
            Assert.True(run.Process.WaitForExit(30000));
            // Finish returns the exit code along with everything the bridge printed.
            Assert.Equal(0, run.Finish(out string output));
            // No licence is stored in this test's registry, so run prints the demo notices.
            Assert.Contains("*** Demo installation ***\n", output);
            Assert.Contains("Execution will stop after 10 minutes\n", output);
            Assert.Contains("No valid license, the bridge will stop in 10 minutes", output);
            Assert.Contains("Status: NOT RUNNING", Status());
        }

        [Fact]
        public void StartStopSuspendResumeOneInstanceAndAll()
        {
            string pipe = PipeName();
            StartReader("--tcp-listen=0", out string line);
            int port = Port(line);
            StartReader($"--pipe-client={pipe} --slots=X", out line);
            int tcp = InstallDriver("Bridge Reader", "Contact|Contactless");
            int piped = InstallDriver("Other", "X");
            Assert.Equal(0, Cli($"config-write --instance={tcp} --tcp --client --addr=127.0.0.1 --port={port}"));
            Assert.Equal(0, Cli($"config-write --instance={piped} --pipe={pipe} --server"));

            // drainMs 0: the started bridge keeps the output open, so don't wait for it to close.
            Assert.Equal(0, Cli($"start --instance={tcp}", out string _, 0));
            WaitFor(() => Status().Contains("Status: RUNNING"), "first instance started");
            Assert.Equal(0, Cli("start --all", out string _, 0));
            WaitFor(() => Regex.Matches(Status(), "Status: RUNNING, CONNECTED TO READER").Count == 2, "both instances connected");
            // Each running instance has a ProcessId line; Dispose ends these processes.
            foreach (Match m in Regex.Matches(Status(), @"ProcessId: (\d+)"))
                bridges.Add(int.Parse(m.Groups[1].Value));
            Assert.Equal(2, bridges.Count);
            // Starting an instance that already runs gives 9.
            Assert.Equal(9, Cli($"start --instance={tcp}"));

            WaitForApdu(tcp);
            Assert.Equal(0, Cli($"suspend --instance={tcp}"));
            // A suspended bridge has no card to offer, so the command fails instead of being
            // answered.
            WaitFor(() => Apdu(tcp, out string _, 3000) != 0, "suspended instance without card");
            Assert.Equal(0, Cli($"resume --instance={tcp}"));
            WaitForApdu(tcp);

            WaitForApdu(piped);
            Assert.Equal(0, Cli("suspend --all"));
            WaitFor(() => (Apdu(tcp, out string _, 3000) != 0) && (Apdu(piped, out string _, 3000) != 0), "all suspended");
            Assert.Equal(0, Cli("resume --all"));
            WaitForApdu(tcp);
            WaitForApdu(piped);

            // Status with a stopped and a running instance.
            Assert.Equal(0, Cli($"stop --instance={tcp}"));
            // The regex needs the stopped instance's block to come before the running instance's
            // block in the status output.
            WaitFor(() => Regex.IsMatch(Status(), @"Instance \d+(\n\t.*)*\n\tStatus: NOT RUNNING\nInstance \d+(\n\t.*)*\n\tStatus: RUNNING, CONNECTED"), "one stopped, one running");
            Assert.Equal(0, Cli("stop --all"));
            WaitFor(() => Regex.Matches(Status(), "Status: NOT RUNNING").Count == 2, "all stopped");
            // Stopping an instance that is no longer running gives 8.
            Assert.Equal(8, Cli($"stop --instance={piped}"));
            foreach (int pid in bridges)
                WaitFor(() => { try { return Process.GetProcessById(pid).HasExited; } catch (System.ArgumentException) { return true; } }, "bridge process ended");
        }

        [Fact]
        public void DynamicRunInstallsTheReadersDriverWhileConnectedAndCleanupRemovesIt()
        {
            // Port 0 lets the system choose; Port reads the chosen one from the reader's first
            // line.
            Proc reader = StartReader("--tcp-listen=0 --vendor=ACME --product=Pad --slots=Contact,Contactless", out string line);
            int port = Port(line);
            // A static driver that driver-cleanup must leave in place.
            int stat = InstallDriver("Static", "S");
            Assert.Equal(0, Cli($"config-write --dynamic=pad --tcp --client --addr=127.0.0.1 --port={port}"));
            Proc run = StartCli("run --dynamic=pad");

            string list = null;
            WaitFor(() => { Cli("driver-list", out list); return list.Contains("ReaderName: ACME Pad"); }, "dynamic driver installed");
            // The instance number is taken from the driver-list entry whose ReaderName starts with
            // "ACME Pad".
            int instance = int.Parse(Regex.Match(list, @"(\d+): \S+\n\tDriverDesc: .*\n\tReaderName: ACME Pad").Groups[1].Value);
            Assert.NotEqual(stat, instance);
            WaitForApdu(instance);
            Assert.Contains("Setup mode: dynamic", Status());

            // The device goes, its driver goes; it comes back, so does its driver.
            reader.Kill();
            WaitFor(() => { Cli("driver-list", out list); return !list.Contains("ACME Pad"); }, "dynamic driver removed");
            // Same port, so the dynamic bridge's retries reach the new reader.
            StartReader($"--tcp-listen={port} --vendor=ACME --product=Pad --slots=Contact,Contactless", out line);
            WaitFor(() => { Cli("driver-list", out list); return list.Contains("ReaderName: ACME Pad"); }, "dynamic driver installed again");

            // driver-cleanup removes the dynamic instance only; the bridge loses its driver and ends.
            Assert.Equal(0, Cli("driver-cleanup", out string output));
            Assert.Contains("has been removed", output);
            Assert.Equal(0, Cli("driver-list", out list));
            Assert.DoesNotContain("ACME Pad", list);
            Assert.Contains("ReaderName: Static", list);
            Assert.True(run.Process.WaitForExit(30000));
        }

        [Fact]
        public void ServiceActionsInstallStartStopAndUninstallTheService()
        {
            StartReader("--tcp-listen=0", out string line);
            int instance = InstallDriver("Svc Reader", "Contactless");
            Assert.Equal(0, Cli($"config-write --instance={instance} --tcp --client --addr=127.0.0.1 --port={Port(line)}"));

            // Before service-install, service-start fails with 11.
            Assert.Equal(11, Cli("service-start", out string output));
            Assert.Contains("Failed to start the service", output);
            // The finally makes sure the service is uninstalled even when an assertion fails.
            try
            {
                Assert.Equal(0, Cli("service-install"));
                Assert.Equal(0, Cli("service-status", out output));
                Assert.Contains("VeldaNixPcscBridge is installed, stopped\n\tDisplayName: VeldaNix PC/SC Bridge\n", output);
                Assert.Contains("\tStartType: Automatic\n", output);

                Assert.Equal(0, Cli("service-start"));
                Assert.Equal(0, Cli("service-status", out output));
                Assert.Contains("is installed, running", output);
                // Status tells where the instance runs; here it must be the service, connected.
                WaitFor(() => Regex.IsMatch(Status(), @"Running in: service(\n\t.*)*\n\tStatus: RUNNING, CONNECTED TO READER"), "instance running in the service");

                Assert.Equal(0, Cli("service-stop"));
                Assert.Equal(0, Cli("service-status", out output));
                Assert.Contains("is installed, stopped", output);
            }
            finally
            {
                Assert.Equal(0, Cli("service-uninstall"));
            }
            Assert.Equal(0, Cli("service-status", out output));
            Assert.Contains("VeldaNixPcscBridge is not installed", output);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The command-line program as a user runs it: mono out/PcscBridge.exe ACTION [options], each
    /// test with a registry and a driver stand-in state folder of its own, against the reader
    /// stand-in and the driver-side tool.
    /// </summary>
    public class CliTests : IDisposable
    {
        static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        const string Select = "00A4040005F0564E5801", SelectAnswer = "6F078405F0564E58019000";
        readonly string registry = TestEnv.NewFolder("cli-registry");
        readonly string standin = TestEnv.NewFolder("cli-standin");
        readonly List<Process> processes = new List<Process>();
        readonly List<int> bridges = new List<int>();

        public void Dispose()
        {
            foreach (Process p in processes)
                try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
            Cli("stop --all");
            foreach (int pid in bridges)
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            Cli("driver-uninstall --all", out string _);
        }

        /// <summary>
        /// Starts a program with this test's environment; its output (stdout and stderr) is
        /// collected until it closes.
        /// </summary>
        Process Launch(string file, string args, StringBuilder output, out Task readers)
        {
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            info.EnvironmentVariables["PCSC_STANDIN_DIR"] = standin;
            Process p = Process.Start(info);
            processes.Add(p);
            Func<StreamReader, Task> copy = r => Task.Run(() =>
            {
                string line;
                while ((line = r.ReadLine()) != null)
                    lock (output)
                        output.AppendLine(line);
            });
            readers = Task.WhenAll(copy(p.StandardOutput), copy(p.StandardError));
            return p;
        }

        int Exec(string file, string args, out string output, int drainMs = 20000)
        {
            var text = new StringBuilder();
            Process p = Launch(file, args, text, out Task readers);
            Assert.True(p.WaitForExit(120000), args);
            // A bridge launched by "start" keeps the output open: don't wait for its end then.
            readers.Wait(drainMs);
            lock (text)
                output = text.ToString();
            return p.ExitCode;
        }

        int Cli(string args, out string output, int drainMs = 20000)
        {
            return Exec("mono", Path.Combine(OutDir, "PcscBridge.exe") + " " + args, out output, drainMs);
        }

        int Cli(string args)
        {
            return Cli(args, out string _);
        }

        string Status()
        {
            Assert.Equal(0, Cli("status", out string output));
            return output;
        }

        int Apdu(int instance, out string answer)
        {
            int code = Exec(Path.Combine(OutDir, "driver-standin"), $"apdu {instance} 0 {Select} -t 3000", out answer);
            answer = answer.Trim();
            return code;
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 60000, "timeout: " + what);
                Thread.Sleep(300);
            }
        }

        void WaitForApdu(int instance)
        {
            WaitFor(() => (Apdu(instance, out string answer) == 0) && (answer == SelectAnswer), "APDU answered on instance " + instance);
        }

        int InstallDriver(string name, string slots)
        {
            Assert.Equal(0, Cli($"driver-install --name \"{name}\" --slots \"{slots}\"", out string output));
            return int.Parse(Regex.Match(output, @"Success install driver instance (\d+)").Groups[1].Value);
        }

        /// <summary>
        /// Starts the reader stand-in; returns its first line (what it listens on / connects to).
        /// </summary>
        string StartReader(string args, out Process reader)
        {
            var output = new StringBuilder();
            reader = Launch("mono", Path.Combine(OutDir, "ReaderStandIn.exe") + " " + args, output, out Task _);
            WaitFor(() => { lock (output) return output.ToString().Contains("\n"); }, "reader started");
            lock (output)
                return output.ToString();
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string PipeName()
        {
            return "cli-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void HelpListsTheActions()
        {
            Assert.Equal(2, Cli("--help", out string output));
            Assert.Contains("PcscBridge <ACTION> [OPTIONS]", output);
            foreach (string action in new[] { "status", "run --dynamic=", "start --all", "config-write", "driver-install", "driver-cleanup", "service-install" })
                Assert.Contains(action, output);
        }

        [Fact]
        public void ArgumentAndLicenceErrorsAreRefusedWithTheirExitCodes()
        {
            Assert.Equal(2, Cli("help", out string output));
            Assert.Contains("No action requested", output);
            Assert.Equal(3, Cli("run --tcp --client --addr=127.0.0.1", out output));
            Assert.Contains("A valid instance number or name must be specified", output);
            Assert.Equal(3, Cli("stop"));
            Assert.Equal(10, Cli("run --instance=5"));
            Assert.Equal(2, Cli("config-write --instance=5 --tcp --client --addr=127.0.0.1 --port=abc", out output));
            Assert.Contains("The specified port number is invalid", output);
            Assert.Equal(0, Cli("config-write --instance=5 --tcp --client --addr=127.0.0.1"));
            Assert.Equal(2, Cli("run --instance=5 --port=70000", out output));
            Assert.Contains("The specified port number is invalid", output);

            // A licence that does not verify stops run and driver-install.
            string key = Path.Combine(registry, "LocalMachine", "software", "veldanix", "pcscbridge");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"LicenceString\"\ntype=\"string\">garbage</value>\n</values>\n");
            Assert.Equal(4, Cli("run --instance=5", out output));
            Assert.Contains("The license is invalid", output);
            Assert.Equal(4, Cli("driver-install --name R --slots S"));
        }

        [Fact]
        public void ConfigWriteShowRemoveForStaticAndDynamicInstances()
        {
            string pipe = PipeName();
            Assert.Equal(0, Cli("config-write --instance=3 --tcp --client --addr=127.0.0.1 --port=4100"));
            Assert.Equal(0, Cli($"config-write --dynamic=pad --pipe={pipe} --server"));
            Assert.Equal(0, Cli("config-show --instance=3", out string output));
            Assert.Equal("\tLink type: TcpClient\n\tServer: 127.0.0.1\n\tTcpPort: 4100\n", output);
            Assert.Equal(0, Cli("config-show --dynamic=pad", out output));
            Assert.Equal($"\tLink type: PipeServer\n\tPipeName: {pipe}\n", output);
            Assert.Equal(0, Cli("config-show --all", out output));
            Assert.Contains("1 static instance(s) found\n- Static instance 3\n", output);
            Assert.Contains("1 dynamic instance(s) found\n- Dynamic instance pad\n\tLink type: PipeServer", output);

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
            Assert.Equal(3, Cli("config-show"));
        }

        [Fact]
        public void DriverInstallListAndUninstall()
        {
            Assert.Equal(2, Cli("driver-install --name \"Bridge Reader\" --slots \"A|B|C\"", out string output));
            Assert.Contains("impossible to install more than 2 slots", output);
            Assert.Equal(0, Cli("driver-list", out output));
            Assert.Contains("No driver available.", output);

            int first = InstallDriver("Bridge Reader", "Contact|Contactless");
            int second = InstallDriver("Other", "X");
            int third = InstallDriver("Third", "Y");
            Assert.Equal(0, Cli("driver-list", out output));
            Assert.Contains($"{first}: ROOT#SMARTCARDREADER#{first:D4}\n", output);
            Assert.Contains("\tReaderName: Bridge Reader\n\tSlots: Contact, Contactless\n", output);
            Assert.Contains("\tReaderName: Other\n\tSlots: X\n", output);

            Assert.Equal(0, Cli($"driver-uninstall --instance={first}"));
            Assert.Equal(7, Cli($"driver-uninstall --instance={first}"));
            Assert.Equal(3, Cli("driver-uninstall"));
            Assert.DoesNotContain("ReaderName: Bridge Reader", Status());

            // --clear also removes the static configurations.
            Assert.Equal(0, Cli($"config-write --instance={second} --tcp --server"));
            Assert.Equal(0, Cli($"config-write --instance={third} --tcp --server"));
            Assert.Equal(0, Cli($"driver-uninstall --instance={second} --clear"));
            Assert.Equal(10, Cli($"config-show --instance={second}"));
            InstallDriver("Fourth", "Z");
            Assert.Equal(0, Cli("driver-uninstall --all --clear", out output));
            Assert.Contains($"Driver instance {third} has been removed", output);
            Assert.Equal(10, Cli($"config-show --instance={third}"));
            Assert.Equal(0, Cli("driver-list", out output));
            Assert.Contains("No driver available.", output);
        }

        [Theory]
        [InlineData("--tcp --client --addr=127.0.0.1 --port={0}", "--tcp-listen=0")]
        [InlineData("--tcp --server --port={0}", "--tcp-connect={0}")]
        [InlineData("--pipe={1} --client", "--pipe-server={1}")]
        [InlineData("--pipe={1} --server", "--pipe-client={1}")]
        public void RunCarriesAnApduOverEachLinkAndAnnouncesTheDemoStop(string link, string readerArgs)
        {
            int port = FreePort();
            string pipe = PipeName();
            Match listening = Regex.Match(StartReader(string.Format(readerArgs, port, pipe), out Process _), @"listening on 127\.0\.0\.1:(\d+)");
            if (listening.Success)
                port = int.Parse(listening.Groups[1].Value);
            int instance = InstallDriver("Bridge Reader", "Contact|Contactless");
            Assert.Equal(0, Cli($"config-write --instance={instance} " + string.Format(link, port, pipe)));

            var output = new StringBuilder();
            Process run = Launch("mono", Path.Combine(OutDir, "PcscBridge.exe") + $" run --instance={instance}", output, out Task readers);
            WaitFor(() => Status().Contains("Status: RUNNING, CONNECTED TO READER"), "bridge connected");
            WaitForApdu(instance);

            Assert.Equal(0, Cli($"stop --instance={instance}"));
            Assert.True(run.WaitForExit(30000));
            Assert.Equal(0, run.ExitCode);
            readers.Wait(20000);
            lock (output)
            {
                Assert.Contains("*** Demo installation ***\n", output.ToString());
                Assert.Contains("Execution will stop after 10 minutes\n", output.ToString());
                Assert.Contains("No valid license, the bridge will stop in 10 minutes", output.ToString());
            }
            Assert.Contains("Status: NOT RUNNING", Status());
        }

        [Fact]
        public void StartStopSuspendResumeOneInstanceAndAll()
        {
            string pipe = PipeName();
            string port = Regex.Match(StartReader("--tcp-listen=0", out Process _), @":(\d+)").Groups[1].Value;
            StartReader($"--pipe-client={pipe} --slots=X", out Process _);
            int tcp = InstallDriver("Bridge Reader", "Contact|Contactless");
            int piped = InstallDriver("Other", "X");
            Assert.Equal(0, Cli($"config-write --instance={tcp} --tcp --client --addr=127.0.0.1 --port={port}"));
            Assert.Equal(0, Cli($"config-write --instance={piped} --pipe={pipe} --server"));

            Assert.Equal(0, Cli($"start --instance={tcp}", out string _, 0));
            WaitFor(() => Status().Contains("Status: RUNNING"), "first instance started");
            Assert.Equal(0, Cli("start --all", out string _, 0));
            WaitFor(() => Regex.Matches(Status(), "Status: RUNNING, CONNECTED TO READER").Count == 2, "both instances connected");
            foreach (Match m in Regex.Matches(Status(), @"ProcessId: (\d+)"))
                bridges.Add(int.Parse(m.Groups[1].Value));
            Assert.Equal(2, bridges.Count);
            Assert.Equal(9, Cli($"start --instance={tcp}"));

            WaitForApdu(tcp);
            Assert.Equal(0, Cli($"suspend --instance={tcp}"));
            WaitFor(() => Apdu(tcp, out string _) != 0, "suspended instance without card");
            Assert.Equal(0, Cli($"resume --instance={tcp}"));
            WaitForApdu(tcp);

            WaitForApdu(piped);
            Assert.Equal(0, Cli("suspend --all"));
            WaitFor(() => (Apdu(tcp, out string _) != 0) && (Apdu(piped, out string _) != 0), "all suspended");
            Assert.Equal(0, Cli("resume --all"));
            WaitForApdu(tcp);
            WaitForApdu(piped);

            // Status with a stopped and a running instance.
            Assert.Equal(0, Cli($"stop --instance={tcp}"));
            WaitFor(() => Regex.IsMatch(Status(), @"Instance \d+(\n\t.*)*\n\tStatus: NOT RUNNING\nInstance \d+(\n\t.*)*\n\tStatus: RUNNING, CONNECTED"), "one stopped, one running");
            Assert.Equal(0, Cli("stop --all"));
            WaitFor(() => Regex.Matches(Status(), "Status: NOT RUNNING").Count == 2, "all stopped");
            Assert.Equal(8, Cli($"stop --instance={piped}"));
            foreach (int pid in bridges)
                WaitFor(() => { try { return Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } }, "bridge process ended");
        }

        [Fact]
        public void DynamicRunInstallsTheReadersDriverWhileConnectedAndCleanupRemovesIt()
        {
            string port = Regex.Match(StartReader("--tcp-listen=0 --vendor=ACME --product=Pad --slots=Contact,Contactless", out Process reader), @":(\d+)").Groups[1].Value;
            int stat = InstallDriver("Static", "S");
            Assert.Equal(0, Cli($"config-write --dynamic=pad --tcp --client --addr=127.0.0.1 --port={port}"));
            Process run = Launch("mono", Path.Combine(OutDir, "PcscBridge.exe") + " run --dynamic=pad", new StringBuilder(), out Task _);

            string list = null;
            WaitFor(() => { Cli("driver-list", out list); return list.Contains("ReaderName: ACME Pad"); }, "dynamic driver installed");
            int instance = int.Parse(Regex.Match(list, @"(\d+): \S+\n\tDriverDesc: .*\n\tReaderName: ACME Pad").Groups[1].Value);
            Assert.NotEqual(stat, instance);
            WaitForApdu(instance);
            Assert.Contains("Setup mode: dynamic", Status());

            // The device goes, its driver goes; it comes back, so does its driver.
            reader.Kill();
            WaitFor(() => { Cli("driver-list", out list); return !list.Contains("ACME Pad"); }, "dynamic driver removed");
            StartReader($"--tcp-listen={port} --vendor=ACME --product=Pad --slots=Contact,Contactless", out reader);
            WaitFor(() => { Cli("driver-list", out list); return list.Contains("ReaderName: ACME Pad"); }, "dynamic driver installed again");

            // driver-cleanup removes the dynamic instance only; the bridge loses its driver and ends.
            Assert.Equal(0, Cli("driver-cleanup", out string output));
            Assert.Contains("has been removed", output);
            Assert.Equal(0, Cli("driver-list", out list));
            Assert.DoesNotContain("ACME Pad", list);
            Assert.Contains("ReaderName: Static", list);
            Assert.True(run.WaitForExit(30000));
        }

        [Fact]
        public void ServiceActionsReportTheMissingServiceControlManager()
        {
            foreach (string action in new[] { "install", "uninstall", "start", "stop", "setup" })
            {
                Assert.Equal(11, Cli("service-" + action, out string output));
                Assert.Contains("\tThe method or operation is not implemented.", output);
            }
            // service-status does not catch it.
            Assert.NotEqual(0, Cli("service-status", out string status));
            Assert.Contains("System.NotImplementedException", status);
            Assert.Contains("ServiceController.GetServices", status);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcscBridge.Tests
{
    /// <summary>
    /// A registry of the tests' own (Mono keeps HKLM under MONO_REGISTRY_PATH), made fresh for
    /// each test run before anything reads the registry; and what the tests share to run programs
    /// and wait.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "pcscbridge-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public static readonly string RegistryPath = Path.Combine(Root, "registry");
        public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>SELECT of the reader stand-in card's application, and the card's answer (its FCI).</summary>
        public const string Select = "00A4040005F0564E5801", SelectAnswer = "6F078405F0564E58019000";

        static TestEnv()
        {
            Directory.CreateDirectory(RegistryPath);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        }

        public static void Init()
        {
        }

        public static string NewFolder(string name)
        {
            string path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Exe(string name)
        {
            return Path.Combine(OutDir, name);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string PipeName()
        {
            return "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timeout: " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Runs a program to its end; returns its exit code, and in output what it wrote (stdout
        /// and stderr). A program that leaves a process behind with its output (a bridge started
        /// by "start") is not waited for longer than drainMs.
        /// </summary>
        public static int Run(string file, string args, out string output, Action<ProcessStartInfo> setup = null, int drainMs = 20000)
        {
            using (var p = new Proc(file, args, setup))
                return p.Finish(out output, drainMs);
        }

        /// <summary>
        /// The driver-side tool (a PC/SC application) sends the APDU to slot 0 of the instance.
        /// </summary>
        public static int Apdu(int instance, out string answer, int timeoutMs = 10000, string apdu = Select, Action<ProcessStartInfo> setup = null)
        {
            int code = Run(Exe("driver-standin"), $"apdu {instance} 0 {apdu} -t {timeoutMs}", out answer, setup);
            answer = answer.Trim();
            return code;
        }

        public static string Apdu(int instance, string apdu = Select)
        {
            Assert.Equal(0, Apdu(instance, out string answer, 10000, apdu));
            return answer;
        }

        /// <summary>
        /// A bridge runs the instance and is connected to its reader.
        /// </summary>
        public static bool Bridged(int instance)
        {
            return BridgeEngine.IsRunning(instance) && (BridgeConfig.InstanceRuntime.Load(instance)?.Connected ?? false);
        }

        public static List<int> Instances()
        {
            return DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List).Select(d => d.InstanceNumber).ToList();
        }

        /// <summary>
        /// Stops the bridges of the driver instances added to those found before and waits for
        /// their end (a bridge process that does not stop is killed), then uninstalls the drivers
        /// and forgets their configuration. The registry is the same for every test, so a bridge
        /// still ending would answer for the next test's instance of that number.
        /// </summary>
        public static void RemoveInstancesBut(List<int> before)
        {
            foreach (var d in DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List).Where(d => !before.Contains(d.InstanceNumber)))
            {
                int pid = BridgeConfig.InstanceRuntime.Load(d.InstanceNumber)?.ProcessId ?? 0;
                if (BridgeEngine.Stop(d.InstanceNumber) && (pid != Process.GetCurrentProcess().Id))
                    Proc.End(pid);
                else
                    WaitFor(() => !BridgeEngine.IsRunning(d.InstanceNumber), "bridge of instance " + d.InstanceNumber + " stopped", 15);
                BridgeConfig.InstanceRuntime.Remove(d.InstanceNumber);
                DriverInstaller.Uninstall(d);
                BridgeConfig.StaticInstanceConfig.Remove(d.InstanceNumber);
            }
        }
    }

    /// <summary>
    /// A program started with its input, output and error redirected; what it writes on either is
    /// kept, line by line, as it comes.
    /// </summary>
    public sealed class Proc : IDisposable
    {
        public readonly Process Process;
        private readonly List<string> lines = new List<string>();
        private readonly Task readers;

        public Proc(string file, string args, Action<ProcessStartInfo> setup = null)
        {
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            setup?.Invoke(info);
            Process = Process.Start(info);
            readers = Task.WhenAll(Copy(Process.StandardOutput), Copy(Process.StandardError));
        }

        private Task Copy(StreamReader reader)
        {
            return Task.Run(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lock (lines)
                        lines.Add(line);
            });
        }

        public string Output
        {
            get { lock (lines) return string.Concat(lines.Select(l => l + "\n")); }
        }

        /// <summary>
        /// The first line so far that contains the text; waits for it.
        /// </summary>
        public string WaitLine(string text = "", int seconds = 60)
        {
            string found = null;
            TestEnv.WaitFor(() => { lock (lines) return (found = lines.FirstOrDefault(l => l.Contains(text))) != null; }, "a line with \"" + text + "\"", seconds);
            return found;
        }

        public void Send(string line)
        {
            Process.StandardInput.WriteLine(line);
        }

        public int Finish(out string output, int drainMs = 20000)
        {
            Assert.True(Process.WaitForExit(120000), Process.StartInfo.Arguments);
            readers.Wait(drainMs);
            output = Output;
            return Process.ExitCode;
        }

        public void Kill()
        {
            try
            {
                if (!Process.HasExited)
                    Process.Kill();
                Process.WaitForExit(5000);
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            Kill();
            Process.Dispose();
        }

        /// <summary>
        /// Waits for the end of a bridge process this one did not start (PcscBridge.exe, run by
        /// itself or by mono-service); kills it after that many seconds.
        /// </summary>
        public static void End(int pid, int seconds = 15)
        {
            Func<bool> gone = () => { try { return !File.ReadAllText($"/proc/{pid}/cmdline").Contains("PcscBridge.exe"); } catch (IOException) { return true; } };
            for (int i = 0; (i < seconds * 10) && !gone(); i++)
                Thread.Sleep(100);
            if (!gone())
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            TestEnv.WaitFor(gone, "process " + pid + " ended", 10);
        }
    }

    /// <summary>
    /// What a test starts and installs is undone when it ends: the windows left open are
    /// closed, its driver instances removed (bridges stopped) and the programs it started killed.
    /// Each test has a driver stand-in state folder of its own.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly string Standin = TestEnv.NewFolder("standin");
        private readonly List<Proc> started = new List<Proc>();
        private readonly List<int> before;

        protected TestBase()
        {
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", Standin);
            Assert.True(BridgeConfig.Prepare());
            Assert.True(DriverParameters.Prepare());
            before = TestEnv.Instances();
        }

        protected Proc Start(string file, string args, Action<ProcessStartInfo> setup = null)
        {
            var p = new Proc(file, args, setup);
            started.Add(p);
            return p;
        }

        /// <summary>
        /// Starts the reader stand-in and waits for its first line (what it listens on, connects
        /// to, or advertises as).
        /// </summary>
        protected Proc StartReader(string args, out string line, Action<ProcessStartInfo> setup = null)
        {
            Proc p = Start("mono", TestEnv.Exe("ReaderStandIn.exe") + " " + args, setup);
            line = p.WaitLine();
            return p;
        }

        /// <summary>The port a reader stand-in printed it listens on.</summary>
        protected static int Port(string line)
        {
            return int.Parse(System.Text.RegularExpressions.Regex.Match(line, @":(\d+)").Groups[1].Value);
        }

        public virtual void Dispose()
        {
            foreach (System.Windows.Forms.Form f in UiScript.Forms())
                f.Dispose();
            TestEnv.RemoveInstancesBut(before);
            foreach (Proc p in started)
                p.Dispose();
        }
    }
}

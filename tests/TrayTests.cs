/*
 * Tests the tray program. One test runs PcscBridgeTray.exe as a child process and reads what it
 * prints; the command-line test also runs it as a child, with a fresh HOME each run, and reads the
 * auto-start entry straight from the registry folders Mono keeps. The rest build
 * PcscBridgeTrayForm inside this process, starting from an empty stored licence. They call its
 * private event handlers and read its private controls through reflection, while UiScript answers
 * message boxes and modal dialogs and returns the texts of the boxes shown. Forms, driver
 * instances and child processes a test leaves behind are removed by the base class's Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PcscBridgeTray;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Forms;
using VeldaNix.PCSC.Bridge.Link;
using Xunit;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The tray program and the forms it opens, run as under Xvfb (the test runner has a
    /// display). The jobs of the menu are driven through the form's own handlers.
    /// </summary>
    public class TrayTests : TestBase
    {
        /// <summary>
        /// Shared by all tests of this class; a test that changes LicenceString or LogRotate sets
        /// it back before it ends.
        /// </summary>
        private readonly BridgeConfig config;

        /// <summary>
        /// Made after the base constructor, which sets the tests' registry.
        /// </summary>
        public TrayTests()
        {
            // An empty licence string is what makes the forms below start unlicensed, in
            // evaluation mode.
            config = new BridgeConfig { LicenceString = "" };
        }

        private static object Get(object o, string field)
        {
            // A wrong field name gives a null FieldInfo, so GetValue throws NullReferenceException
            // and the test fails there.
            return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void Call(object o, string handler)
        {
            // The form is passed as sender and EventArgs.Empty as the arguments, as a real click
            // or load would pass them. An exception in the handler arrives wrapped in
            // TargetInvocationException.
            o.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { o, EventArgs.Empty });
        }

        private static string Run(string args, out int exitCode)
        {
            // Each run gets a new, empty HOME folder. The registry stays the tests' shared one, so
            // an entry written by --install is visible to RunKeyValues.
            exitCode = TestEnv.Run("mono", TestEnv.Exe("PcscBridgeTray.exe") + " " + args, out string output, i => i.EnvironmentVariables["HOME"] = TestEnv.NewFolder("home"));
            return output;
        }

        private static string RunKeyValues()
        {
            // The HKLM Run key as Mono stores it: one values.xml under lower-cased folders. The
            // text is empty while the key has no values file.
            string file = Path.Combine(TestEnv.RegistryPath, "LocalMachine", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        [Fact]
        public void TrayStartsInEvaluationModeAndRunsStartAll()
        {
            // Started as a user does; the log tells the licence state and the start of the engines.
            // A registry and a device stack of its own: no instance of other tests is started.
            using (var p = new Proc("mono", TestEnv.Exe("PcscBridgeTray.exe") + " --verbose", i =>
            {
                // These overwrite the test's own MONO_REGISTRY_PATH and PCSC_STANDIN_DIR, which
                // the child would otherwise inherit.
                i.EnvironmentVariables["MONO_REGISTRY_PATH"] = TestEnv.NewFolder("registry");
                i.EnvironmentVariables["PCSC_STANDIN_DIR"] = TestEnv.NewFolder("standin");
            }))
            {
                Func<string, bool> logged = text => p.Output.Contains(text);
                // Polls the output up to 30 s (300 times 100 ms) until either outcome line
                // appears. Timing out does not fail here; the asserts below do.
                for (int i = 0; (i < 300) && !logged("Failed to start all instances") && !logged("Exited OK"); i++)
                    Thread.Sleep(100);
                // Killed before the checks, so they read the output of a stopped process. Dispose
                // kills it again, and Kill swallows what that throws.
                p.Kill();

                Assert.True(logged("No license -- Execution will stop after 10 minutes"), p.Output);
                Assert.True(logged("Starting all instances"));
                // PcscBridge.exe is started from the tray's own folder; without it the failure is
                // reported as the code does.
                if (File.Exists(TestEnv.Exe("PcscBridge.exe")))
                    Assert.True(logged("Exited OK"), p.Output);
                else
                    Assert.True(logged("Failed to start all instances"));
            }
        }

        [Fact]
        public void WithoutLicenceTheTrayOffersTheLicenceMenuAndShowsTheSplash()
        {
            using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                var tray = new PcscBridgeTrayForm(false, config, stop, true);
                // The load handler is called directly because the form is never shown; everything
                // asserted below is read after it ran.
                Call(tray, "PcscBridgeTrayForm_Load");

                Assert.True(((NotifyIcon)Get(tray, "notifyIcon")).Visible);
                Assert.Equal("EVALUATION - NO LICENSE", ((Label)Get(tray, "lbLicense")).Text);
                Assert.Equal("VeldaNix PC/SC Bridge [Unlicensed]", tray.Text);
                Assert.True(((ToolStripMenuItem)Get(tray, "miLicense")).Available);
                // The splash is shown for 3 s even with --no-splash, and the evaluation ends after 10 minutes.
                Assert.Equal(3000, ((System.Windows.Forms.Timer)Get(tray, "timerHide")).Interval);
                // 600000 ms are the 10 minutes after which the evaluation ends.
                Assert.True(((System.Windows.Forms.Timer)Get(tray, "timerLicense")).Enabled);
                Assert.Equal(600000, ((System.Windows.Forms.Timer)Get(tray, "timerLicense")).Interval);

                stop.Set();
                tray.Dispose();
            }
        }

        [Fact]
        public void ConfigurationStartsTheConfigProgramWhenItIsThere()
        {
            string exe = TestEnv.Exe("PcscBridgeConfig.exe");
            var tray = new PcscBridgeTrayForm(false, config, null, true);
            Call(tray, "PcscBridgeTrayForm_Load");
            // The menu item must be enabled exactly when the config program exists next to the
            // tests.
            Assert.Equal(File.Exists(exe), ((ToolStripMenuItem)Get(tray, "miConfiguration")).Enabled);
            if (File.Exists(exe))
            {
                // Lists the pids whose /proc cmdline contains the config program's path. A process
                // that ends or cannot be read during the scan counts as not matching.
                Func<int[]> running = () => Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
                    .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(exe); } catch (Exception) { return false; } })
                    .Select(int.Parse).ToArray();
                // Pids already running before the click are left out, so only a process started by
                // the handler is found and killed.
                var before = running();
                Call(tray, "miConfiguration_Click");
                int[] started = null;
                // Waits up to 5 s, in 100 ms steps, for a new process to appear.
                for (int i = 0; (i < 50) && ((started = running().Except(before).ToArray()).Length == 0); i++)
                    Thread.Sleep(100);
                Assert.NotEmpty(started);
                foreach (int pid in started)
                    Process.GetProcessById(pid).Kill();
            }
            tray.Dispose();
        }

        [Fact]
        public void AnUnreadableStoredLicenceStopsTheTray()
        {
            config.LicenceString = "not a licence";
            using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                var tray = new PcscBridgeTrayForm(false, config, null, true);
                // stopEvent is set through reflection after construction, so the test holds the
                // handle the load handler is expected to signal.
                tray.GetType().GetField("stopEvent", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tray, stop);
                // Every box shown during the load is answered with OK, and their texts are
                // returned.
                var boxes = UiScript.Answering(DialogResult.OK, () => Call(tray, "PcscBridgeTrayForm_Load"));

                Assert.Contains(boxes, b => b.Contains("An invalid license has been found."));
                Assert.Equal("BAD LICENSE", ((Label)Get(tray, "lbLicense")).Text);
                // WaitOne(0) only tests the state without waiting: the bad licence must already
                // have signalled stop.
                Assert.True(stop.WaitOne(0));
                tray.Dispose();
            }
            // Put back for the other tests of this class.
            config.LicenceString = "";
        }

        [Fact]
        public void LicenceFormShowsTheRequestAndRefusesAMadeUpLicence()
        {
            var tray = new PcscBridgeTrayForm(false, config, null, true);
            Call(tray, "PcscBridgeTrayForm_Load");
            PcscBridgeLicenseForm form = null;
            List<string> boxes = null;
            string machineId = null;
            // Starts true, so the assert on it can pass only after the button was actually read as
            // disabled on the form.
            bool verifyEnabled = true;
            // The script runs while the modal licence dialog is up. It returns false until that
            // form is open; then it reads the machine id and the Verify button, enters a made-up
            // licence, answers the single error box with OK and closes the form.
            using (new UiScript(() =>
            {
                if ((form = Application.OpenForms.OfType<PcscBridgeLicenseForm>().SingleOrDefault()) == null)
                    return false;
                machineId = ((TextBox)Get(form, "eMachineId")).Text;
                verifyEnabled = ((Button)Get(form, "btnVerifyLicenseString")).Enabled;
                ((TextBox)Get(form, "eLicenseString")).Text = "VELDANIX-MADE-UP-LICENCE";
                boxes = UiScript.Answering(DialogResult.OK, () => ((Button)Get(form, "btnVerifyLicenseString")).PerformClick());
                ((Button)Get(form, "btnClose")).PerformClick();
                return true;
            }))
                // The menu opens the dialog modally, then checks the licence again.
                Call(tray, "miLicense_Click");

            // The form must show this machine's id as License.ReadMachineId reads it.
            Assert.Equal(VeldaNix.PCSC.Bridge.License.ReadMachineId(), machineId);
            Assert.False(verifyEnabled);
            Assert.Single(boxes);
            Assert.StartsWith("Invalid license string: The license string you have entered can't be processed (not a license string).", boxes[0]);
            // The request shown is the one stored in config, and it must not be empty.
            Assert.Equal(config.LicenceRequest, ((TextBox)Get(form, "eLicenseRequest")).Text);
            Assert.NotEqual("", config.LicenceRequest);
            // The made-up licence was refused, so no licence string is stored and the licence menu
            // stays available.
            Assert.Equal("", config.LicenceString);
            Assert.True(((ToolStripMenuItem)Get(tray, "miLicense")).Available);
            tray.Dispose();
        }

        [Fact]
        public void StatusAndAboutOpenFromTheMenu()
        {
            // Three instances installed on the driver stand-in: one configured and stopped, one
            // configured with its bridge running, one without configuration.
            var numbers = new List<int>();
            foreach (string name in new[] { "Stopped", "Running", "Other" })
            {
                Assert.True(DriverInstaller.Install(false, name + " Reader", new[] { "Slot" }, out int n));
                numbers.Add(n);
            }
            // Static configurations exist only for the first two instances. The third has none, so
            // its row shows the error text instead of a status.
            BridgeConfig.StaticInstanceConfig.Create(numbers[0]).LinkType = "TcpClient";
            BridgeConfig.StaticInstanceConfig.Create(numbers[1]).LinkType = "PipeServer";
            // Only the second instance gets runtime data. Its row reads "Waiting for reader" until
            // Connected is set below.
            var runtime = BridgeConfig.InstanceRuntime.Create(numbers[1], false, false);

            var tray = new PcscBridgeTrayForm(false, config, null, true);
            // Asked for twice; Single below then proves the second click did not open another
            // window.
            Call(tray, "miStatus_Click");
            Call(tray, "miStatus_Click");
            Call(tray, "miAbout_Click");
            // Lets the forms opened by the handlers be created, so they are found in
            // Application.OpenForms.
            Application.DoEvents();

            // One status window however often it is asked for.
            var status = Application.OpenForms.OfType<PcscBridgeStatusForm>().Single();
            var list = (ListView)Get(status, "lvInstances");
            Assert.Equal(new[] { "Instance", "Bridge status", "PC/SC readers" }, list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
            // Each row is sorted by instance number and written as its cells joined by '|', e.g.
            // "5|Not running|Stopped Reader Slot".
            Func<string[]> rows = () => list.Items.Cast<ListViewItem>().OrderBy(i => int.Parse(i.Text))
                .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text))).ToArray();
            Assert.Equal(new[] { numbers[0] + "|Not running|Stopped Reader Slot", numbers[1] + "|Waiting for reader|Running Reader Slot",
                numbers[2] + "||(Error, dynamic instances not implemented)" }, rows());
            // The list follows the bridge every second.
            runtime.Connected = true;
            // Waits a little over the one-second refresh; DoEvents then lets the refresh timer's
            // tick run.
            Thread.Sleep(1100);
            Application.DoEvents();
            Assert.Equal(numbers[1] + "|Active|Running Reader Slot", rows()[1]);

            var about = Application.OpenForms.OfType<AboutForm>().Single();
            var texts = about.Controls.Cast<Control>().Select(c => c.Text).ToList();
            Assert.Contains(AppInfo.Name, texts);
            Assert.Contains("Version " + AppInfo.Version, texts);
            Assert.Contains(AppInfo.Copyright, texts);

            status.Close();
            about.Close();
            // Closing the status window must remove it from OpenForms.
            Assert.Empty(Application.OpenForms.OfType<PcscBridgeStatusForm>());
            tray.Dispose();
        }

        [Fact]
        public void ExitAsksAndStopsTheEnginesOnlyWhenConfirmed()
        {
            // An engine of an installed instance runs (in this process), waiting for its reader.
            Assert.True(DriverInstaller.Install(false, "Exit Reader", new[] { "Slot" }, out int instance));
            // An engine is run in this test process over a pipe no reader connects to, so it keeps
            // waiting. The unique name keeps runs apart.
            var engine = new BridgeEngine(new BridgeLink.PipeServer("tray-exit-" + Guid.NewGuid().ToString("N"), null), null, new DriverInterface(instance), false, null);
            Assert.True(engine.Start());
            TestEnv.WaitFor(() => BridgeEngine.IsRunning(instance), "engine running", 5);

            using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                var tray = new PcscBridgeTrayForm(false, config, stop, true);
                bool closed = false;
                tray.FormClosed += (s, e) => closed = true;
                Call(tray, "PcscBridgeTrayForm_Load");
                // The asserted handle makes sure the form's window exists for the watcher thread
                // that closes it.
                tray.CreateControl();
                Assert.NotEqual(IntPtr.Zero, tray.Handle);

                // Answering No: exactly one confirmation box, the stop event stays unsignalled and
                // the engine keeps running.
                var boxes = UiScript.Answering(DialogResult.No, () => Call(tray, "miClose_Click"));
                Assert.Single(boxes);
                Assert.StartsWith("VeldaNix PC/SC Bridge [Evaluation]: Exiting VeldaNix PC/SC Bridge tray", boxes[0]);
                Assert.False(stop.WaitOne(0));
                Assert.True(BridgeEngine.IsRunning(instance));

                UiScript.Answering(DialogResult.Yes, () => Call(tray, "miClose_Click"));
                // The watcher thread closes the form; closing stops the engines, as no service runs.
                for (int i = 0; (i < 100) && !closed; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.True(closed);
            }
            // Join runs on another task, so an engine that never ends fails the test after 10 s
            // instead of blocking it.
            Assert.True(System.Threading.Tasks.Task.Run(() => engine.Join()).Wait(10000));
            Assert.False(BridgeEngine.IsRunning(instance));
        }

        [Fact]
        public void HousekeepingKeepsTheNewestLogFiles()
        {
            string logs = TestEnv.NewFolder("logs");
            // Four tray logs dated 4, 3, 2 and 1 days back: i=0 is the oldest, i=3 the newest.
            // With LogRotate 2, only files 2 and 3 must remain.
            for (int i = 0; i < 4; i++)
            {
                string file = Path.Combine(logs, "PcscBridgeTray-" + i + ".log");
                File.WriteAllText(file, "");
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(i - 4));
            }
            // A file not named like a tray log, which housekeeping must leave alone.
            File.WriteAllText(Path.Combine(logs, "notes.txt"), "");
            config.LogDirectory = logs;
            config.LogRotate = 2;
            var tray = new PcscBridgeTrayForm(false, config, null, true);
            // The tick handler is called at once instead of waiting the hour of its timer.
            Call(tray, "timerHouseKeeping_Tick");

            // Ordinal order puts the upper-case "P" names before "notes.txt".
            Assert.Equal(new[] { "PcscBridgeTray-2.log", "PcscBridgeTray-3.log", "notes.txt" }, Directory.GetFiles(logs).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Then once an hour.
            Assert.Equal(3600000, ((System.Windows.Forms.Timer)Get(tray, "timerHouseKeeping")).Interval);
            // Rotation off again for the other tests of this class.
            config.LogRotate = 0;
            tray.Dispose();
        }

        [Fact]
        public void CommandLineInstallsAndUninstallsTheAutoStartEntry()
        {
            int rc;
            string help = Run("--help", out rc);
            // The help text must name every option of the tray.
            foreach (string option in new[] { "--run", "--stop", "--install", "--uninstall", "--elevate", "--no-splash", "--lang", "--verbose", "--console", "--pause" })
                Assert.Contains(option, help);

            Run("--install", out rc);
            Assert.Equal(0, rc);
            // Mono's values.xml writes quotes as &quot;. The entry must start the tray by its full
            // path in quotes.
            Assert.Contains("\"" + TestEnv.Exe("PcscBridgeTray.exe") + "\"", RunKeyValues().Replace("&quot;", "\""));

            // Both actions at once are refused, and nothing changes.
            Assert.Contains("Select either --install or --uninstall, not both.", Run("--install --uninstall --verbose", out rc));
            Assert.Contains("PcscBridgeTray.exe", RunKeyValues());

            Run("--uninstall", out rc);
            // After --uninstall, the Run key no longer holds the entry.
            Assert.DoesNotContain("PcscBridgeTray.exe", RunKeyValues());
        }

        [Fact]
        public void InvokerReportsTheOutcomeOfTheProgramItStarts()
        {
            // Execute is true only for a program that ends with exit code 0 in time. Exit code 3,
            // a missing file and a program still running after 3 s all give false.
            Assert.True(PcscBridgeInvoker.Execute("/bin/sh", "-c true"));
            Assert.False(PcscBridgeInvoker.Execute("/bin/sh", "-c \"exit 3\""));
            Assert.False(PcscBridgeInvoker.Execute(Path.Combine(TestEnv.Root, "missing.exe"), ""));
            // A program still running after 3 s counts as a failure.
            Assert.False(PcscBridgeInvoker.Execute("/bin/sh", "-c \"sleep 5\""));
        }
    }
}

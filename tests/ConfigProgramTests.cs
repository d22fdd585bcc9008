using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PcscBridgeConfig;
using PcscBridgeConfig.Wizards;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Forms;
using Xunit;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The configuration program (PcscBridgeConfig.exe): its main window, options dialog and
    /// add-device wizard, driven the way a user does through their controls.
    /// </summary>
    public class ConfigProgramTests
    {
        public ConfigProgramTests()
        {
            TestEnv.Init();
            Assert.True(BridgeConfig.Prepare());
        }

        /// <summary>
        /// Plays steps against the open windows from a WinForms timer, so they also run while a
        /// modal dialog or message box waits. A step returns false to be tried again on the next
        /// tick. After a minute it throws, out of the modal loop, so a stuck test fails instead of
        /// hanging.
        /// </summary>
        private sealed class UiScript : IDisposable
        {
            private readonly Queue<Func<bool>> steps;
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            private readonly DateTime deadline = DateTime.Now.AddSeconds(60);
            private bool busy;
            public bool Done { get { return steps.Count == 0; } }

            public UiScript(params Func<bool>[] steps)
            {
                this.steps = new Queue<Func<bool>>(steps);
                timer.Tick += (s, e) => Tick();
                timer.Start();
            }

            private void Tick()
            {
                if (busy)
                    return;
                busy = true;
                try
                {
                    if (DateTime.Now > deadline)
                    {
                        timer.Stop();
                        foreach (Form f in Enumerable.Reverse(Forms()))
                            f.Dispose();
                        throw new TimeoutException(string.Format("UI script stuck with {0} steps left", steps.Count));
                    }
                    else if ((steps.Count > 0) && steps.Peek()())
                        steps.Dequeue();
                }
                finally { busy = false; }
            }

            public void Dispose() { timer.Stop(); timer.Dispose(); }
        }

        private static Form[] Forms()
        {
            return Application.OpenForms.Cast<Form>().ToArray();
        }

        private static Form Window(string typeName)
        {
            return Forms().LastOrDefault(f => f.GetType().Name == typeName && f.Visible);
        }

        private static T Find<T>(string name) where T : Control
        {
            foreach (Form f in Forms())
            {
                Control[] found = f.Controls.Find(name, true);
                if (found.Length > 0)
                    return (T)found[0];
            }
            return null;
        }

        /// <summary>
        /// Clicks a button later, so that a modal box it opens does not block the script.
        /// </summary>
        private static bool Click(Button b)
        {
            if ((b == null) || !b.Enabled || !b.Visible)
                return false;
            b.BeginInvoke(new Action(b.PerformClick));
            return true;
        }

        private static bool Click(string name)
        {
            return Click(Find<Button>(name));
        }

        /// <summary>
        /// Answers the message box on screen with the given button and keeps its text.
        /// </summary>
        private static Func<bool> Answer(string button, List<string> texts = null)
        {
            return () =>
            {
                Form box = Window("MessageBoxForm");
                if (box == null)
                    return false;
                if (texts != null)
                    texts.Add(string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)) + " " + box.Text);
                return Click(box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button));
            };
        }

        private static Func<bool> Wait(int ms)
        {
            DateTime until = DateTime.MaxValue;
            return () =>
            {
                if (until == DateTime.MaxValue)
                    until = DateTime.Now.AddMilliseconds(ms);
                return DateTime.Now >= until;
            };
        }

        private static Func<bool> Do(Action a)
        {
            return () => { a(); return true; };
        }

        private static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Starts the reader stand-in and returns it once it has printed its first line, such as
        /// "listening on 127.0.0.1:PORT".
        /// </summary>
        private static Process StartReader(string args, out string line)
        {
            var p = Process.Start(new ProcessStartInfo("mono", Path.Combine(OutDir, "ReaderStandIn.exe") + " " + args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            line = p.StandardOutput.ReadLine();
            return p;
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string Run(string program, string args)
        {
            var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>
        /// The last step of an installation: waits for the installing page to end and leaves the
        /// wizard with its Cancel button, which then reads Close on success. Message boxes on the
        /// way are kept and answered OK.
        /// </summary>
        private static Func<bool> LeaveWhenInstalled(List<string> texts)
        {
            return () =>
            {
                if (Answer("OK", texts)())
                    return false;
                Button cancel = Find<Button>("btnCancel");
                return (Window("WizardAddDevice") != null) && cancel.Enabled && (cancel.Text == "Close" || texts.Count > 0) && Click(cancel);
            };
        }

        /// <summary>
        /// The instance the wizard installed for this link: its driver is present, its static
        /// configuration written, its bridge running and carrying an APDU to the reader's card.
        /// </summary>
        private static void AssertBridged(Func<BridgeConfig.StaticInstanceConfig, bool> match)
        {
            int n = BridgeConfig.StaticInstanceConfig.Enum(false).Single(match).InstanceNumber;
            Assert.Contains(n, Instances());
            Func<bool> connected = () => BridgeEngine.IsRunning(n) && (BridgeConfig.InstanceRuntime.Load(n)?.Connected ?? false);
            for (int i = 0; i < 100 && !connected(); i++)
                Thread.Sleep(100);
            Assert.True(connected());
            // SELECT of the stand-in card's application.
            Assert.EndsWith("9000", Run(Path.Combine(OutDir, "driver-standin"), string.Format("apdu {0} 0 00A4040005F0564E5801 -t 10000", n)).Trim());
        }

        private static List<int> Instances()
        {
            return DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List).Select(d => d.InstanceNumber).ToList();
        }

        /// <summary>
        /// Stops, uninstalls and forgets every driver instance a test added to those it found.
        /// </summary>
        private static void RemoveInstancesBut(List<int> before)
        {
            foreach (var d in DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List).Where(d => !before.Contains(d.InstanceNumber)))
            {
                BridgeEngine.Stop(d.InstanceNumber);
                DriverInstaller.Uninstall(d);
                BridgeConfig.StaticInstanceConfig.Remove(d.InstanceNumber);
            }
        }

        /// <summary>
        /// PcscBridge.exe removed the driver parameters key of the instance in its own process,
        /// while Mono's registry in this one still holds the key as the window opened it (and
        /// would write a later instance of that number into a folder that is gone). The key is
        /// laid on disk again and deleted here, which makes this process forget it too.
        /// </summary>
        private static void Kill(Process p)
        {
            if (!p.HasExited)
                p.Kill();
        }

        private static void SetSimulateNoLicense(bool value)
        {
            new BridgeConfig().SimulateNoLicense = value;
        }

        [Fact]
        public void WithoutLicenceTheLicenceFormIsOfferedAndCancelExits()
        {
            SetSimulateNoLicense(false);
            bool licenceFormShown = false;
            var texts = new List<string>();
            using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset))
            using (var form = new PcscBridgeConfigForm(true, new BridgeConfig(), stop))
            using (var script = new UiScript(
                () => { Form f = Window("PcscBridgeLicenseForm"); if (f == null) return false; licenceFormShown = true; f.Close(); return true; },
                Answer("Cancel", texts)))
            {
                Application.Run(form);
                Assert.True(script.Done);
            }
            Assert.True(licenceFormShown);
            Assert.StartsWith("Retry Cancel", texts.Single());
        }

        [Fact]
        public void OptionsDialogWritesWhatItShowsAndRefusesAMissingLogDirectory()
        {
            string logs = TestEnv.NewFolder("logs");
            var config = new BridgeConfig();
            config.LogToFile = false;
            var texts = new List<string>();
            using (var form = new PcscBridgeOptionsForm(config, false))
            using (var script = new UiScript(
                Do(() =>
                {
                    Find<TextBox>("eLogDirectory").Text = logs;
                    Find<CheckBox>("cbLogToFile").Checked = true;
                    Find<RadioButton>("rbLogLevelDebug").Checked = true;
                    Find<CheckBox>("cbRotateLogs").Checked = true;
                    Find<NumericUpDown>("udRotateLogs").Value = 12;
                    Find<CheckBox>("cbSyslog").Checked = true;
                    Find<CheckBox>("cbDisableSplashScreen").Checked = true;
                    Find<CheckBox>("cbServiceEnabled").Checked = true;
                }),
                // The experimental warning is answered Yes before dynamic instances are enabled.
                Do(() => Find<CheckBox>("cbDynamicEnabled").BeginInvoke(new Action(() => Find<CheckBox>("cbDynamicEnabled").Checked = true))),
                Answer("Yes"),
                // A log directory that does not exist keeps the dialog open.
                Do(() => { Find<TextBox>("eLogDirectory").Text = Path.Combine(logs, "missing"); Find<RadioButton>("rbLogLevelTrace").Checked = true; }),
                () => Click("btnClose"),
                Answer("OK", texts),
                // Under Mono the Close button's DialogResult and its Close() each ask once.
                () => Window("MessageBoxForm") == null || (Answer("OK")() && false),
                Do(() => { Find<TextBox>("eLogDirectory").Text = logs; Find<RadioButton>("rbLogLevelDebug").Checked = true; }),
                () => Click("btnClose")))
            {
                form.ShowDialog();
                Assert.True(script.Done);
            }

            Assert.Contains("Invalid directory", texts.Single());
            var read = new BridgeConfig();
            Assert.True(read.LogToFile);
            Assert.Equal(logs, read.LogDirectory);
            Assert.Equal(VeldaNix.LibCs.Logger.Level.Debug, read.LogLevel);
            Assert.Equal(12, read.LogRotate);
            Assert.True(read.LogToSyslog);
            Assert.True(read.DisableSplashScreen);
            Assert.True(read.ServiceEnabled);
            Assert.True(read.DynamicEnabled);
            read.LogToFile = read.LogToSyslog = read.ServiceEnabled = read.DynamicEnabled = false;
        }

        [Fact]
        public void NetworkManualPageRefusesAnEmptyOrUnresolvableAddress()
        {
            var texts = new List<string>();
            bool installed = true;
            string state = null;
            using (var script = new UiScript(
                Do(() => { Find<RadioButton>("rbNetworkGroup").Checked = true; Find<RadioButton>("rbNetworkManual").Checked = true; }),
                () => Click("btnNext"),
                () => Find<TextBox>("eServer") != null && Find<TextBox>("eServer").Visible,
                () => Click("btnResolv"),
                Answer("OK", texts),
                Do(() => Find<TextBox>("eServer").Text = "no-such-host.invalid"),
                () => Click("btnResolv"),
                Answer("OK", texts),
                Do(() => state = Find<TextBox>("eAddress").Text + Find<Button>("btnPing").Enabled + Find<Button>("btnNext").Enabled),
                () => Click("btnCancel")))
            {
                installed = WizardAddDevice.Run(null, new BridgeConfig(), false, new List<string>(), false);
                Assert.True(script.Done);
            }
            Assert.False(installed);
            // No address, so neither Ping nor Next.
            Assert.Equal("FalseFalse", state);
            Assert.Equal(2, texts.Count);
            Assert.All(texts, t => Assert.Contains("DNS resolution failed", t));
        }
        /// <summary>
        /// Goes through the network manual page with the reader stand-in's address and port, then
        /// installs.
        /// </summary>
        private static bool NetworkManualInstall(int port, List<string> texts)
        {
            using (var script = new UiScript(
                Do(() => { Find<RadioButton>("rbNetworkGroup").Checked = true; Find<RadioButton>("rbNetworkManual").Checked = true; }),
                () => Click("btnNext"),
                () => Find<TextBox>("eServer") != null && Find<TextBox>("eServer").Visible,
                Do(() => Find<TextBox>("eServer").Text = "127.0.0.1"),
                () => Click("btnResolv"),
                () => Click("btnPing"),
                Do(() => { Find<CheckBox>("cbTcpPortDefault").Checked = false; Find<NumericUpDown>("udTcpPort").Value = port; }),
                () => Click("btnTest"),
                () => Click("btnNext"),
                LeaveWhenInstalled(texts)))
            {
                bool installed = WizardAddDevice.Run(null, new BridgeConfig(), false, new List<string>(), false);
                Assert.True(script.Done);
                return installed;
            }
        }

        [Fact]
        public void NetworkManualWizardInstallsADriverAndStartsABridgeThatAnswersAnApdu()
        {
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", TestEnv.NewFolder("standin"));
            var texts = new List<string>();
            string line;
            Process reader = StartReader("--tcp-listen=0", out line);
            List<int> before = Instances();
            try
            {
                int port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
                Assert.True(NetworkManualInstall(port, texts));
                Assert.Empty(texts);
                AssertBridged(c => c.LinkType == "TcpClient" && c.Server == "127.0.0.1" && c.TcpPort == port);
            }
            finally
            {
                RemoveInstancesBut(before);
                Kill(reader);
            }
        }

        [Fact]
        public void InstallingPageThatFailedSaysSoAndLetsTheUserLeave()
        {
            // The device manager stand-in can't make its state folder under a file, so the
            // driver install fails.
            string file = Path.Combine(TestEnv.NewFolder("blocked"), "file");
            File.WriteAllText(file, "");
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", Path.Combine(file, "standin"));
            var texts = new List<string>();
            string line;
            Process reader = StartReader("--tcp-listen=0", out line);
            try
            {
                Assert.False(NetworkManualInstall(int.Parse(line.Substring(line.LastIndexOf(':') + 1)), texts));
                Assert.Contains("Bridge installation Failed", texts.Single());
            }
            finally { Kill(reader); }
        }

        /// <summary>
        /// Goes through the Expert page with the given choice and test, then installs.
        /// </summary>
        private static void ExpertInstall(Func<bool> choose, Func<bool> test)
        {
            var texts = new List<string>();
            bool installed;
            using (var script = new UiScript(
                Do(() => Find<RadioButton>("rbExpert").Checked = true),
                () => Click("btnNext"),
                () => Find<RadioButton>("rbModeTcpServer") != null && Find<RadioButton>("rbModeTcpServer").Visible,
                choose,
                test,
                () => Click("btnNext"),
                LeaveWhenInstalled(texts)))
            {
                installed = WizardAddDevice.Run(null, new BridgeConfig(), false, new List<string>(), true);
                Assert.True(script.Done);
            }
            Assert.Empty(texts);
            Assert.True(installed);
        }

        [Fact]
        public void ExpertWizardBridgesATcpServerAndAPipeClientLink()
        {
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", TestEnv.NewFolder("standin"));
            int port = FreePort();
            string pipe = "config-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string line;
            Process connecting = StartReader("--tcp-connect=" + port, out line);
            Process serving = StartReader("--pipe-server=" + pipe, out line);
            List<int> before = Instances();
            try
            {
                ExpertInstall(
                    Do(() =>
                    {
                        Find<RadioButton>("rbModeTcpServer").Checked = true;
                        Find<CheckBox>("cbTcpServerDefaultPort").Checked = false;
                        Find<NumericUpDown>("udTcpServerPort").Value = port;
                        Find<RadioButton>("rbTcpServerClosed").Checked = true;
                    }),
                    () => Click("btnTcpServerTest"));
                AssertBridged(c => c.LinkType == "TcpServer" && c.TcpPort == port);

                ExpertInstall(
                    Do(() => { Find<RadioButton>("rbModePipeClient").Checked = true; Find<TextBox>("ePipeName").Text = pipe; }),
                    () => Click("btnPipeTest"));
                AssertBridged(c => c.LinkType == "PipeClient" && c.PipeName == pipe);
            }
            finally
            {
                RemoveInstancesBut(before);
                Kill(connecting);
                Kill(serving);
            }
        }
        [Fact]
        public void WithSimulatedNoLicenceTheMainWindowListsAnInstanceEvenWithoutItsConfiguration()
        {
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", TestEnv.NewFolder("standin"));
            List<int> before = Instances();
            int n;
            Assert.True(DriverParameters.Prepare());
            Assert.True(DriverInstaller.Install(false, "VeldaNix Test", new[] { "Slot" }, out n));
            SetSimulateNoLicense(true);
            string count = null, header = null;
            try
            {
                using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset))
                using (var form = new PcscBridgeConfigForm(true, new BridgeConfig(), stop))
                using (var script = new UiScript(
                    () => { Form f = Window("PcscBridgeLicenseForm"); if (f == null) return false; f.Close(); return true; },
                    Answer("Retry"),
                    // No static configuration: the one-second refresh still lists the driver.
                    () => (count = Find<Label>("lbInstanceCount").Text).Contains("Bridge driver"),
                    Wait(1500),
                    Do(() => { header = Find<Label>("lbInstanceCount").Text; form.Close(); })))
                {
                    Application.Run(form);
                    Assert.True(script.Done);
                }
            }
            finally
            {
                SetSimulateNoLicense(false);
                RemoveInstancesBut(before);
            }
            Assert.Equal((before.Count == 0) ? "1 Bridge driver, not running" : string.Format("{0} Bridge drivers, 0 running", before.Count + 1), count);
            Assert.Equal(count, header);
        }
        [Fact]
        public void MainWindowStartsStopsAndRemovesAnInstanceThroughPcscBridge()
        {
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", TestEnv.NewFolder("standin"));
            string line;
            Process reader = StartReader("--tcp-listen=0", out line);
            List<int> before = Instances();
            int n;
            Assert.True(DriverParameters.Prepare());
            Assert.True(DriverInstaller.Install(false, "VeldaNix Remote Reader", new[] { "Contactless" }, out n));
            var config = BridgeConfig.StaticInstanceConfig.Create(n);
            config.LinkType = "TcpClient";
            config.Server = "127.0.0.1";
            config.TcpPort = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
            SetSimulateNoLicense(true);
            var seen = new List<string>();
            Func<bool, Func<bool>> count = running => () =>
            {
                string text = (before.Count == 0)
                    ? (running ? "1 Bridge driver, running" : "1 Bridge driver, not running")
                    : string.Format("{0} Bridge drivers, {1} running", before.Count + 1, running ? 1 : 0);
                if (Find<Label>("lbInstanceCount").Text != text)
                    return false;
                seen.Add(text);
                return true;
            };
            try
            {
                using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset))
                using (var form = new PcscBridgeConfigForm(true, new BridgeConfig(), stop))
                using (var script = new UiScript(
                    () => { Form f = Window("PcscBridgeLicenseForm"); if (f == null) return false; f.Close(); return true; },
                    Answer("Retry"),
                    count(false),
                    Do(() => Find<PcscBridgeInstanceControl>("PcscBridgeInstanceControl").hExpander.Expand()),
                    () => Click("btnStart"),
                    count(true),
                    () => Click("btnStop"),
                    count(false),
                    () => Click("btnStartAll"),
                    count(true),
                    () => Click("btnStopAll"),
                    count(false),
                    () => Click("btnRemove"),
                    Answer("Yes"),
                    () => !Instances().Contains(n),
                    Do(() => form.Close())))
                {
                    Application.Run(form);
                    Assert.True(script.Done);
                }
            }
            finally
            {
                SetSimulateNoLicense(false);
                RemoveInstancesBut(before);
                Kill(reader);
            }
            Assert.Equal(5, seen.Count);
            Assert.Null(BridgeConfig.StaticInstanceConfig.Load(n));
            Assert.DoesNotContain(DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List), d => d.InstanceNumber == n);
        }
    }
}

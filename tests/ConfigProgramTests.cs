/*
 * Drives the configuration program's WinForms windows inside the test process: each test builds a
 * form, gives UiScript an ordered list of steps to run against the open windows, shows the form
 * modally or through RunWizard, then checks what the steps recorded and the configurations,
 * drivers and bridges left behind. Steps are Func<bool>; the waiting steps here answer false until
 * their window or control is there, so a false answer makes the step run again. Licence behaviour
 * is switched by writing BridgeConfig.SimulateNoLicense, which tests set back in finally blocks
 * because later BridgeConfig objects read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PcscBridgeConfig;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Forms;
using Xunit;
using static PcscBridge.Tests.TestEnv;
using static PcscBridge.Tests.UiScript;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The configuration program (PcscBridgeConfig.exe): its main window, options dialog and
    /// add-device wizard, driven the way a user does through their controls.
    /// </summary>
    public class ConfigProgramTests : TestBase
    {
        /// <summary>
        /// The instance the wizard installed for this link: its driver is present, its static
        /// configuration written, its bridge running and carrying an APDU to the reader's card.
        /// </summary>
        private static void AssertBridged(Func<BridgeConfig.StaticInstanceConfig, bool> match)
        {
            // Single throws unless exactly one static configuration matches, so the wizard must
            // have written one and only one for this link.
            int n = BridgeConfig.StaticInstanceConfig.Enum(false).Single(match).InstanceNumber;
            Assert.Contains(n, Instances());
            WaitFor(() => Bridged(n), "bridge connected");
            // The Apdu overload without a command sends its default command; a card answer ending
            // in 9000 is the ISO 7816 success status.
            Assert.Equal(0, Apdu(n, out string answer));
            Assert.EndsWith("9000", answer);
        }

        private static void SetSimulateNoLicense(bool value)
        {
            // Written through a fresh BridgeConfig, so the value is stored and read by later
            // BridgeConfig objects rather than kept in this one.
            new BridgeConfig().SimulateNoLicense = value;
        }

        /// <summary>
        /// Runs the main window with the steps, after the licence form it opens first is closed.
        /// </summary>
        private static void RunMainWindow(Func<bool> licenceForm, params Func<bool>[] steps)
        {
            using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset))
            using (var form = new PcscBridgeConfigForm(true, new BridgeConfig(), stop))
            using (var script = new UiScript(new[] { licenceForm }.Concat(steps).ToArray()))
            {
                // Application.Run blocks until the main window closes while the script drives it,
                // and AssertDone then checks every step ran.
                Application.Run(form);
                script.AssertDone();
            }
        }

        private static Func<bool> CloseLicenceForm(Action seen = null)
        {
            // Answers false while the licence form isn't open, so the step is tried again; once
            // found it reports it, closes it and goes on.
            return () => { Form f = Window("PcscBridgeLicenseForm"); if (f == null) return false; seen?.Invoke(); f.Close(); return true; };
        }

        [Fact]
        public void WithoutLicenceTheLicenceFormIsOfferedAndCancelExits()
        {
            // Simulation is off, yet the licence form is still offered.
            SetSimulateNoLicense(false);
            bool licenceFormShown = false;
            var texts = new List<string>();
            // After the licence form, the message box is answered Cancel and its text recorded,
            // which ends the main window.
            RunMainWindow(CloseLicenceForm(() => licenceFormShown = true), Answer("Cancel", texts));
            Assert.True(licenceFormShown);
            Assert.StartsWith("Retry Cancel", texts.Single());
        }

        [Fact]
        public void OptionsDialogWritesWhatItShowsAndRefusesAMissingLogDirectory()
        {
            string logs = NewFolder("logs");
            var config = new BridgeConfig();
            // Starts from false so the true read back afterwards can only have come from the
            // dialog.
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
                // ShowDialog blocks while the script fills in the dialog, meets the refused
                // directory, corrects it and closes.
                form.ShowDialog();
                script.AssertDone();
            }

            // Only the first "Invalid directory" box had its text recorded; the Mono second box is
            // answered without recording.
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
            // These settings are stored, so they are set back to keep them from reaching later
            // tests.
            read.LogToFile = read.LogToSyslog = read.ServiceEnabled = read.DynamicEnabled = false;

            // With the service installed its box is locked checked, and the dynamic choice is
            // still written.
            using (var form = new PcscBridgeOptionsForm(new BridgeConfig(), true))
            using (var script = new UiScript(
                Do(() => Find<CheckBox>("cbDynamicEnabled").BeginInvoke(new Action(() => Find<CheckBox>("cbDynamicEnabled").Checked = true))),
                Answer("Yes"),
                () => Click("btnClose")))
            {
                // The second argument true is the service-installed case the comment above
                // describes.
                form.ShowDialog();
                script.AssertDone();
            }
            read = new BridgeConfig();
            Assert.True(read.DynamicEnabled);
            // ServiceEnabled was set back to false, and the box shown checked while the service is
            // installed is not written.
            Assert.False(read.ServiceEnabled);
            // Set back like the other stored settings above.
            read.DynamicEnabled = false;
        }

        [Fact]
        public void AnExpanderRedrawnBeforeAnyCollapseKeepsItsContent()
        {
            using (var expander = new PcscBridgeExpanderApp.PcscBridgeExpander())
            {
                expander.Header = new ToolStrip();
                expander.Content = new Panel { Height = 200 };
                // Redraw with no collapse before must size the expander to header height plus the
                // 200-pixel content.
                expander.Redraw();
                Assert.Equal(expander.Header.Height + 200, expander.Height);
            }
        }

        private static Func<bool>[] NetworkManualPage()
        {
            // Shared opening steps: pick the network group's manual choice, go Next, and wait
            // until the server box is visible.
            return new Func<bool>[]
            {
                Do(() => { Find<RadioButton>("rbNetworkGroup").Checked = true; Find<RadioButton>("rbNetworkManual").Checked = true; }),
                () => Click("btnNext"),
                () => Find<TextBox>("eServer") != null && Find<TextBox>("eServer").Visible,
            };
        }

        [Fact]
        public void NetworkManualPageRefusesAnEmptyOrUnresolvableAddress()
        {
            var texts = new List<string>();
            string state = null;
            bool installed = RunWizard(NetworkManualPage().Concat(new[]
            {
                () => Click("btnResolv"),
                Answer("OK", texts),
                Do(() => Find<TextBox>("eServer").Text = "no-such-host.invalid"),
                () => Click("btnResolv"),
                Answer("OK", texts),
                Do(() => state = Find<TextBox>("eAddress").Text + Find<Button>("btnPing").Enabled + Find<Button>("btnNext").Enabled),
                () => Click("btnCancel"),
            }).ToArray());
            // state is the address text followed by both Enabled flags, so an empty address with
            // Ping and Next disabled reads "FalseFalse".
            Assert.False(installed);
            // No address, so neither Ping nor Next.
            Assert.Equal("FalseFalse", state);
            // One box for the empty server and one for the .invalid name, a top-level domain
            // reserved never to resolve.
            Assert.Equal(2, texts.Count);
            Assert.All(texts, t => Assert.Contains("DNS resolution failed", t));
        }

        /// <summary>
        /// Goes through the network manual page with the reader stand-in's address and port, then
        /// installs.
        /// </summary>
        private static bool NetworkManualInstall(int port, List<string> texts)
        {
            // Resolve, ping, set the reader's port instead of the default, test, then Next to the
            // installing page.
            return RunWizard(NetworkManualPage().Concat(new[]
            {
                Do(() => Find<TextBox>("eServer").Text = "127.0.0.1"),
                () => Click("btnResolv"),
                () => Click("btnPing"),
                Do(() => { Find<CheckBox>("cbTcpPortDefault").Checked = false; Find<NumericUpDown>("udTcpPort").Value = port; }),
                () => Click("btnTest"),
                () => Click("btnNext"),
                LeaveWhenInstalled(texts),
            }).ToArray());
        }

        [Fact]
        public void NetworkManualWizardInstallsADriverAndStartsABridgeThatAnswersAnApdu()
        {
            var texts = new List<string>();
            StartReader("--tcp-listen=0", out string line);
            // Port reads the port the reader chose from its first output line.
            int port = Port(line);
            Assert.True(NetworkManualInstall(port, texts));
            Assert.Empty(texts);
            AssertBridged(c => c.LinkType == "TcpClient" && c.Server == "127.0.0.1" && c.TcpPort == port);
        }

        [Fact]
        public void InstallingPageThatFailedSaysSoAndLetsTheUserLeave()
        {
            // The device manager stand-in can't make its state folder under a file, so the
            // driver install fails.
            string file = Path.Combine(Standin, "file");
            // A plain file where the state folder's parent should be: creating a folder under it
            // fails.
            File.WriteAllText(file, "");
            // Set for the whole test process, so the driver install the wizard starts meets this
            // path.
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", Path.Combine(file, "standin"));
            var texts = new List<string>();
            StartReader("--tcp-listen=0", out string line);
            Assert.False(NetworkManualInstall(Port(line), texts));
            // Exactly one message is recorded, and it reports the failed installation.
            Assert.Contains("Bridge installation Failed", texts.Single());
        }

        /// <summary>
        /// Goes through the Expert page with the given choice and test, then installs.
        /// </summary>
        private static void ExpertInstall(Func<bool> choose, Func<bool> test)
        {
            var texts = new List<string>();
            // The recorded texts come from the installing step; install must succeed with none
            // recorded.
            bool installed = RunWizard(true, new List<string>(),
                Do(() => Find<RadioButton>("rbExpert").Checked = true),
                () => Click("btnNext"),
                () => Find<RadioButton>("rbModeTcpServer") != null && Find<RadioButton>("rbModeTcpServer").Visible,
                choose,
                test,
                () => Click("btnNext"),
                LeaveWhenInstalled(texts));
            Assert.Empty(texts);
            Assert.True(installed);
        }

        [Fact]
        public void ExpertWizardBridgesATcpServerAndAPipeClientLink()
        {
            int port = FreePort();
            string pipe = PipeName();
            // In server mode the bridge listens and this reader connects to it; the second reader
            // serves the pipe the client mode will use.
            StartReader("--tcp-connect=" + port, out string _);
            StartReader("--pipe-server=" + pipe, out string _);
            ExpertInstall(
                Do(() =>
                {
                    Find<RadioButton>("rbModeTcpServer").Checked = true;
                    Find<CheckBox>("cbTcpServerDefaultPort").Checked = false;
                    Find<NumericUpDown>("udTcpServerPort").Value = port;
                    Find<RadioButton>("rbTcpServerOpen").Checked = true;
                }),
                () => Click("btnTcpServerTest"));
            // Open: it listens beyond this computer too.
            AssertBridged(c => c.LinkType == "TcpServer" && c.TcpPort == port && c.TcpServerOpen);

            ExpertInstall(
                Do(() => { Find<RadioButton>("rbModePipeClient").Checked = true; Find<TextBox>("ePipeName").Text = pipe; }),
                () => Click("btnPipeTest"));
            // Checked the same way as the first link, but for the pipe client.
            AssertBridged(c => c.LinkType == "PipeClient" && c.PipeName == pipe);
        }

        [Fact]
        public void ClosingTheWizardWhileItsServerProbeWaitsEndsTheProbeQuietly()
        {
            int port = FreePort();
            // Tries to bind the port itself: a SocketException means someone, here the wizard's
            // probe, already holds it.
            Func<bool> listening = () =>
            {
                try { var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port); l.Start(); l.Stop(); return false; }
                catch (System.Net.Sockets.SocketException) { return true; }
            };
            // The wizard is closed during the probe, so RunWizard reports that nothing was
            // installed.
            Assert.False(RunWizard(true, new List<string>(),
                Do(() => Find<RadioButton>("rbExpert").Checked = true),
                () => Click("btnNext"),
                () => Find<RadioButton>("rbModeTcpServer") != null && Find<RadioButton>("rbModeTcpServer").Visible,
                Do(() => { Find<RadioButton>("rbModeTcpServer").Checked = true; Find<CheckBox>("cbTcpServerDefaultPort").Checked = false; Find<NumericUpDown>("udTcpServerPort").Value = port; }),
                // The page's own test only waits for a connection.
                () =>
                {
                    // A background client connects after one second and holds the connection for
                    // two, so the page's test, waiting for a connection, succeeds.
                    new Thread(() => { Thread.Sleep(1000); using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) Thread.Sleep(2000); }).Start();
                    return Click("btnTcpServerTest");
                },
                () => Find<Button>("btnNext").Enabled && Click("btnNext"),
                listening,
                Do(() => Window("WizardAddDevice").Close())));
            // The device comes once the wizard is gone: the probe ends without its page.
            StartReader("--tcp-connect=" + port, out string _);
            // Once the reader connects, the probe left behind by the closed wizard finishes and
            // lets the port go.
            WaitFor(() => !listening(), "probe ended");
        }

        [Fact]
        public void WithSimulatedNoLicenceTheMainWindowListsAnInstanceEvenWithoutItsConfiguration()
        {
            // The expected label text depends on how many drivers existed before this test.
            List<int> before = Instances();
            Assert.True(DriverInstaller.Install(false, "VeldaNix Test", new[] { "Slot" }, out int n));
            SetSimulateNoLicense(true);
            string count = null, header = null;
            try
            {
                RunMainWindow(CloseLicenceForm(), Answer("Retry"),
                    // No static configuration: the one-second refresh still lists the driver.
                    () => (count = Find<Label>("lbInstanceCount").Text).Contains("Bridge driver"),
                    Wait(1500),
                    Do(() => { header = Find<Label>("lbInstanceCount").Text; Window("PcscBridgeConfigForm").Close(); }));
            }
            finally { SetSimulateNoLicense(false); }
            // Singular with no earlier drivers, plural otherwise: with 2 earlier drivers the text
            // is "3 Bridge drivers, 0 running".
            Assert.Equal((before.Count == 0) ? "1 Bridge driver, not running" : string.Format("{0} Bridge drivers, 0 running", before.Count + 1), count);
            // After 1.5 seconds the refresh still shows the same text.
            Assert.Equal(count, header);
        }

        [Fact]
        public void MainWindowStartsStopsAndRemovesAnInstanceThroughPcscBridge()
        {
            StartReader("--tcp-listen=0", out string line);
            List<int> before = Instances();
            Assert.True(DriverInstaller.Install(false, "VeldaNix Remote Reader", new[] { "Contactless" }, out int n));
            var config = BridgeConfig.StaticInstanceConfig.Create(n);
            config.LinkType = "TcpClient";
            config.Server = "127.0.0.1";
            // Written straight to the configuration, so the main window's Start has a link to run.
            config.TcpPort = Port(line);
            SetSimulateNoLicense(true);
            var seen = new List<string>();
            // Builds a step that waits for the expected label text for a running or stopped state
            // and records each match.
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
                RunMainWindow(CloseLicenceForm(), Answer("Retry"),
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
                    Do(() => Window("PcscBridgeConfigForm").Close()));
            }
            finally { SetSimulateNoLicense(false); }
            // One entry for each of the five count steps, in order: stopped, running, stopped,
            // running, stopped.
            Assert.Equal(5, seen.Count);
            // Remove deleted the static configuration along with the driver.
            Assert.Null(BridgeConfig.StaticInstanceConfig.Load(n));
            Assert.DoesNotContain(DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List), d => d.InstanceNumber == n);
        }
    }
}

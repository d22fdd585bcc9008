using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PcscBridgeConfig.Wizards;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Link;
using Xunit;

namespace PcscBridge.Tests
{
    /// <summary>
    /// Bluetooth LE: the reader stand-in advertising as a BLE reader (--ble=ADDRESS) in the air of
    /// the Windows BLE stack stand-in, found by the wizard's BLE page, probed and installed, and
    /// bridged by PcscBridge.exe over its CCID characteristics.
    /// </summary>
    public class BleTests : IDisposable
    {
        static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        const string Select = "00A4040005F0564E5801", SelectAnswer = "6F078405F0564E58019000";
        readonly List<Process> processes = new List<Process>();
        readonly List<int> before;

        public BleTests()
        {
            TestEnv.Init();
            Assert.True(BridgeConfig.Prepare());
            // The driver stand-in's state and the BLE air of this test.
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", TestEnv.NewFolder("ble-standin"));
            before = Instances();
        }

        public void Dispose()
        {
            foreach (var d in DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List).Where(d => !before.Contains(d.InstanceNumber)))
            {
                BridgeEngine.Stop(d.InstanceNumber);
                DriverInstaller.Uninstall(d);
                BridgeConfig.StaticInstanceConfig.Remove(d.InstanceNumber);
            }
            foreach (Process p in processes)
                try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
        }

        static List<int> Instances()
        {
            return DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List).Select(d => d.InstanceNumber).ToList();
        }

        static string NewAddress()
        {
            byte[] b = Guid.NewGuid().ToByteArray();
            return string.Join(":", new[] { 0xC0, b[0], b[1], b[2], b[3], b[4] }.Select(x => x.ToString("X2")));
        }

        Process Start(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            processes.Add(p);
            return p;
        }

        /// <summary>
        /// A BLE reader stand-in, once it advertises.
        /// </summary>
        Process StartReader(string address)
        {
            Process p = Start("mono", Path.Combine(OutDir, "ReaderStandIn.exe") + " --ble=" + address);
            Assert.StartsWith("advertising " + address, p.StandardOutput.ReadLine());
            return p;
        }

        static string Apdu(int instance)
        {
            var p = Process.Start(new ProcessStartInfo(Path.Combine(OutDir, "driver-standin"), $"apdu {instance} 0 {Select} -t 10000") { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 300, "timeout: " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Plays steps against the open windows from a WinForms timer (as ConfigProgramTests
        /// does); a step returns false to be tried again on the next tick.
        /// </summary>
        sealed class UiScript : IDisposable
        {
            readonly Queue<Func<bool>> steps;
            readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            readonly DateTime deadline = DateTime.Now.AddSeconds(90);
            bool busy;
            public bool Done { get { return steps.Count == 0; } }

            public UiScript(params Func<bool>[] steps)
            {
                this.steps = new Queue<Func<bool>>(steps);
                timer.Tick += (s, e) =>
                {
                    if (busy)
                        return;
                    busy = true;
                    try
                    {
                        if (DateTime.Now > deadline)
                        {
                            timer.Stop();
                            foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToArray())
                                f.Dispose();
                            throw new TimeoutException(string.Format("UI script stuck with {0} steps left", this.steps.Count));
                        }
                        else if ((this.steps.Count > 0) && this.steps.Peek()())
                            this.steps.Dequeue();
                    }
                    finally { busy = false; }
                };
                timer.Start();
            }

            public void Dispose() { timer.Stop(); timer.Dispose(); }
        }

        static T Find<T>(string name) where T : Control
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                Control[] found = f.Controls.Find(name, true);
                if (found.Length > 0)
                    return (T)found[0];
            }
            return null;
        }

        static bool Click(string name)
        {
            Button b = Find<Button>(name);
            if ((b == null) || !b.Enabled || !b.Visible)
                return false;
            b.BeginInvoke(new Action(b.PerformClick));
            return true;
        }

        [Fact]
        public void BleWizardListsTheReaderOnceProbesItAndInstallsABridgeThatAnswersAnApdu()
        {
            string address = NewAddress();
            StartReader(address);
            var rows = new List<string>();
            var texts = new List<string>();
            DateTime listed = DateTime.MaxValue;
            DataGridView grid = null;
            Func<string> rowsText = () => string.Join("|", grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(",", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
            bool installed;
            using (var script = new UiScript(
                () => { RadioButton rb = Find<RadioButton>("rbBLE"); if (rb == null) return false; rb.Checked = true; return true; },
                () => Click("btnNext"),
                () => (grid = Find<DataGridView>("dataGridDiscovery")) != null && grid.Visible && grid.Rows.Count > 0,
                // Several adverts later the reader still has one row.
                () => { rows.Add(rowsText()); if (listed == DateTime.MaxValue) listed = DateTime.Now; return DateTime.Now > listed.AddSeconds(3); },
                () => { rows.Add(rowsText()); grid.Rows[0].Selected = true; return Click("btnNext"); },
                // The query page connects, checks the GATT profile, reads the software revision,
                // gets the descriptors, probes, and goes on to the installing page, which ends
                // with Close (or a message box, kept).
                () =>
                {
                    Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                    if (box != null)
                    {
                        texts.Add(string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)));
                        box.Controls.OfType<Button>().First().PerformClick();
                        return false;
                    }
                    Button cancel = Find<Button>("btnCancel");
                    return cancel.Enabled && (cancel.Text == "Close" || texts.Count > 0) && Click("btnCancel");
                }))
            {
                installed = WizardAddDevice.Run(null, new BridgeConfig(), false, new List<string>(), false);
                Assert.True(script.Done);
            }
            Assert.Empty(texts);
            Assert.True(installed);
            Assert.All(rows, r => Assert.Equal("VeldaNix Remote Reader," + address + ",f91c914f-367c-4108-ac3e-3d30cfdd0a1a,-40 dBm,Connectable", r));

            var config = BridgeConfig.StaticInstanceConfig.Enum(false).Single(c => c.LinkType == "BleClient" && c.Server == address);
            int n = config.InstanceNumber;
            WaitFor(() => BridgeEngine.IsRunning(n) && (BridgeConfig.InstanceRuntime.Load(n)?.Connected ?? false), "bridge connected");
            Assert.Equal(SelectAnswer, Apdu(n));
        }

        [Fact]
        public void RunWithABleClientConfigurationCarriesAnApduToTheCardAndBack()
        {
            string address = NewAddress();
            StartReader(address);
            Process install = Start("mono", Path.Combine(OutDir, "PcscBridge.exe") + " driver-install --name \"BLE Reader\" --slots Contactless");
            install.StandardOutput.ReadToEnd();
            install.WaitForExit();
            int n = Instances().Except(before).Single();
            // config-write has no --ble option: the configuration is written as the wizard does.
            var config = BridgeConfig.StaticInstanceConfig.Create(n);
            config.LinkType = "BleClient";
            config.Server = address;

            Process run = Start("mono", Path.Combine(OutDir, "PcscBridge.exe") + $" run --instance={n}");
            WaitFor(() => BridgeEngine.IsRunning(n) && (BridgeConfig.InstanceRuntime.Load(n)?.Connected ?? false), "bridge connected");
            Assert.Equal("BLE client connected to " + address, BridgeConfig.InstanceRuntime.Load(n).LinkDescription);
            Assert.Equal(SelectAnswer, Apdu(n));
            Assert.True(BridgeEngine.Stop(n));
            Assert.True(run.WaitForExit(30000));
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void BleClientFailsAtConnectWithoutAReaderAndSeesTheReaderGo()
        {
            string address = NewAddress();
            Assert.False(new BridgeLink.BleClient(address, null).Connect(1000));
            Assert.False(new BridgeLink.BleClient("not an address", null).Connect(1000));

            Process reader = StartReader(address);
            var link = new BridgeLink.BleClient(address.ToLower(), null);
            bool lost = false;
            link.OnDisconnected = () => lost = true;
            Assert.True(link.Connect(1000));
            Assert.True(link.VerifyGattProfile() && link.ReadSoftwareVersion() && link.GetDescriptors());
            reader.Kill();
            WaitFor(() => lost && !link.IsConnected, "link lost");
            // A reader that no longer advertises can't be reached.
            Thread.Sleep(3500);
            Assert.False(link.Connect(1000));
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PcscBridgeConfig.Wizards;
using VeldaNix.LibCs.Nddu;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using Xunit;

namespace PcscBridge.Tests
{
    /// <summary>
    /// NDDU discovery of network readers: NdduManager and the wizard's automatic network page,
    /// against reader stand-ins that answer lookups on a UDP port of their own.
    /// </summary>
    public class NdduTests
    {
        private static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;

        public NdduTests()
        {
            TestEnv.Init();
            Assert.True(BridgeConfig.Prepare());
        }

        /// <summary>
        /// A reader stand-in serving TCP and answering NDDU lookups, with the ports and MAC it printed.
        /// </summary>
        private sealed class Reader : IDisposable
        {
            private readonly Process process;
            public readonly int TcpPort, NdduPort;
            public readonly string Mac;

            public Reader(string args = "")
            {
                process = Process.Start(new ProcessStartInfo("mono", Path.Combine(OutDir, "ReaderStandIn.exe") + " --tcp-listen=0 --nddu=0 " + args)
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                TcpPort = int.Parse(Regex.Match(process.StandardOutput.ReadLine(), @":(\d+)").Groups[1].Value);
                Match m = Regex.Match(process.StandardOutput.ReadLine(), @":(\d+), MAC (\S+)");
                NdduPort = int.Parse(m.Groups[1].Value);
                Mac = m.Groups[2].Value;
            }

            /// <summary>Points the lookups at this reader.</summary>
            public void LookUpHere()
            {
                new BridgeConfig().NdduLookupAddress = "127.0.0.1:" + NdduPort;
            }

            public void Dispose()
            {
                if (!process.HasExited)
                    process.Kill();
            }
        }

        [Fact]
        public void ManagerSeesTheReaderStandInsReply()
        {
            using (var reader = new Reader("--product=\"Desk Reader\""))
            {
                reader.LookUpHere();
                var seen = new BlockingCollection<NdduDevice>();
                var manager = new NdduManager();
                manager.OnDeviceData = seen.Add;
                manager.Start();
                manager.Lookup();
                NdduDevice d;
                Assert.True(seen.TryTake(out d, 5000));
                manager.Stop();
                manager.Close();
                Assert.Equal(new[] { "VeldaNix Desk Reader", reader.Mac, "127.0.0.1", "RS000001", "PC/SC", reader.TcpPort.ToString() },
                    new[] { d.Type, d.MacAddress, d.Ipv4Address, d.Info, d.Mode, d.Port });
                Assert.True(d.SupportsDhcp);
                Assert.False(d.DhcpEnable);
            }
        }

        [Fact]
        public void LookupsGoToThisMachineUnlessSetOtherwiseAndABadAddressStopsTheStart()
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey rk = root.OpenSubKey(BridgeConfig.RegistryKeyName, true))
                rk.DeleteValue("NdduLookupAddress", false);
            var status = new List<string>();
            var manager = new NdduManager();
            manager.OnLookup = status.Add;
            manager.Start();
            manager.Lookup();
            manager.Stop();
            // Stopped: no more lookups.
            manager.Lookup();
            manager.Close();
            Assert.Equal("lookup sent to 127.0.0.1:3999", status.Single());

            new BridgeConfig().NdduLookupAddress = "reader.example";
            Assert.ThrowsAny<Exception>(() => new NdduManager().Start());
        }

        // The wizard, driven from a WinForms timer while its modal loop runs (as in
        // ConfigProgramTests): each step is tried again until it returns true.
        private static bool RunWizard(List<string> knownInstanceIds, params Func<bool>[] steps)
        {
            var queue = new Queue<Func<bool>>(steps);
            DateTime deadline = DateTime.Now.AddSeconds(60);
            bool installed;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    if (DateTime.Now > deadline)
                    {
                        timer.Stop();
                        foreach (Form f in Enumerable.Reverse(Forms()))
                            f.Dispose();
                        throw new TimeoutException(string.Format("UI script stuck with {0} steps left", queue.Count));
                    }
                    if ((queue.Count > 0) && queue.Peek()())
                        queue.Dequeue();
                };
                timer.Start();
                installed = WizardAddDevice.Run(null, new BridgeConfig(), false, knownInstanceIds, false);
            }
            Assert.Empty(queue);
            return installed;
        }

        private static Form[] Forms()
        {
            return Application.OpenForms.Cast<Form>().ToArray();
        }

        private static T Find<T>(string name) where T : Control
        {
            return Forms().SelectMany(f => f.Controls.Find(name, true)).OfType<T>().FirstOrDefault();
        }

        private static bool Click(string name)
        {
            Button b = Find<Button>(name);
            if ((b == null) || !b.Enabled || !b.Visible)
                return false;
            b.BeginInvoke(new Action(b.PerformClick));
            return true;
        }

        private static Func<bool> ChooseNetworkAuto()
        {
            return () =>
            {
                Find<RadioButton>("rbNetworkGroup").Checked = true;
                Find<RadioButton>("rbNetworkAuto").Checked = true;
                return Click("btnNext");
            };
        }

        /// <summary>
        /// Waits for the reader's row in the discovery grid, keeps its cells, and selects it.
        /// </summary>
        private static Func<bool> SelectRow(string mac, List<string> cells)
        {
            return () =>
            {
                DataGridView grid = Find<DataGridView>("dataGridDiscovery");
                DataGridViewRow row = (grid == null || !grid.Visible) ? null : grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells[1].Value == mac);
                if (row == null)
                    return false;
                grid.CurrentCell = row.Cells[0];
                cells.AddRange(row.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value));
                return true;
            };
        }

        [Fact]
        public void NetworkAutoPageListsTheReaderAndInstallsABridgeThatAnswersAnApdu()
        {
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", TestEnv.NewFolder("standin"));
            var before = DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List).Select(d => d.InstanceNumber).ToList();
            var cells = new List<string>();
            var texts = new List<string>();
            using (var reader = new Reader())
            {
                reader.LookUpHere();
                try
                {
                    bool installed = RunWizard(new List<string>(),
                        ChooseNetworkAuto(),
                        SelectRow(reader.Mac, cells),
                        () => Click("btnNext"),
                        // The query page probes and goes on; the installing page ends with Close.
                        // A message box on the way is kept and closed, and the wizard left.
                        () =>
                        {
                            Form box = Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                            if (box != null)
                            {
                                texts.Add(box.Text);
                                box.Close();
                                return false;
                            }
                            return (Find<Button>("btnCancel").Text == "Close" || texts.Count > 0) && Click("btnCancel");
                        });
                    Assert.Empty(texts);
                    Assert.True(installed);
                    Assert.Equal(new[] { "VeldaNix Remote Reader", reader.Mac, "127.0.0.1 (static)", "RS000001", "Available" }, cells);

                    int n = BridgeConfig.StaticInstanceConfig.Enum(false).Single(c => c.LinkType == "TcpClient" && c.Server == "127.0.0.1" && c.TcpPort == reader.TcpPort).InstanceNumber;
                    for (int i = 0; i < 100 && !(BridgeEngine.IsRunning(n) && (BridgeConfig.InstanceRuntime.Load(n)?.Connected ?? false)); i++)
                        Thread.Sleep(100);
                    var tool = Process.Start(new ProcessStartInfo(Path.Combine(OutDir, "driver-standin"), string.Format("apdu {0} 0 00A4040005F0564E5801 -t 10000", n))
                    { UseShellExecute = false, RedirectStandardOutput = true });
                    Assert.Equal("6F078405F0564E58019000", tool.StandardOutput.ReadToEnd().Trim());
                }
                finally
                {
                    foreach (var d in DriverAccess.EnumDrivers(DriverAccess.AccessModeE.List).Where(d => !before.Contains(d.InstanceNumber)))
                    {
                        BridgeEngine.Stop(d.InstanceNumber);
                        DriverInstaller.Uninstall(d);
                        BridgeConfig.StaticInstanceConfig.Remove(d.InstanceNumber);
                    }
                }
            }
        }

        [Fact]
        public void AReaderAlreadyInstalledOrNotInPcscModeCannotBeChosen()
        {
            var notSupported = new List<string>();
            var installed = new List<string>();
            bool nextForNotSupported = true, nextForInstalled = true;
            using (var rdr = new Reader("--nddu-mode=RDR"))
            using (var pcsc = new Reader())
            {
                rdr.LookUpHere();
                Assert.False(RunWizard(new List<string> { "TcpClient:127.0.0.1:" + pcsc.TcpPort },
                    ChooseNetworkAuto(),
                    SelectRow(rdr.Mac, notSupported),
                    () => { nextForNotSupported = Find<Button>("btnNext").Enabled; return Click("btnPrevious"); },
                    // Back on the page, the lookups go to the other reader.
                    () => { pcsc.LookUpHere(); return Click("btnNext"); },
                    SelectRow(pcsc.Mac, installed),
                    () => { nextForInstalled = Find<Button>("btnNext").Enabled; return Click("btnPrevious"); },
                    () => Click("btnCancel")));
            }
            Assert.Equal("Not supported", notSupported.Last());
            Assert.False(nextForNotSupported);
            Assert.Equal("Already installed", installed.Last());
            Assert.False(nextForInstalled);
        }
    }
}

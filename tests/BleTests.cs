using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Link;
using Xunit;
using static PcscBridge.Tests.TestEnv;
using static PcscBridge.Tests.UiScript;

namespace PcscBridge.Tests
{
    /// <summary>
    /// Bluetooth LE: the reader stand-in advertising as a BLE reader (--ble=ADDRESS) in the air of
    /// the Windows BLE stack stand-in (kept in the test's driver stand-in state folder), found by
    /// the wizard's BLE page, probed and installed, and bridged by PcscBridge.exe over its CCID
    /// characteristics.
    /// </summary>
    public class BleTests : TestBase
    {
        static string NewAddress()
        {
            byte[] b = Guid.NewGuid().ToByteArray();
            return string.Join(":", new[] { 0xC0, b[0], b[1], b[2], b[3], b[4] }.Select(x => x.ToString("X2")));
        }

        /// <summary>
        /// A BLE reader stand-in, once it advertises.
        /// </summary>
        Proc StartReader(string address)
        {
            Proc p = StartReader("--ble=" + address, out string line);
            Assert.StartsWith("advertising " + address, line);
            return p;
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
            bool installed = RunWizard(
                Do(() => Find<RadioButton>("rbBLE").Checked = true),
                () => Click("btnNext"),
                () => (grid = Find<DataGridView>("dataGridDiscovery")) != null && grid.Visible && grid.Rows.Count > 0,
                // Several adverts later the reader still has one row.
                () => { rows.Add(rowsText()); if (listed == DateTime.MaxValue) listed = DateTime.Now; return DateTime.Now > listed.AddSeconds(3); },
                () => { rows.Add(rowsText()); grid.Rows[0].Selected = true; return Click("btnNext"); },
                // The query page connects, checks the GATT profile, reads the software revision,
                // gets the descriptors, probes, and goes on to the installing page.
                LeaveWhenInstalled(texts));
            Assert.Empty(texts);
            Assert.True(installed);
            Assert.All(rows, r => Assert.Equal("VeldaNix Remote Reader," + address + ",f91c914f-367c-4108-ac3e-3d30cfdd0a1a,-40 dBm,Connectable", r));

            int n = BridgeConfig.StaticInstanceConfig.Enum(false).Single(c => c.LinkType == "BleClient" && c.Server == address).InstanceNumber;
            WaitFor(() => Bridged(n), "bridge connected");
            Assert.Equal(SelectAnswer, Apdu(n));
        }

        [Fact]
        public void RunWithABleClientConfigurationCarriesAnApduToTheCardAndBack()
        {
            string address = NewAddress();
            StartReader(address);
            List<int> before = Instances();
            Assert.Equal(0, Run("mono", Exe("PcscBridge.exe") + " driver-install --name \"BLE Reader\" --slots Contactless", out string _));
            int n = Instances().Except(before).Single();
            // config-write has no --ble option: the configuration is written as the wizard does.
            var config = BridgeConfig.StaticInstanceConfig.Create(n);
            config.LinkType = "BleClient";
            config.Server = address;

            Proc run = Start("mono", Exe("PcscBridge.exe") + $" run --instance={n}");
            WaitFor(() => Bridged(n), "bridge connected");
            Assert.Equal("BLE client connected to " + address, BridgeConfig.InstanceRuntime.Load(n).LinkDescription);
            Assert.Equal(SelectAnswer, Apdu(n));
            Assert.True(BridgeEngine.Stop(n));
            Assert.True(run.Process.WaitForExit(30000));
            Assert.Equal(0, run.Process.ExitCode);
        }

        [Fact]
        public void BleClientFailsAtConnectWithoutAReaderAndSeesTheReaderGo()
        {
            string address = NewAddress();
            Assert.False(new BridgeLink.BleClient(address, null).Connect(1000));
            Assert.False(new BridgeLink.BleClient("not an address", null).Connect(1000));

            Proc reader = StartReader(address);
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

/*
 * Tests NDDU discovery of network readers. The tests start reader processes whose TCP and NDDU
 * ports are chosen by the system, read back the ports and MAC address the processes print, and
 * store an NDDU lookup address in BridgeConfig pointing at one reader. NdduManager is checked for
 * the device data it reports, for its default lookup target, and for refusing a bad address at
 * Start. UiScript steps drive the configuration wizard's automatic network page, so the wizard
 * installs a bridge that forwards an APDU, or refuses readers that are already known or not in
 * PC/SC mode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using VeldaNix.LibCs.Nddu;
using VeldaNix.PCSC.Bridge.Config;
using Xunit;
using static PcscBridge.Tests.TestEnv;
using static PcscBridge.Tests.UiScript;

namespace PcscBridge.Tests
{
    /// <summary>
    /// NDDU discovery of network readers: NdduManager and the wizard's automatic network page,
    /// against reader stand-ins that answer lookups on a UDP port of their own.
    /// </summary>
    public class NdduTests : TestBase
    {
        /// <summary>
        /// A reader stand-in serving TCP and answering NDDU lookups, with the ports and MAC it printed.
        /// </summary>
        private sealed class Reader
        {
            /// <summary>
            /// Both ports are read from the reader process's output, because each process is
            /// started with port 0.
            /// </summary>
            public readonly int TcpPort, NdduPort;
            public readonly string Mac;

            public Reader(Proc process)
            {
                // The first printed line carries the TCP listening port.
                TcpPort = Port(process.WaitLine(""));
                // A line containing ", MAC " holds the NDDU port as the digits after a colon and
                // the MAC as the next token without spaces.
                Match m = Regex.Match(process.WaitLine(", MAC "), @":(\d+), MAC (\S+)");
                NdduPort = int.Parse(m.Groups[1].Value);
                Mac = m.Groups[2].Value;
            }

            /// <summary>Points the lookups at this reader.</summary>
            public void LookUpHere()
            {
                // The address is stored through a new BridgeConfig, and NdduManager reads it there
                // at Start.
                new BridgeConfig().NdduLookupAddress = "127.0.0.1:" + NdduPort;
            }
        }

        private Reader StartReader(string args = "")
        {
            // Port 0 for both TCP and NDDU lets the system pick free ports; extra arguments are
            // appended after these.
            return new Reader(StartReader("--tcp-listen=0 --nddu=0 " + args, out string _));
        }

        [Fact]
        public void ManagerSeesTheReaderStandInsReply()
        {
            Reader reader = StartReader("--product=\"Desk Reader\"");
            reader.LookUpHere();
            var seen = new BlockingCollection<NdduDevice>();
            var manager = new NdduManager();
            // The callback adds each device, so TryTake below blocks until a reply arrives or 5
            // seconds pass.
            manager.OnDeviceData = seen.Add;
            manager.Start();
            manager.Lookup();
            NdduDevice d;
            Assert.True(seen.TryTake(out d, 5000));
            manager.Stop();
            manager.Close();
            // Type joins the prefix with the --product value; the TCP port must be the one the
            // process printed.
            Assert.Equal(new[] { "VeldaNix Desk Reader", reader.Mac, "127.0.0.1", "RS000001", "PC/SC", reader.TcpPort.ToString() },
                new[] { d.Type, d.MacAddress, d.Ipv4Address, d.Info, d.Mode, d.Port });
            Assert.True(d.SupportsDhcp);
            Assert.False(d.DhcpEnable);
        }

        [Fact]
        public void LookupsGoToThisMachineUnlessSetOtherwiseAndABadAddressStopsTheStart()
        {
            // Without the stored value the manager uses its default lookup target; false keeps
            // DeleteValue from throwing when the value is missing.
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

            // A name without a port number can't be used as a lookup address, so Start throws.
            new BridgeConfig().NdduLookupAddress = "reader.example";
            Assert.ThrowsAny<Exception>(() => new NdduManager().Start());
        }

        private static Func<bool> ChooseNetworkAuto()
        {
            return () =>
            {
                // The group choice is set before the automatic choice, then Next moves on.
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
                // Column 1 holds the MAC. While the grid is missing or hidden, the step returns
                // false, which is how it waits for the row.
                DataGridViewRow row = (grid == null || !grid.Visible) ? null : grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells[1].Value == mac);
                if (row == null)
                    return false;
                // Setting the current cell selects the row that Next then acts on.
                grid.CurrentCell = row.Cells[0];
                // All cells of the row are copied as strings for checks made after the wizard
                // ends.
                cells.AddRange(row.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value));
                return true;
            };
        }

        [Fact]
        public void NetworkAutoPageListsTheReaderAndInstallsABridgeThatAnswersAnApdu()
        {
            var cells = new List<string>();
            var texts = new List<string>();
            Reader reader = StartReader();
            reader.LookUpHere();
            // A known reader whose address merely begins with this one's is another reader.
            bool installed = RunWizard(false, new List<string> { "TcpClient:127.0.0.10:" + reader.TcpPort },
                ChooseNetworkAuto(),
                SelectRow(reader.Mac, cells),
                () => Click("btnNext"),
                // The query page probes and goes on; the installing page ends with Close.
                LeaveWhenInstalled(texts));
            Assert.Empty(texts);
            Assert.True(installed);
            // The cells as the grid shows them: type, MAC, address with its mode, info, and
            // status.
            Assert.Equal(new[] { "VeldaNix Remote Reader", reader.Mac, "127.0.0.1 (static)", "RS000001", "Available" }, cells);

            // Finds the instance the wizard created by its link type, server and port; Single
            // fails if there are none or more than one.
            int n = BridgeConfig.StaticInstanceConfig.Enum(false).Single(c => c.LinkType == "TcpClient" && c.Server == "127.0.0.1" && c.TcpPort == reader.TcpPort).InstanceNumber;
            // The APDU can only be sent once the bridge of instance n is connected.
            WaitFor(() => Bridged(n), "bridge connected");
            Assert.Equal(SelectAnswer, Apdu(n));
        }

        [Fact]
        public void AReaderAlreadyInstalledOrNotInPcscModeCannotBeChosen()
        {
            var notSupported = new List<string>();
            var installed = new List<string>();
            bool nextForNotSupported = true, nextForInstalled = true;
            // One reader runs in RDR mode; the other is listed in the known readers passed to
            // RunWizard.
            Reader rdr = StartReader("--nddu-mode=RDR");
            Reader pcsc = StartReader();
            rdr.LookUpHere();
            // The wizard ends with Cancel, so RunWizard returns false.
            Assert.False(RunWizard(false, new List<string> { "TcpClient:127.0.0.1:" + pcsc.TcpPort },
                ChooseNetworkAuto(),
                SelectRow(rdr.Mac, notSupported),
                () => { nextForNotSupported = Find<Button>("btnNext").Enabled; return Click("btnPrevious"); },
                // Back on the page, the lookups go to the other reader.
                () => { pcsc.LookUpHere(); return Click("btnNext"); },
                SelectRow(pcsc.Mac, installed),
                // Cancel on this page ends the wizard.
                () => { nextForInstalled = Find<Button>("btnNext").Enabled; return Click("btnCancel"); }));
            // The last cell is the status column; Next stays disabled for a reader that can't be
            // chosen.
            Assert.Equal("Not supported", notSupported.Last());
            Assert.False(nextForNotSupported);
            Assert.Equal("Already installed", installed.Last());
            Assert.False(nextForInstalled);
        }
    }
}

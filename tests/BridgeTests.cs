/*
 * Runs BridgeEngine, BridgeEngineDynamic and the BridgeLink classes inside the test process
 * against reader processes started by StartReader, and checks the results through the instance
 * runtime record, the driver-side tool and APDUs sent with Apdu. Each test starts a reader with
 * the link options it needs, then either probes a link directly or hands it to an engine.
 * Connecting is asynchronous, so tests poll with WaitFor until the runtime record says connected
 * before sending commands. Engine tests that install a driver instance first end with Stop
 * followed by Ends, so the engine thread is joined before the test returns.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Driver;
using VeldaNix.PCSC.Bridge.Link;
using Xunit;
using static PcscBridge.Tests.TestEnv;
using static VeldaNix.PCSC.Bridge.BridgeEngine;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The bridge engine and its links, against the reader stand-in (out/ReaderStandIn.exe).
    /// </summary>
    public class BridgeTests : TestBase
    {
        /// <summary>
        /// The lines the bridge wrote on the control channel of the instance so far.
        /// </summary>
        static string[] Control(int instance)
        {
            // Keeps only the lines that don't start with "slot", in the order the bridge wrote
            // them; an empty output still gives one empty string, because Trim then Split on ""
            // yields [""], which doesn't start with "slot".
            Run(Exe("driver-standin"), $"control {instance}", out string output);
            return System.Array.FindAll(output.Trim().Split('\n'), l => !l.StartsWith("slot"));
        }

        static bool Connected(int instance)
        {
            // Load gives null once the runtime record is removed, which happens after Stop as the
            // lost-link test asserts, so null counts as not connected instead of throwing.
            var runtime = BridgeConfig.InstanceRuntime.Load(instance);
            return (runtime != null) && runtime.Connected;
        }

        static void Ends(BridgeEngine bridge)
        {
            // Join runs on a pool task so an engine that never ends fails the assertion after 10
            // seconds instead of hanging the whole run.
            Assert.True(System.Threading.Tasks.Task.Run(() => bridge.Join()).Wait(10000));
        }

        Proc StartReader(string args)
        {
            // The reader's first output line is dropped; these tests choose the port or pipe name
            // themselves, so they don't need what it reports.
            return StartReader(args, out string _);
        }

        [Fact]
        public void ProbeDeviceOverTcpClientReportsStepsAndMetaData()
        {
            int port = FreePort();
            // The vendor, product, serial and slot list given here are what the probe has to
            // return in DeviceMetaData below.
            StartReader($"--tcp-listen={port} --vendor=ACME --product=\"Test Reader\" --serial=SN42 --slots=Contactless,Contact");

            var steps = new List<ProbeProgressStep>();
            var link = new BridgeLink.TcpClient("127.0.0.1", port);
            Assert.True(link.Connect(1000));
            Assert.Equal("TcpClient:127.0.0.1:" + port, link.GetConnectionId());
            // A callback that always answers true lets every step run; each step is recorded so
            // the exact sequence can be compared.
            Assert.True(ProbeDevice(link, out DeviceMetaData meta, s => { steps.Add(s); return true; }));

            Assert.Equal(new[] { ProbeProgressStep.Handshake, ProbeProgressStep.ReadDescriptors, ProbeProgressStep.VerifyDescriptors,
                ProbeProgressStep.ReadMetaData, ProbeProgressStep.SetConfiguration, ProbeProgressStep.Success }, steps.ToArray());
            Assert.Equal("ACME", meta.VendorName);
            Assert.Equal("Test Reader", meta.ProductName);
            Assert.Equal("SN42", meta.SerialNumber);
            // No firmware version is passed on the reader's command line, so "1.00" is whatever
            // the reader reports by default.
            Assert.Equal("1.00", meta.FirmwareVersion);
            Assert.Equal(2, meta.SlotCount);
            Assert.Equal(new[] { "Contactless", "Contact" }, meta.SlotNames);

            // The probe releases the device, so the bridge can take it next once the reader has
            // seen the host leave; a callback that answers false stops the probe.
            WaitFor(() => link.Connect(1000), "connected again", 10);
            // The callback answers true only for steps ordered before ReadMetaData, so Handshake
            // through VerifyDescriptors go on, ReadMetaData is refused, ProbeDevice returns false,
            // and the link is left disconnected.
            Assert.False(ProbeDevice(link, out meta, s => s < ProbeProgressStep.ReadMetaData));
            Assert.False(link.IsConnected);
        }

        [Fact]
        public void EngineCarriesApdusAndSlotChangesOverTcpAndSurvivesALostLink()
        {
            // Its instance number names the reader below and is the key for DriverInterface,
            // Control, Apdu and every runtime lookup in this test.
            Assert.True(DriverInstaller.Install(false, "Bridge Reader", new[] { "Contactless" }, out int instance));
            int port = FreePort();
            Proc reader = StartReader($"--tcp-listen={port}");
            // Reader name is driver name, slot and instance number, for instance 3 giving "Bridge
            // Reader Contactless 3".
            var bridge = new BridgeEngine(new BridgeLink.TcpClient("127.0.0.1", port), new List<string> { "Bridge Reader Contactless " + instance },
                new DriverInterface(instance), false, null);
            Assert.True(bridge.Start());
            WaitFor(() => Connected(instance), "connected", 10);

            var runtime = BridgeConfig.InstanceRuntime.Load(instance);
            Assert.Equal("TcpClient:127.0.0.1:" + port, runtime.ConnectionId);
            Assert.Equal("TcpClient", runtime.LinkType);
            // The fourth constructor argument is false here and true in the pipe test, whose
            // runtime record then reads Service true.
            Assert.False(runtime.Dynamic || runtime.Service);
            // The engine runs in this process, so the recorded process id is the test's own.
            Assert.Equal(Process.GetCurrentProcess().Id, runtime.ProcessId);
            Assert.True(IsRunning(instance));

            // SELECT of the card's application, answered by the card with its FCI
            Assert.Equal("6F078405F0564E58019000", Apdu(instance, "00A4040005F0564E5801"));
            // Written to the reader's input: slot 0 loses its card, which must show up as two new
            // control lines.
            reader.Send("remove 0");
            WaitFor(() => Control(instance).Length == 2, "slot change", 10);
            Assert.Equal(new[] { "5003", "5002" }, Control(instance));

            // Link lost: all cards absent, disconnected, commands answered "no card" by the bridge
            reader.Kill();
            WaitFor(() => !Connected(instance), "disconnected", 10);
            // After the two slot-change lines, the third line is what the bridge writes when the
            // link drops.
            Assert.Equal("5000", Control(instance)[2]);
            // Without a link the bridge answers by itself, so Apdu returns code 4 instead of a
            // card answer.
            Assert.Equal(4, Apdu(instance, out string _, 10000, "00A4040000"));

            // The reader is back: the bridge connects again, until it is told to stop.
            StartReader($"--tcp-listen={port}");
            WaitFor(() => Connected(instance), "connected", 10);
            Assert.True(Stop(instance));
            Ends(bridge);
            Assert.False(IsRunning(instance));
            // A stopped engine removes its runtime record.
            Assert.Null(BridgeConfig.InstanceRuntime.Load(instance));
        }

        [Fact]
        public void EngineOverAPipeIsSuspendedResumedAndStoppedFromOutside()
        {
            Assert.True(DriverInstaller.Install(false, "Bridge Reader", new[] { "Contactless" }, out int instance));
            string pipe = PipeName();
            Proc reader = StartReader($"--pipe-client={pipe}");
            // The engine owns the pipe server and the reader connects as its client; no reader
            // names are given.
            var bridge = new BridgeEngine(new BridgeLink.PipeServer(pipe, null), null, new DriverInterface(instance), true, null);
            Assert.True(bridge.Start());
            WaitFor(() => Connected(instance), "connected", 10);
            Assert.Equal("PipeServer:" + pipe, BridgeConfig.InstanceRuntime.Load(instance).ConnectionId);
            Assert.True(BridgeConfig.InstanceRuntime.Load(instance).Service);

            // The card answers this command with a bare status word, which proves the command
            // crossed the pipe and came back.
            Assert.Equal("6D00", Apdu(instance, "00CA000000"));

            // Suspend drops the link, as the reader's "disconnected" line shows, but the engine
            // keeps running until Resume reconnects it.
            Assert.True(Suspend(instance));
            WaitFor(() => !Connected(instance), "disconnected", 10);
            Assert.NotNull(reader.WaitLine("disconnected"));
            Assert.True(IsRunning(instance));
            Assert.True(Resume(instance));
            WaitFor(() => Connected(instance), "connected", 10);

            Assert.True(Stop(instance));
            Ends(bridge);
            Assert.False(IsRunning(instance));
            // A second Stop on an instance that no longer runs answers false.
            Assert.False(Stop(instance));
        }

        [Fact]
        public void DynamicEngineInstallsTheReadersDriverWhileTheDeviceIsThere()
        {
            int port = FreePort();
            Proc reader = StartReader($"--tcp-listen={port} --vendor=ACME --product=Pad --slots=Contact,Contactless,SAM");
            // Only a link is given: the dynamic engine installs a driver itself once the device is
            // connected.
            var bridge = new BridgeEngineDynamic(new BridgeLink.TcpClient("127.0.0.1", port));
            Assert.True(bridge.Start());
            WaitFor(() => DriverAccess.EnumDrivers().Count == 1, "driver installed", 10);
            DriverAccess.DriverInfo driver = DriverAccess.EnumDrivers()[0];
            Assert.True(driver.Parameters.Dynamic);
            // The reader reports three slots but only the first two become reader names, each made
            // of vendor, product and slot.
            Assert.Equal(new[] { "ACME Pad Contact", "ACME Pad Contactless" }, driver.Parameters.ReaderNames);
            WaitFor(() => Connected(driver.InstanceNumber), "connected", 10);
            Assert.True(BridgeConfig.InstanceRuntime.Load(driver.InstanceNumber).Dynamic);
            Assert.EndsWith("9000", Apdu(driver.InstanceNumber, "0084000008"));

            // The device goes: its reader goes with it.
            reader.Kill();
            // Both the driver and the runtime record must be gone before the engine is told to
            // end.
            WaitFor(() => (DriverAccess.EnumDrivers().Count == 0) && (BridgeConfig.InstanceRuntime.Load(driver.InstanceNumber) == null), "driver removed", 10);
            // An auto stop after 1 ms ends the engine right away so Ends can join it.
            bridge.SetAutoStopAfter(1);
            Ends(bridge);
        }

        [Fact]
        public void RunEndsOnAutoStopAndFailsWithoutALink()
        {
            // No reader: the engine keeps trying to connect until the demo stop ends it.
            var bridge = new BridgeEngineDynamic(new BridgeLink.TcpClient("127.0.0.1", FreePort()));
            // Run blocks until this 1500 ms stop; the accepted range of 1400 to 8000 ms leaves
            // room for scheduling and the current connect attempt.
            bridge.SetAutoStopAfter(1500);
            var watch = Stopwatch.StartNew();
            Assert.True(bridge.Run());
            Assert.InRange(watch.ElapsedMilliseconds, 1400, 8000);

            // A null link makes Run fail at once.
            Assert.False(new BridgeEngineDynamic(null).Run());
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            try
            {
                // The listener above already holds the port, so a TcpServer link on that port
                // can't bind and Run answers false.
                Assert.False(new BridgeEngineDynamic(new BridgeLink.TcpServer(((IPEndPoint)busy.LocalEndpoint).Port, false, null)).Run());
            }
            finally
            {
                busy.Stop();
            }
        }

        [Fact]
        public void ConnectFailsOnAWrongPeer()
        {
            // Nothing listening.
            Assert.False(new BridgeLink.TcpClient("127.0.0.1", FreePort()).Connect(1000));
            // Nothing serves this fresh pipe name, so the client fails within its 500 ms.
            Assert.False(new BridgeLink.PipeClient(PipeName(), null).Connect(500));

            // A peer that does not speak the protocol.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                // The listener accepts the TCP connection but never answers, so Connect fails
                // within 1000 ms.
                Assert.False(new BridgeLink.TcpClient(IPAddress.Loopback, ((IPEndPoint)silent.LocalEndpoint).Port, null).Connect(1000));
            }
            finally
            {
                silent.Stop();
            }

            // A reader that already serves another host refuses the second.
            int port = FreePort();
            StartReader($"--tcp-listen={port}");
            var first = new BridgeLink.TcpClient("127.0.0.1", port);
            Assert.True(first.Connect(1000));
            // The reader already serves the first client, so a second one on the same port is
            // refused.
            Assert.False(new BridgeLink.TcpClient("127.0.0.1", port).Connect(1000));
            first.Disconnect();
        }
    }
}

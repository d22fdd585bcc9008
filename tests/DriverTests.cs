using System;
using System.Collections.Concurrent;
using System.IO;
using VeldaNix.PCSC.Bridge.Driver;
using Xunit;
using static PcscBridge.Tests.TestEnv;

namespace PcscBridge.Tests
{
    /// <summary>
    /// The driver layer on the stand-in for the Windows device stack (stubs/DriverStandIn), each
    /// test with a state folder of its own.
    /// </summary>
    public class DriverTests : TestBase
    {
        [Fact]
        public void InstalledReaderIsListedWithItsParametersAndUninstalled()
        {
            Assert.True(DriverInstaller.Install(false, "Test Reader", new[] { "Contact", "Contactless" }, out int first));
            Assert.True(DriverInstaller.Install(true, "Other Reader", new[] { "Slot" }, out int second));
            Assert.Equal(first + 1, second);

            DriverAccess.DriverInfo driver = DriverAccess.GetDriver(first);
            Assert.NotNull(driver);
            Assert.Equal(string.Format(@"root\veldanixccid{0:00}", first + 1), driver.DriverId);
            Assert.Equal(DriverConstants.GetDriverInstanceName(first), driver.InstanceName);
            Assert.Contains("VeldaNix ", driver.DriverName);
            Assert.EndsWith(".inf", driver.InfFileName);
            Assert.False(driver.Parameters.Dynamic);
            Assert.Equal(new[] { "Test Reader Contact", "Test Reader Contactless" }, driver.Parameters.ReaderNames);
            // two data channels and the control channel, all of this instance
            Assert.Equal(3, driver.PathNames.Count);
            Assert.All(driver.PathNames, p => Assert.Contains(driver.InstanceName, p.ToUpper().Replace("\\", "#")));
            Assert.True(DriverAccess.GetDriver(second, DriverAccess.AccessModeE.Query).Parameters.Dynamic);

            Assert.True(DriverInstaller.Uninstall(driver));
            Assert.Null(DriverAccess.GetDriver(first));
            Assert.Null(DriverParameters.Load(first));
            Assert.NotNull(DriverAccess.GetDriver(second));

            // The freed number is the one the next install gets.
            Assert.True(DriverInstaller.Install(false, "Third Reader", new[] { "Slot" }, out int third));
            Assert.Equal(first, third);
        }

        [Fact]
        public void FailedInstallReportsTheErrorAndRemovesTheParameters()
        {
            // The device manager can't keep its devices under a file.
            string file = Path.Combine(Standin, "file");
            File.WriteAllText(file, "");
            Environment.SetEnvironmentVariable("PCSC_STANDIN_DIR", Path.Combine(file, "state"));

            Assert.False(DriverInstaller.Install(false, "Test Reader", new[] { "Slot" }, out int instance));
            Assert.Equal(259u /* ERROR_NO_MORE_ITEMS from SetupDiCreateDeviceInfo */, DriverInstaller.LastError);
            Assert.Null(DriverParameters.Load(instance));
            Assert.Empty(DriverAccess.EnumDrivers());
        }

        [Fact]
        public void ApduOfAnApplicationReachesTheBridgeAndTheAnswerReturns()
        {
            Assert.True(DriverInstaller.Install(false, "Test Reader", new[] { "A", "B" }, out int instance));
            Assert.False(new DriverInterface(instance + 1).Open());

            var driver = new DriverInterface(instance);
            var received = new BlockingCollection<Tuple<byte, byte[]>>();
            bool disconnected = false;
            driver.OnRecv = (slot, buffer) => received.Add(Tuple.Create(slot, buffer));
            driver.OnDisconnect = () => disconnected = true;
            Assert.True(driver.Open());
            Assert.Equal(2, driver.SlotCount);

            // The driver-side tool plays a PC/SC application.
            Proc tool = Start(Exe("driver-standin"), string.Format("apdu {0} 1 00A4040000", instance));
            // power on, then the APDU, each answered by the bridge on the same slot
            Assert.True(received.TryTake(out var command, 10000));
            Assert.Equal(1, command.Item1);
            Assert.Equal(0x62, command.Item2[0]);
            Assert.True(driver.DataLinks[1].SendToDriver(new byte[] { 0x80, 2, 0, 0, 0, 1, command.Item2[6], 0, 0, 0, 0x3B, 0x00 }));
            Assert.True(received.TryTake(out command, 10000));
            Assert.Equal(1, command.Item1);
            Assert.Equal(new byte[] { 0x6F, 5, 0, 0, 0, 1, command.Item2[6], 0, 0, 0, 0x00, 0xA4, 0x04, 0x00, 0x00 }, command.Item2);
            Assert.True(driver.DataLinks[1].SendToDriver(new byte[] { 0x80, 2, 0, 0, 0, 1, command.Item2[6], 0, 0, 0, 0x90, 0x00 }));
            Assert.Equal(0, tool.Finish(out string output));
            Assert.Equal("9000", output.Trim());

            // what the bridge writes on the control channel: card present in slot 0 (and changed)
            Assert.True(driver.ControlLink.SendToDriver(new byte[] { 0x50, 0x03 }));
            Assert.Equal(0, Run(Exe("driver-standin"), string.Format("control {0} -t 5000", instance), out output));
            Assert.Contains("5003", output);
            Run(Exe("driver-standin"), "readers", out string readers);
            Assert.Equal(new[] { "Test Reader A " + instance, "Test Reader B " + instance }, readers.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));

            // The driver going away is the disconnection of the driver interface.
            Assert.True(DriverInstaller.Uninstall(DriverAccess.GetDriver(instance)));
            WaitFor(() => disconnected, "driver interface disconnected", 5);
        }
    }
}

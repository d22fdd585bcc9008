/*
 * Tests how BridgeConfig stores link settings for each instance and how the licence check treats
 * made-up licence strings. Static instance configurations are keyed by number and dynamic ones by
 * name. Each is created, changed through its properties, loaded back, enumerated and removed. The
 * constructor must run before any BridgeConfig call: it sets up the test environment and requires
 * BridgeConfig.Prepare to succeed.
 */
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using Xunit;

namespace PcscBridge.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so this setup runs before every
        /// test, and a false Prepare fails that test here.
        /// </summary>
        public ConfigTests()
        {
            TestEnv.Init();
            Assert.True(BridgeConfig.Prepare());
        }

        [Fact]
        public void InstanceConfigurationsAreWrittenListedAndRemoved()
        {
            var s = BridgeConfig.StaticInstanceConfig.Create(7);
            s.LinkType = "TcpClient";
            s.Server = "127.0.0.1";
            s.TcpPort = 4001;
            var d = BridgeConfig.DynamicInstanceConfig.Create("Reader One");
            d.LinkType = "PipeClient";
            d.PipeName = "bridge";
            // Instance 8 is created and left without settings, for the enumeration checks below.
            BridgeConfig.StaticInstanceConfig.Create(8);

            var s2 = BridgeConfig.StaticInstanceConfig.Load(7);
            Assert.Equal("TcpClient", s2.LinkType);
            Assert.Equal(4001, s2.TcpPort);
            // The default instance id joins link type, server and port with colons.
            Assert.Equal("TcpClient:127.0.0.1:4001", s2.GetDefaultInstanceId());
            // Equality shows that the loaded object matches the one that was written.
            Assert.Equal(s, s2);
            // The lower-case name still finds "Reader One", so lookup by name ignores case.
            var d2 = BridgeConfig.DynamicInstanceConfig.Load("reader one");
            Assert.Equal("Reader One", d2.InstanceName);
            Assert.Equal("bridge", d2.PipeName);

            // The configuration of instance 8 has no link type yet.
            Assert.Equal(new[] { 7 }, BridgeConfig.StaticInstanceConfig.Enum(false).ConvertAll(c => c.InstanceNumber));
            // Enum(true) also returns configurations without a link type, so both 7 and 8 count
            // here.
            Assert.Equal(2, BridgeConfig.StaticInstanceConfig.Enum(true).Count);
            Assert.Single(BridgeConfig.DynamicInstanceConfig.Enum(false));

            BridgeConfig.StaticInstanceConfig.Remove(7);
            BridgeConfig.StaticInstanceConfig.Remove(8);
            BridgeConfig.DynamicInstanceConfig.Remove("Reader One");
            // After removal Load returns null, not an empty configuration.
            Assert.Null(BridgeConfig.StaticInstanceConfig.Load(7));
            Assert.Null(BridgeConfig.DynamicInstanceConfig.Load("Reader One"));
            Assert.Empty(BridgeConfig.StaticInstanceConfig.Enum(true));
        }

        [Fact]
        public void MadeUpLicenceIsRefused()
        {
            var config = new BridgeConfig();
            string message;
            config.LicenceString = "";
            // An empty licence string in the configuration gives NoLicense, not Invalid.
            Assert.Equal(License.VerifyE.NoLicense, License.Verify(config, out message));

            string payload = "machine=" + License.ReadMachineId() + ";type=full";
            // The payload and a signature of zero bytes are joined by a bar and Base64-encoded as
            // a whole, the same shape as a licence string.
            string forged = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload + "|" + System.Convert.ToBase64String(new byte[256])));
            // The string decodes, but the signature doesn't match, so the result is Invalid rather
            // than InvalidString.
            Assert.Equal(License.VerifyE.Invalid, License.Verify(forged, out message));
            config.LicenceString = forged;
            Assert.Equal(License.VerifyE.Invalid, License.Verify(config, out message));

            Assert.Equal(License.VerifyE.InvalidString, License.Verify("not a licence", out message));
            config.LicenceString = "not a licence";
            // The same undecodable text gives Invalid when it is read from the configuration,
            // while the raw string gave InvalidString.
            Assert.Equal(License.VerifyE.Invalid, License.Verify(config, out message));
            // Empties the stored licence again, so other tests don't see it.
            config.LicenceString = "";
        }
    }
}

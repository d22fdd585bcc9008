using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VeldaNix.PCSC.Bridge.Config;

namespace VeldaNix.LibCs.Nddu
{
    /// <summary>
    /// NDDU discovery of the network devices (UDP port 3999): Start opens the socket, each Lookup
    /// sends one lookup, and every device reply raises OnDeviceData, on the receiving thread,
    /// repeats included.
    ///
    /// Wire format: one UTF-8 text per datagram, lines separated by "\n".
    /// - Lookup, sent to BridgeConfig.NdduLookupAddress ("address[:port]", port 3999 when not
    ///   given):
    ///     NDDU LOOKUP
    /// - Reply of a device, sent back to the address and port the lookup came from:
    ///     NDDU DEVICE
    ///   then one "Key=Value" line per field: Type, MAC, IPv4, DHCP ("none": no DHCP client,
    ///   "static": DHCP off, "dhcp": address from DHCP), Info, Mode ("PC/SC", "CCID" or another
    ///   mode of the device), Port (the TCP port it serves the bridge on; empty means 3999).
    ///   A missing key leaves its field unset; an unknown one is skipped.
    /// As replies come back to the socket that sent the lookup, the manager binds any free local
    /// port (on the loopback when the lookup address is there), so several managers on one
    /// machine do not meet.
    /// </summary>
    public class NdduManager
    {
        public const int Port = 3999;

        public delegate void OnDeviceDataCallback(NdduDevice device);
        public delegate void OnLookupCallback(string info);

        public OnDeviceDataCallback OnDeviceData;
        /// <summary>Lookup status: where each lookup went, or why it could not be sent.</summary>
        public OnLookupCallback OnLookup;

        private static Logger logger = new Logger(typeof(NdduManager).FullName);

        private volatile bool running;
        private volatile UdpClient client;
        private IPEndPoint destination;

        public NdduManager()
        {
        }

        /// <summary>
        /// Reads the lookup address and opens the socket, the first time; throws when the address
        /// is not valid or no socket can be bound.
        /// </summary>
        public void Start()
        {
            if (client == null)
            {
                string address = new BridgeConfig().NdduLookupAddress;
                int colon = address.LastIndexOf(':');
                destination = (colon < 0) ? new IPEndPoint(IPAddress.Parse(address), Port)
                    : new IPEndPoint(IPAddress.Parse(address.Substring(0, colon)), int.Parse(address.Substring(colon + 1)));
                UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.IsLoopback(destination.Address) ? IPAddress.Loopback : IPAddress.Any, 0));
                udp.EnableBroadcast = true;
                client = udp;
                Thread thread = new Thread(() => Receive(udp));
                thread.IsBackground = true;
                thread.Start();
            }
            running = true;
        }

        /// <summary>
        /// Replies that come in after Stop are dropped.
        /// </summary>
        public void Stop()
        {
            running = false;
        }

        public void Close()
        {
            UdpClient udp = client;
            client = null;
            if (udp != null)
            {
                udp.Close();
            }
        }

        public void Lookup()
        {
            UdpClient udp = client;
            if ((udp == null) || !running)
            {
                return;
            }

            byte[] lookup = Encoding.UTF8.GetBytes("NDDU LOOKUP");
            string status;
            try
            {
                udp.Send(lookup, lookup.Length, destination);
                status = "lookup sent to " + destination;
            }
            catch (Exception ex)
            {
                status = String.Format("lookup to {0} failed: {1}", destination, ex.Message);
                logger.warning(status);
            }
            if (OnLookup != null)
            {
                OnLookup(status);
            }
        }

        private void Receive(UdpClient udp)
        {
            while (client == udp)
            {
                NdduDevice device;
                try
                {
                    IPEndPoint from = null;
                    device = Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));
                }
                catch (Exception)
                {
                    // Closed, or (on Windows) a lookup the destination refused.
                    continue;
                }

                if (running && (device != null) && (OnDeviceData != null))
                {
                    try
                    {
                        OnDeviceData(device);
                    }
                    catch (Exception ex)
                    {
                        logger.debug("OnDeviceData: {0}", ex.Message);
                    }
                }
            }
        }

        private static NdduDevice Parse(string text)
        {
            string[] lines = text.Split('\n');
            if (lines[0].Trim() != "NDDU DEVICE")
            {
                return null;
            }

            NdduDevice device = new NdduDevice();
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string value = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim())
                {
                    case "Type": device.Type = value; break;
                    case "MAC": device.MacAddress = value; break;
                    case "IPv4": device.Ipv4Address = value; break;
                    case "DHCP": device.SupportsDhcp = (value != "none"); device.DhcpEnable = (value == "dhcp"); break;
                    case "Info": device.Info = value; break;
                    case "Mode": device.Mode = value; break;
                    case "Port": device.Port = value; break;
                }
            }
            return device;
        }
    }
}

using System;
using System.Net.NetworkInformation;

namespace VeldaNix.LibCs
{
    public static class Network
    {
        /// <summary>
        /// True when the host answers an ICMP echo within a second.
        /// </summary>
        public static bool Ping(string hostOrAddress)
        {
            try
            {
                using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
                    return ping.Send(hostOrAddress, 1000).Status == IPStatus.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace VeldaNix.LibCs.Nddu
{
    /// <summary>
    /// A device as its NDDU reply describes it (see NdduManager for the format). A field the
    /// reply does not give stays null (false for the DHCP flags).
    /// </summary>
    public class NdduDevice
    {
        /// <summary>The device type, e.g. "VeldaNix E663".</summary>
        public string Type;
        public string MacAddress;
        public string Ipv4Address;
        public bool SupportsDhcp;
        public bool DhcpEnable;
        public string Info;
        /// <summary>"PC/SC" or "CCID" when the device serves a PC/SC bridge, else another mode.</summary>
        public string Mode;
        /// <summary>The TCP port the device serves the bridge on; empty or "0" means 3999.</summary>
        public string Port;
    }
}

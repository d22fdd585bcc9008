using System;
using System.Collections.Generic;

namespace VeldaNix.Bluetooth
{
    /// <summary>
    /// What one advertisement of a Bluetooth LE device tells: its address, name, signal strength,
    /// whether it takes connections, and the primary services it lists.
    /// </summary>
    public class DeviceInfo
    {
        public BluetoothAddress Address;
        public string Name;
        public int Rssi;
        public bool Connectable;
        public List<Guid> PrimaryServicesUuid = new List<Guid>();

        public string GetNameString()
        {
            return string.IsNullOrEmpty(Name) ? "(no name)" : Name;
        }

        public string GetRssiString()
        {
            return string.Format("{0} dBm", Rssi);
        }

        public string GetStatusString()
        {
            return Connectable ? "Connectable" : "Not connectable";
        }
    }
}

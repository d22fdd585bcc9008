namespace VeldaNix.Bluetooth
{
    /// <summary>
    /// A Bluetooth LE adapter of this computer: scans for advertising devices and connects to
    /// their GATT server.
    /// </summary>
    public abstract class Adapter
    {
        /// <summary>
        /// Called once per advertisement received, on a thread of the adapter.
        /// </summary>
        public delegate void ScanResponseCallback(DeviceInfo info);

        /// <summary>
        /// False when there is no usable adapter.
        /// </summary>
        public abstract bool Open();

        /// <summary>
        /// Stops scanning; the adapter can be opened again.
        /// </summary>
        public abstract void Close();

        public abstract bool StartScan(ScanResponseCallback callback);

        public abstract void StopScan();

        /// <summary>
        /// Connects to the GATT server of the device and discovers its services; null when the
        /// device could not be reached within the timeout.
        /// </summary>
        public abstract GattConnection Connect(BluetoothAddress address, int timeoutMs);
    }
}

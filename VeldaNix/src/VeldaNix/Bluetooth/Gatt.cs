using System;
using System.Collections.Generic;

namespace VeldaNix.Bluetooth
{
    /// <summary>
    /// Characteristic properties, with their values in the Bluetooth specification.
    /// </summary>
    [Flags]
    public enum GattProperties
    {
        Read = 0x02,
        WriteWithoutResponse = 0x04,
        Write = 0x08,
        Notify = 0x10
    }

    public class GattDescriptor
    {
        public Guid Uuid;
        public ushort Handle;
    }

    public class GattCharacteristic
    {
        public Guid Uuid;
        public ushort Handle;
        public GattProperties Properties;
        public List<GattDescriptor> Descriptors = new List<GattDescriptor>();
    }

    public class GattService
    {
        public Guid Uuid;
        public List<GattCharacteristic> Characteristics = new List<GattCharacteristic>();

        public GattCharacteristic Find(Guid uuid)
        {
            return Characteristics.Find(c => c.Uuid == uuid);
        }
    }

    /// <summary>
    /// A connection to the GATT server of a device, with the services found on connect. Values
    /// are read and written by attribute handle (characteristic value or descriptor).
    /// </summary>
    public abstract class GattConnection
    {
        /// <summary>
        /// A 16-bit UUID of the Bluetooth base (0000xxxx-0000-1000-8000-00805F9B34FB).
        /// </summary>
        public static Guid Uuid16(ushort uuid)
        {
            return new Guid(uuid, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
        }

        public static readonly Guid ClientCharacteristicConfigurationUuid = Uuid16(0x2902);

        public delegate void NotificationCallback(byte[] value);
        public delegate void DisconnectedCallback();

        /// <summary>
        /// Raised (on the connection's thread) when the connection ends.
        /// </summary>
        public DisconnectedCallback OnDisconnected;

        public List<GattService> Services = new List<GattService>();

        private readonly Dictionary<ushort, NotificationCallback> subscriptions = new Dictionary<ushort, NotificationCallback>();

        /// <summary>
        /// The value of the attribute, or null when it could not be read.
        /// </summary>
        public abstract byte[] Read(ushort handle);

        /// <summary>
        /// Writes the attribute and waits for the device to acknowledge it.
        /// </summary>
        public abstract bool Write(ushort handle, byte[] value);

        public abstract void Close();

        public GattService FindService(Guid uuid)
        {
            return Services.Find(s => s.Uuid == uuid);
        }

        public GattCharacteristic FindCharacteristic(Guid uuid)
        {
            foreach (GattService service in Services)
            {
                GattCharacteristic c = service.Find(uuid);
                if (c != null)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Turns on the notifications of the characteristic (through its Client Characteristic
        /// Configuration descriptor); each value it notifies is then given to the callback.
        /// </summary>
        public bool Subscribe(GattCharacteristic characteristic, NotificationCallback callback)
        {
            GattDescriptor cccd = characteristic.Descriptors.Find(d => d.Uuid == ClientCharacteristicConfigurationUuid);
            if (((characteristic.Properties & GattProperties.Notify) == 0) || (cccd == null))
                return false;
            lock (subscriptions)
                subscriptions[characteristic.Handle] = callback;
            return Write(cccd.Handle, new byte[] { 0x01, 0x00 });
        }

        /// <summary>
        /// Hands a value the device notified to the subscriber of its characteristic.
        /// </summary>
        protected void Notified(ushort handle, byte[] value)
        {
            NotificationCallback callback;
            lock (subscriptions)
                subscriptions.TryGetValue(handle, out callback);
            if (callback != null)
                callback(value);
        }
    }
}

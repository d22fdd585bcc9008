using System;
using System.Globalization;

namespace VeldaNix.Bluetooth
{
    /// <summary>
    /// A 48-bit Bluetooth device address, written "XX:XX:XX:XX:XX:XX" (most significant byte
    /// first). Two addresses are equal when their values are, so the adverts of one device
    /// compare equal whatever object carries them.
    /// </summary>
    public class BluetoothAddress
    {
        private readonly ulong value;

        public BluetoothAddress(ulong value)
        {
            this.value = value & 0xFFFFFFFFFFFFUL;
        }

        /// <summary>
        /// Reads the text ToString gives (hex digits in either case).
        /// </summary>
        public static bool TryParse(string text, out BluetoothAddress address)
        {
            address = null;
            string[] parts = (text ?? "").Trim().Split(':');
            if (parts.Length != 6)
                return false;
            ulong value = 0;
            foreach (string part in parts)
            {
                byte b;
                if ((part.Length != 2) || !byte.TryParse(part, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b))
                    return false;
                value = (value << 8) | b;
            }
            address = new BluetoothAddress(value);
            return true;
        }

        public override string ToString()
        {
            string[] parts = new string[6];
            for (int i = 0; i < 6; i++)
                parts[i] = ((value >> (8 * (5 - i))) & 0xFF).ToString("X2");
            return string.Join(":", parts);
        }

        public override bool Equals(object obj)
        {
            BluetoothAddress other = obj as BluetoothAddress;
            return (other != null) && (other.value == value);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public static bool operator ==(BluetoothAddress a, BluetoothAddress b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(BluetoothAddress a, BluetoothAddress b)
        {
            return !(a == b);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace VeldaNix.PCSC
{
    /// <summary>
    /// The PC/SC calls of winscard.dll, with their constants.
    /// </summary>
    public static class SCARD
    {
        public const uint SCOPE_USER = 0;
        public const uint SCOPE_SYSTEM = 2;

        public const uint S_SUCCESS = 0;
        public const uint E_CANCELLED = 0x80100002;
        public const uint E_INVALID_HANDLE = 0x80100003;
        public const uint E_INVALID_PARAMETER = 0x80100004;
        public const uint E_NO_MEMORY = 0x80100006;
        public const uint E_INSUFFICIENT_BUFFER = 0x80100008;
        public const uint E_UNKNOWN_READER = 0x80100009;
        public const uint E_TIMEOUT = 0x8010000A;
        public const uint E_NO_SMARTCARD = 0x8010000C;
        public const uint E_NO_SERVICE = 0x8010001D;
        public const uint E_SERVICE_STOPPED = 0x8010001E;
        public const uint E_NO_READERS_AVAILABLE = 0x8010002E;

        public const uint STATE_UNAWARE = 0x00000000;
        public const uint STATE_IGNORE = 0x00000001;
        public const uint STATE_CHANGED = 0x00000002;
        public const uint STATE_UNKNOWN = 0x00000004;
        public const uint STATE_UNAVAILABLE = 0x00000008;
        public const uint STATE_EMPTY = 0x00000010;
        public const uint STATE_PRESENT = 0x00000020;
        public const uint STATE_ATRMATCH = 0x00000040;
        public const uint STATE_EXCLUSIVE = 0x00000080;
        public const uint STATE_INUSE = 0x00000100;
        public const uint STATE_MUTE = 0x00000200;

        public class READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            public byte[] rgbAtr;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport("winscard.dll", EntryPoint = "SCardEstablishContext")]
        private static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll", EntryPoint = "SCardReleaseContext")]
        private static extern uint SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll", EntryPoint = "SCardListReaders", CharSet = CharSet.Auto)]
        private static extern uint SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChange", CharSet = CharSet.Auto)]
        private static extern uint SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        public static uint EstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr hContext)
        {
            return SCardEstablishContext(scope, reserved1, reserved2, out hContext);
        }

        public static uint ReleaseContext(IntPtr hContext)
        {
            return SCardReleaseContext(hContext);
        }

        /// <summary>
        /// The readers of the given groups (all when null); null when there is none.
        /// </summary>
        public static string[] GetReaderList(IntPtr hContext, string groups)
        {
            uint length = 0;
            if (SCardListReaders(hContext, groups, null, ref length) != S_SUCCESS)
                return null;
            byte[] buffer = new byte[length * Marshal.SystemDefaultCharSize];
            if (SCardListReaders(hContext, groups, buffer, ref length) != S_SUCCESS)
                return null;
            Encoding encoding = (Marshal.SystemDefaultCharSize == 2) ? Encoding.Unicode : Encoding.UTF8;
            List<string> readers = new List<string>(encoding.GetString(buffer).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
            return (readers.Count == 0) ? null : readers.ToArray();
        }

        public static string[] ListReaders(IntPtr hContext)
        {
            return GetReaderList(hContext, null);
        }

        /// <summary>
        /// Waits for a change of any of the states (or the timeout); on return each dwEventState,
        /// cbAtr and rgbAtr holds what the reader shows now.
        /// </summary>
        public static uint GetStatusChange(IntPtr hContext, int timeout, READERSTATE[] states, uint count)
        {
            SCARD_READERSTATE[] native = new SCARD_READERSTATE[count];
            for (int i = 0; i < count; i++)
            {
                native[i].szReader = states[i].szReader;
                native[i].pvUserData = states[i].pvUserData;
                native[i].dwCurrentState = states[i].dwCurrentState;
                native[i].dwEventState = states[i].dwEventState;
                native[i].rgbAtr = new byte[36];
            }
            uint rv = SCardGetStatusChange(hContext, (uint)timeout, native, count);
            for (int i = 0; i < count; i++)
            {
                states[i].dwEventState = native[i].dwEventState;
                states[i].cbAtr = native[i].cbAtr;
                states[i].rgbAtr = native[i].rgbAtr;
            }
            return rv;
        }

        public static string ErrorToMessage(uint rv)
        {
            switch (rv)
            {
                case S_SUCCESS: return "Success";
                case E_CANCELLED: return "The action was cancelled";
                case E_INVALID_HANDLE: return "Invalid handle";
                case E_INVALID_PARAMETER: return "Invalid parameter";
                case E_TIMEOUT: return "Timeout";
                case E_UNKNOWN_READER: return "Unknown reader";
                case E_NO_SMARTCARD: return "No smart card";
                case E_NO_SERVICE: return "The smart card service is not running";
                case E_SERVICE_STOPPED: return "The smart card service has stopped";
                case E_NO_READERS_AVAILABLE: return "No reader available";
                default: return string.Format("Error {0:X08}", rv);
            }
        }

        public static string ReaderStatusToString(uint state)
        {
            List<string> names = new List<string>();
            string[] labels = { "IGNORE", "CHANGED", "UNKNOWN", "UNAVAILABLE", "EMPTY", "PRESENT", "ATRMATCH", "EXCLUSIVE", "INUSE", "MUTE" };
            for (int i = 0; i < labels.Length; i++)
                if ((state & (1u << i)) != 0)
                    names.Add(labels[i]);
            return (names.Count == 0) ? "UNAWARE" : string.Join(",", names);
        }
    }

    /// <summary>
    /// Bytes exchanged with a card (an ATR, an APDU...).
    /// </summary>
    public class CardBuffer
    {
        private readonly byte[] bytes;

        public CardBuffer(byte[] bytes, long length)
        {
            this.bytes = new byte[(bytes == null) ? 0 : Math.Min(length, bytes.Length)];
            if (bytes != null)
                Array.Copy(bytes, this.bytes, this.bytes.Length);
        }

        /// <summary>
        /// The bytes in hexadecimal, separated by spaces.
        /// </summary>
        public string AsString()
        {
            return BitConverter.ToString(bytes).Replace("-", " ");
        }
    }
}

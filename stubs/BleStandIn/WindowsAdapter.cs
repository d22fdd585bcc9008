/* Host stand-in for the Windows Bluetooth LE stack (what VeldaNix.Bluetooth.BLE.WindowsAdapter
 * reaches on Windows through the WinRT Bluetooth APIs): it scans, connects and does GATT
 * read/write/notify against the BLE readers of this machine, which are reader stand-ins started
 * with --ble=ADDRESS (stubs/ReaderStandIn/Ble.cs). Compiled into VeldaNix.dll.
 *
 * The air is a folder: BLE_STANDIN_DIR, else $PCSC_STANDIN_DIR/ble, else /tmp/pcsc-standin/ble.
 * An advertising device rewrites its file <address without colons>.adv there about every second
 * (lines "key=value": address, name, services, rssi, port); every rewrite is one advertisement,
 * and a file not rewritten for 3 s is a device gone. A GATT connection is a TCP connection to
 * 127.0.0.1:port, carrying frames of: op (1 byte), handle (2 bytes, little-endian), length
 * (2 bytes, little-endian), value. Ops: DISCOVER (1; the answer lists the attributes, 20 bytes
 * each: kind 1 service / 2 characteristic / 3 descriptor, handle, properties, UUID), READ (2),
 * WRITE (3; answered with no value), NOTIFY (4, from the device), ERROR (0x7F, text). */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VeldaNix.Bluetooth.BLE
{
    public class WindowsAdapter : Adapter
    {
        public static readonly WindowsAdapter Instance = new WindowsAdapter();

        internal const byte OpDiscover = 1, OpRead = 2, OpWrite = 3, OpNotify = 4, OpError = 0x7F;
        private const int AdvertLifetimeMs = 3000;

        private readonly object sync = new object();
        private bool opened;
        private ScanResponseCallback callback;
        private Thread scanner;

        private WindowsAdapter()
        {
        }

        public static string AirDirectory()
        {
            string dir = Environment.GetEnvironmentVariable("BLE_STANDIN_DIR");
            if (!string.IsNullOrEmpty(dir))
                return dir;
            dir = Environment.GetEnvironmentVariable("PCSC_STANDIN_DIR");
            return Path.Combine(string.IsNullOrEmpty(dir) ? "/tmp/pcsc-standin" : dir, "ble");
        }

        public override bool Open()
        {
            try
            {
                Directory.CreateDirectory(AirDirectory());
            }
            catch (Exception)
            {
                return false;
            }
            lock (sync)
                opened = true;
            return true;
        }

        public override void Close()
        {
            StopScan();
            lock (sync)
                opened = false;
        }

        public override bool StartScan(ScanResponseCallback callback)
        {
            lock (sync)
            {
                if (!opened)
                    return false;
                this.callback = callback;
                if (scanner == null)
                {
                    scanner = new Thread(ScanProc);
                    scanner.IsBackground = true;
                    scanner.Name = "BLE scan";
                    scanner.Start();
                }
            }
            return true;
        }

        public override void StopScan()
        {
            lock (sync)
                callback = null;
        }

        private void ScanProc()
        {
            Dictionary<string, DateTime> heard = new Dictionary<string, DateTime>();
            for (;;)
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(AirDirectory(), "*.adv");
                }
                catch (Exception)
                {
                    files = new string[0];
                }
                foreach (string file in files)
                {
                    DateTime written = File.GetLastWriteTimeUtc(file);
                    DateTime last;
                    if ((DateTime.UtcNow - written).TotalMilliseconds > AdvertLifetimeMs || (heard.TryGetValue(file, out last) && (last == written)))
                        continue;
                    heard[file] = written;
                    Dictionary<string, string> advert = ReadAdvert(file);
                    DeviceInfo info = new DeviceInfo();
                    string value;
                    if ((advert == null) || !advert.TryGetValue("address", out value) || !BluetoothAddress.TryParse(value, out info.Address))
                        continue;
                    advert.TryGetValue("name", out info.Name);
                    if (advert.TryGetValue("rssi", out value))
                        int.TryParse(value, out info.Rssi);
                    info.Connectable = advert.ContainsKey("port");
                    if (advert.TryGetValue("services", out value))
                        foreach (string uuid in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            info.PrimaryServicesUuid.Add(new Guid(uuid));

                    ScanResponseCallback cb;
                    lock (sync)
                        cb = callback;
                    if (cb != null)
                        cb(info);
                }

                Thread.Sleep(200);
                lock (sync)
                {
                    if (callback == null)
                    {
                        scanner = null;
                        return;
                    }
                }
            }
        }

        private static Dictionary<string, string> ReadAdvert(string file)
        {
            try
            {
                Dictionary<string, string> advert = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        advert[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
                return advert;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Waits (up to the timeout) for the device to advertise, connects to it and discovers its
        /// attributes.
        /// </summary>
        public override GattConnection Connect(BluetoothAddress address, int timeoutMs)
        {
            string file = Path.Combine(AirDirectory(), address.ToString().Replace(":", "") + ".adv");
            DateTime limit = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            for (;;)
            {
                Dictionary<string, string> advert = File.Exists(file) && ((DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalMilliseconds <= AdvertLifetimeMs) ? ReadAdvert(file) : null;
                string value;
                int port;
                if ((advert != null) && advert.TryGetValue("port", out value) && int.TryParse(value, out port))
                {
                    TcpClient client = new TcpClient(AddressFamily.InterNetwork);
                    try
                    {
                        IAsyncResult ar = client.BeginConnect(IPAddress.Loopback, port, null, null);
                        if (ar.AsyncWaitHandle.WaitOne(Math.Max(1, (int)(limit - DateTime.UtcNow).TotalMilliseconds)))
                        {
                            client.EndConnect(ar);
                            client.NoDelay = true;
                            StandInGattConnection connection = new StandInGattConnection(client);
                            if (connection.Discover())
                                return connection;
                            connection.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    client.Close();
                    return null;
                }
                if (DateTime.UtcNow >= limit)
                    return null;
                Thread.Sleep(100);
            }
        }
    }

    internal class StandInGattConnection : GattConnection
    {
        private const int AnswerTimeoutMs = 5000;

        private class Frame
        {
            public byte Op;
            public ushort Handle;
            public byte[] Value;
        }

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object requestLock = new object();
        private readonly BlockingCollection<Frame> answers = new BlockingCollection<Frame>();

        public StandInGattConnection(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
            Thread thread = new Thread(ReceiveProc);
            thread.IsBackground = true;
            thread.Name = "GATT connection";
            thread.Start();
        }

        private void ReceiveProc()
        {
            try
            {
                byte[] header = new byte[5];
                while (ReadAll(header))
                {
                    Frame frame = new Frame { Op = header[0], Handle = BitConverter.ToUInt16(header, 1), Value = new byte[BitConverter.ToUInt16(header, 3)] };
                    if (!ReadAll(frame.Value))
                        break;
                    if (frame.Op == WindowsAdapter.OpNotify)
                        Notified(frame.Handle, frame.Value);
                    else
                        answers.Add(frame);
                }
            }
            catch (Exception)
            {
            }
            answers.CompleteAdding();
            client.Close();
            DisconnectedCallback disconnected = OnDisconnected;
            if (disconnected != null)
                disconnected();
        }

        private bool ReadAll(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int n = stream.Read(buffer, offset, buffer.Length - offset);
                if (n <= 0)
                    return false;
                offset += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a request and returns the device's answer; null on ERROR, timeout or end of the
        /// connection.
        /// </summary>
        private Frame Request(byte op, ushort handle, byte[] value)
        {
            value = value ?? new byte[0];
            byte[] frame = new byte[5 + value.Length];
            frame[0] = op;
            BitConverter.GetBytes(handle).CopyTo(frame, 1);
            BitConverter.GetBytes((ushort)value.Length).CopyTo(frame, 3);
            value.CopyTo(frame, 5);
            lock (requestLock)
            {
                try
                {
                    stream.Write(frame, 0, frame.Length);
                    Frame answer;
                    if (answers.TryTake(out answer, AnswerTimeoutMs) && (answer.Op == op))
                        return answer;
                }
                catch (Exception)
                {
                }
                return null;
            }
        }

        internal bool Discover()
        {
            Frame table = Request(WindowsAdapter.OpDiscover, 0, null);
            if (table == null)
                return false;
            for (int i = 0; i + 20 <= table.Value.Length; i += 20)
            {
                byte[] uuid = new byte[16];
                Array.Copy(table.Value, i + 4, uuid, 0, 16);
                ushort handle = BitConverter.ToUInt16(table.Value, i + 1);
                switch (table.Value[i])
                {
                    case 1:
                        Services.Add(new GattService { Uuid = new Guid(uuid) });
                        break;
                    case 2:
                        if (Services.Count == 0)
                            return false;
                        Services[Services.Count - 1].Characteristics.Add(new GattCharacteristic { Uuid = new Guid(uuid), Handle = handle, Properties = (GattProperties)table.Value[i + 3] });
                        break;
                    case 3:
                        List<GattCharacteristic> characteristics = (Services.Count == 0) ? null : Services[Services.Count - 1].Characteristics;
                        if ((characteristics == null) || (characteristics.Count == 0))
                            return false;
                        characteristics[characteristics.Count - 1].Descriptors.Add(new GattDescriptor { Uuid = new Guid(uuid), Handle = handle });
                        break;
                }
            }
            return true;
        }

        public override byte[] Read(ushort handle)
        {
            Frame answer = Request(WindowsAdapter.OpRead, handle, null);
            return (answer == null) ? null : answer.Value;
        }

        public override bool Write(ushort handle, byte[] value)
        {
            return Request(WindowsAdapter.OpWrite, handle, value) != null;
        }

        public override void Close()
        {
            client.Close();
        }
    }
}

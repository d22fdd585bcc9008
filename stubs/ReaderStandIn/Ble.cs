/* The BLE mode of the reader stand-in (--ble=ADDRESS): a Bluetooth LE reader as the air of the
 * Windows BLE stack stand-in (stubs/BleStandIn/WindowsAdapter.cs, which tells the folder, the
 * advertisement file and the GATT frames). It advertises its name (--ble-name, default vendor and
 * product), its address and the unbonded CCID service of BledduDevice.cs, and serves the GATT
 * profile: that service with its Status (read: slot count, then 2 bits per slot, bit 2s = card
 * present), PC_to_RDR (write) and RDR_to_PC (notify) characteristics, and the Device Information
 * service with the Software Revision String (0x2A28). Once the host turns on the notifications of
 * RDR_to_PC, the bridge protocol runs over the two characteristics as over TCP: what the host
 * writes to PC_to_RDR is the byte stream in, what the reader sends goes out as notifications. */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ReaderStandIn
{
    partial class Program
    {
        const byte OpDiscover = 1, OpRead = 2, OpWrite = 3, OpNotify = 4, OpError = 0x7F;
        const byte KindService = 1, KindCharacteristic = 2, KindDescriptor = 3;
        const byte PropRead = 0x02, PropWriteWithoutResponse = 0x04, PropWrite = 0x08, PropNotify = 0x10;
        const string CcidService = "F91C914F-367C-4108-AC3E-3D30CFDD0A1A";
        // ATT MTU 247 less the 3-byte header of a notification.
        const int MaxNotifyLength = 244;
        const ushort HandleStatus = 2, HandlePcToRdr = 3, HandleRdrToPc = 4, HandleRdrToPcConfig = 5, HandleSoftwareRevision = 7;

        static readonly object[][] Attributes =
        {
            new object[] { KindService, (ushort)1, (byte)0, CcidService },
            new object[] { KindCharacteristic, HandleStatus, PropRead, "EAB75CAB-C7DC-4DB9-874C-4AD8EE0F180F" },
            new object[] { KindCharacteristic, HandlePcToRdr, (byte)(PropWrite | PropWriteWithoutResponse), "281EBED4-86C4-4253-84F1-57FB9AB2F72C" },
            new object[] { KindCharacteristic, HandleRdrToPc, PropNotify, "811DC7A6-A573-4E15-89CC-7EFACAE04E3C" },
            new object[] { KindDescriptor, HandleRdrToPcConfig, (byte)0, Uuid16(0x2902) },
            new object[] { KindService, (ushort)6, (byte)0, Uuid16(0x180A) },
            new object[] { KindCharacteristic, HandleSoftwareRevision, PropRead, Uuid16(0x2A28) },
        };

        static string Uuid16(int uuid)
        {
            return string.Format("0000{0:X4}-0000-1000-8000-00805F9B34FB", uuid);
        }

        /// <summary>
        /// Serves GATT connections on a loopback port and advertises until the program ends.
        /// </summary>
        static Thread StartBle(string address, string name)
        {
            string dir = Environment.GetEnvironmentVariable("BLE_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetEnvironmentVariable("PCSC_STANDIN_DIR") ?? "/tmp/pcsc-standin", "ble");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, address.Replace(":", "").ToUpperInvariant());

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string advert = string.Format("address={0}\nname={1}\nservices={2}\nrssi=-40\nport={3}\n",
                address.ToUpperInvariant(), name, CcidService, ((IPEndPoint)listener.LocalEndpoint).Port);
            Thread advertiser = new Thread(() =>
            {
                for (;;)
                {
                    // Written aside, then renamed, so a scan never reads half of it.
                    File.WriteAllText(file + ".tmp", advert);
                    if (File.Exists(file + ".adv"))
                        File.Replace(file + ".tmp", file + ".adv", null);
                    else
                        File.Move(file + ".tmp", file + ".adv");
                    Thread.Sleep(1000);
                }
            });
            advertiser.IsBackground = true;
            advertiser.Start();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { File.Delete(file + ".adv"); File.Delete(file + ".tmp"); } catch (Exception) { } };
            Console.WriteLine("advertising {0} \"{1}\"", address.ToUpperInvariant(), name);
            return new Thread(() =>
            {
                for (;;)
                {
                    System.Net.Sockets.TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    Thread connection = new Thread(() => GattConnection(client));
                    connection.IsBackground = true;
                    connection.Start();
                }
            });
        }

        /// <summary>
        /// The bridge protocol's byte stream over the CCID characteristics of one connection.
        /// </summary>
        class CcidChannel : Stream
        {
            readonly System.Net.Sockets.TcpClient client;
            readonly BlockingCollection<byte[]> written = new BlockingCollection<byte[]>();
            byte[] current = new byte[0];
            int offset;

            public CcidChannel(System.Net.Sockets.TcpClient client)
            {
                this.client = client;
            }

            public void Written(byte[] value)
            {
                try { written.Add(value); } catch (InvalidOperationException) { }
            }

            public void End()
            {
                written.CompleteAdding();
            }

            public override int Read(byte[] buffer, int index, int count)
            {
                while (offset == current.Length)
                {
                    if (!written.TryTake(out current, Timeout.Infinite))
                        return 0;
                    offset = 0;
                }
                int n = Math.Min(count, current.Length - offset);
                Array.Copy(current, offset, buffer, index, n);
                offset += n;
                return n;
            }

            public override void Write(byte[] buffer, int index, int count)
            {
                // Each piece is capped at a fixed 244 bytes, whatever MTU the link agrees on. On a
                // real BLE link a notification carries at most the negotiated ATT MTU less 3.
                for (int done = 0; done < count; done += MaxNotifyLength)
                {
                    byte[] piece = new byte[Math.Min(MaxNotifyLength, count - done)];
                    Array.Copy(buffer, index + done, piece, 0, piece.Length);
                    GattSend(client, OpNotify, HandleRdrToPc, piece);
                }
            }

            protected override void Dispose(bool disposing)
            {
                End();
                client.Close();
                base.Dispose(disposing);
            }

            public override void Flush() { }
            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long o, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }

        static void GattSend(System.Net.Sockets.TcpClient client, byte op, ushort handle, byte[] value)
        {
            byte[] frame = new byte[5 + value.Length];
            frame[0] = op;
            BitConverter.GetBytes(handle).CopyTo(frame, 1);
            BitConverter.GetBytes((ushort)value.Length).CopyTo(frame, 3);
            value.CopyTo(frame, 5);
            lock (client)
                client.GetStream().Write(frame, 0, frame.Length);
        }

        static void GattConnection(System.Net.Sockets.TcpClient client)
        {
            Console.WriteLine("BLE connected");
            CcidChannel channel = null;
            byte[] rdrToPcConfig = { 0, 0 };
            try
            {
                Stream s = client.GetStream();
                byte[] header = new byte[5];
                while (ReadAll(s, header))
                {
                    byte op = header[0];
                    ushort handle = BitConverter.ToUInt16(header, 1);
                    byte[] value = new byte[BitConverter.ToUInt16(header, 3)];
                    if (!ReadAll(s, value))
                        break;

                    byte[] answer = null;
                    if (op == OpDiscover)
                    {
                        answer = new byte[Attributes.Length * 20];
                        for (int i = 0; i < Attributes.Length; i++)
                        {
                            answer[i * 20] = (byte)Attributes[i][0];
                            BitConverter.GetBytes((ushort)Attributes[i][1]).CopyTo(answer, i * 20 + 1);
                            answer[i * 20 + 3] = (byte)Attributes[i][2];
                            new Guid((string)Attributes[i][3]).ToByteArray().CopyTo(answer, i * 20 + 4);
                        }
                    }
                    else if ((op == OpRead) && (handle == HandleStatus))
                    {
                        lock (sync)
                        {
                            answer = new byte[1 + (slots.Length * 2 + 7) / 8];
                            answer[0] = (byte)slots.Length;
                            for (int i = 0; i < slots.Length; i++)
                                if (slots[i].Card != null)
                                    answer[1 + i / 4] |= (byte)(1 << (2 * (i % 4)));
                        }
                    }
                    else if ((op == OpRead) && (handle == HandleSoftwareRevision))
                    {
                        byte[] d = DeviceDescriptor();
                        answer = Encoding.UTF8.GetBytes(string.Format("{0:X}.{1:X2}", d[13], d[12]));
                    }
                    else if ((op == OpRead) && (handle == HandleRdrToPcConfig))
                        answer = rdrToPcConfig;
                    else if ((op == OpWrite) && (handle == HandlePcToRdr) && (channel != null))
                    {
                        channel.Written(value);
                        answer = new byte[0];
                    }
                    else if ((op == OpWrite) && (handle == HandleRdrToPcConfig) && (value.Length == 2))
                    {
                        rdrToPcConfig = value;
                        answer = new byte[0];
                    }

                    if (answer == null)
                        GattSend(client, OpError, handle, Encoding.UTF8.GetBytes("request not permitted"));
                    else
                        GattSend(client, op, handle, answer);

                    // The reader speaks (VERSION) once the host listens.
                    if ((op == OpWrite) && (handle == HandleRdrToPcConfig) && ((rdrToPcConfig[0] & 0x01) != 0) && (channel == null))
                    {
                        channel = new CcidChannel(client);
                        Serve(channel, false);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("BLE connection error: {0}", e.Message);
            }
            if (channel != null)
                channel.End();
            client.Close();
            Console.WriteLine("BLE disconnected");
        }
    }
}

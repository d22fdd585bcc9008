/* Stand-in for the remote reader the bridge talks to (a VeldaNix network reader in PC/SC mode, a
 * pipe peer, a Bluetooth LE reader: see Ble.cs): a CCID reader with one or more slots, speaking the bridge protocol of
 * VeldaNix.PCSC.Bridge.Link.BridgeLink over TCP (listening on 127.0.0.1, or connecting to a bridge
 * TcpServer) or over a named pipe (server or client). The card in a slot is a small ISO 7816-4
 * card that computes its answers from each APDU: SELECT by AID (or the MF), GET CHALLENGE, READ /
 * UPDATE BINARY on its own memory, anything else refused with its status word.
 * With --nddu it also answers NDDU lookups (VeldaNix.LibCs.Nddu.NdduManager has the format) on
 * that UDP port of 127.0.0.1 with its own data: type "<vendor> <product>", a MAC made from that
 * port, 127.0.0.1, its TCP port, mode PC/SC or the one given.
 * Commands on stdin: "insert <slot>", "remove <slot>", "quit". */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ReaderStandIn
{
    class Card
    {
        // T=0, direct convention, no interface bytes, 10 historical bytes.
        public static readonly byte[] Atr = { 0x3B, 0x0A, (byte)'V', (byte)'e', (byte)'l', (byte)'d', (byte)'a', (byte)'N', (byte)'i', (byte)'x', (byte)'S', (byte)'C' };

        private readonly byte[] aid;
        private readonly byte[] memory = new byte[1024];
        private bool selected;

        public Card(byte[] aid)
        {
            this.aid = aid;
        }

        public void Reset()
        {
            selected = false;
        }

        private static byte[] Sw(int sw, byte[] data = null)
        {
            data = data ?? new byte[0];
            byte[] r = new byte[data.Length + 2];
            data.CopyTo(r, 0);
            r[data.Length] = (byte)(sw >> 8);
            r[data.Length + 1] = (byte)sw;
            return r;
        }

        public byte[] Process(byte[] apdu)
        {
            if (apdu.Length < 4)
                return Sw(0x6700);
            byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            int lc = 0, le = -1;
            if (apdu.Length == 5)
                le = (apdu[4] == 0) ? 256 : apdu[4];
            else if (apdu.Length > 5)
            {
                // Only short APDUs are parsed. ISO 7816-4 allows extended lengths, but any APDU
                // longer than 5 bytes with a zero fifth byte is refused with 6700 here.
                lc = apdu[4];
                if ((lc == 0) || (apdu.Length < 5 + lc) || (apdu.Length > 6 + lc))
                    return Sw(0x6700);
                if (apdu.Length == 6 + lc)
                    le = (apdu[5 + lc] == 0) ? 256 : apdu[5 + lc];
            }
            byte[] data = new byte[lc];
            if (lc > 0)
                Array.Copy(apdu, 5, data, 0, lc);

            // Any class byte but 00 gives 6E00. That includes ISO 7816-4 interindustry classes
            // that carry a logical channel, secure messaging or command chaining.
            if (cla != 0x00)
                return Sw(0x6E00);

            switch (ins)
            {
                case 0xA4: // SELECT
                    if ((p1 == 0x00) && ((lc == 0) || ((lc == 2) && (data[0] == 0x3F) && (data[1] == 0x00))))
                    {
                        selected = false;
                        return Sw(0x9000);
                    }
                    if (p1 != 0x04)
                        return Sw(0x6A86);
                    if ((lc == 0) || (lc > aid.Length) || !StartsWith(aid, data))
                        return Sw(0x6A82);
                    selected = true;
                    if ((p2 & 0x0C) == 0x0C)
                        return Sw(0x9000);
                    byte[] fci = new byte[4 + aid.Length];
                    fci[0] = 0x6F;
                    fci[1] = (byte)(2 + aid.Length);
                    fci[2] = 0x84;
                    fci[3] = (byte)aid.Length;
                    aid.CopyTo(fci, 4);
                    return Sw(0x9000, fci);

                case 0x84: // GET CHALLENGE
                    if ((p1 != 0) || (p2 != 0))
                        return Sw(0x6A86);
                    if (le < 0)
                        return Sw(0x6700);
                    byte[] challenge = new byte[le];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                        rng.GetBytes(challenge);
                    return Sw(0x9000, challenge);

                case 0xB0: // READ BINARY
                case 0xD6: // UPDATE BINARY
                    if (!selected)
                        return Sw(0x6986);
                    // In ISO 7816-4, a set bit 8 in P1 means P1 holds a short EF identifier. This
                    // card selects no file that way and refuses with 6A81.
                    if ((p1 & 0x80) != 0)
                        return Sw(0x6A81);
                    int offset = (p1 << 8) | p2;
                    if (offset >= memory.Length)
                        return Sw(0x6B00);
                    if (ins == 0xB0)
                    {
                        if (le < 0)
                            return Sw(0x6700);
                        int n = Math.Min(le, memory.Length - offset);
                        byte[] read = new byte[n];
                        Array.Copy(memory, offset, read, 0, n);
                        return Sw((n < le) ? 0x6282 : 0x9000, read);
                    }
                    if ((lc == 0) || (offset + lc > memory.Length))
                        return Sw(0x6700);
                    Array.Copy(data, 0, memory, offset, lc);
                    return Sw(0x9000);

                default:
                    return Sw(0x6D00);
            }
        }

        private static bool StartsWith(byte[] whole, byte[] part)
        {
            for (int i = 0; i < part.Length; i++)
                if (whole[i] != part[i])
                    return false;
            return true;
        }
    }

    class Slot
    {
        public string Name;
        public Card Card;
        public bool Powered;
    }

    partial class Program
    {
        const byte MSG_VERSION = 0x01, MSG_HANDSHAKE = 0x02, MSG_GET_DESCRIPTOR = 0x03, MSG_GET_STRING = 0x04,
            MSG_SET_CONFIGURATION = 0x05, MSG_CCID = 0x10, MSG_NOTIFY = 0x11, MSG_ERROR = 0x7F;

        static string vendor = "VeldaNix", product = "Remote Reader", serial = "RS000001";
        static byte[] aid = { 0xF0, 0x56, 0x4E, 0x58, 0x01 };
        static Slot[] slots;
        static readonly object sync = new object();
        static Stream peer;
        static bool configured;
        static int tcpPort;

        static int Usage()
        {
            Console.Error.WriteLine("usage: ReaderStandIn.exe (--tcp-listen=PORT | --tcp-connect=[127.0.0.1:]PORT | --pipe-server=NAME | --pipe-client=NAME\n" +
                "         | --ble=XX:XX:XX:XX:XX:XX [--ble-name=TEXT])\n" +
                "         [--vendor=TEXT] [--product=TEXT] [--serial=TEXT] [--slots=NAME[,NAME]] [--card=SLOT[,SLOT]] [--aid=HEX]\n" +
                "         [--nddu=UDP-PORT [--nddu-mode=MODE]]   (answer NDDU lookups; port 0 picks a free one; mode PC/SC)\n" +
                "  defaults: --vendor=VeldaNix --product=\"Remote Reader\" --serial=RS000001 --slots=Contactless --card=0 --aid=F0564E5801\n" +
                "  stdin: insert SLOT | remove SLOT | quit");
            return 1;
        }

        static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                    return Usage();
                string key = args[i].Substring(2), value;
                int eq = key.IndexOf('=');
                if (eq >= 0)
                {
                    value = key.Substring(eq + 1);
                    key = key.Substring(0, eq);
                }
                else if (i + 1 < args.Length)
                    value = args[++i];
                else
                    return Usage();
                options[key] = value;
            }

            string v;
            if (options.TryGetValue("vendor", out v)) vendor = v;
            if (options.TryGetValue("product", out v)) product = v;
            if (options.TryGetValue("serial", out v)) serial = v;
            if (options.TryGetValue("aid", out v)) aid = Hex(v);
            string[] names = (options.TryGetValue("slots", out v) ? v : "Contactless").Split(',');
            slots = new Slot[names.Length];
            for (int i = 0; i < names.Length; i++)
                slots[i] = new Slot { Name = names[i] };
            foreach (string s in (options.TryGetValue("card", out v) ? v : "0").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                slots[int.Parse(s)].Card = new Card(aid);

            Thread transport;
            if (options.TryGetValue("tcp-listen", out v))
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(v));
                listener.Start();
                Console.WriteLine("listening on 127.0.0.1:{0}", tcpPort = ((IPEndPoint)listener.LocalEndpoint).Port);
                transport = new Thread(() => { for (;;) Serve(listener.AcceptTcpClient().GetStream(), false); });
            }
            else if (options.TryGetValue("tcp-connect", out v))
            {
                int port = int.Parse(v.Substring(v.LastIndexOf(':') + 1));
                transport = new Thread(() => Reconnect(() =>
                {
                    System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    return client.GetStream();
                }));
                Console.WriteLine("connecting to 127.0.0.1:{0}", port);
            }
            else if (options.TryGetValue("pipe-server", out v))
            {
                string name = v;
                transport = new Thread(() =>
                {
                    for (;;)
                    {
                        NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        server.WaitForConnection();
                        Serve(server, true);
                    }
                });
                Console.WriteLine("serving pipe {0}", name);
            }
            else if (options.TryGetValue("pipe-client", out v))
            {
                string name = v;
                transport = new Thread(() => Reconnect(() =>
                {
                    NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                    client.Connect(1000);
                    return client;
                }));
                Console.WriteLine("connecting to pipe {0}", name);
            }
            else if (options.TryGetValue("ble", out v))
                transport = StartBle(v, options.TryGetValue("ble-name", out string bleName) ? bleName : vendor + " " + product);
            else
                return Usage();

            transport.IsBackground = true;
            transport.Start();
            if (options.TryGetValue("nddu", out v))
                Nddu(int.Parse(v), options.TryGetValue("nddu-mode", out v) ? v : "PC/SC");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ');
                if (words[0] == "quit")
                    break;
                int slot;
                if ((words.Length == 2) && int.TryParse(words[1], out slot) && (slot >= 0) && (slot < slots.Length) && ((words[0] == "insert") || (words[0] == "remove")))
                {
                    lock (sync)
                    {
                        slots[slot].Card = (words[0] == "insert") ? new Card(aid) : null;
                        slots[slot].Powered = false;
                        Notify(1 << slot);
                    }
                    Console.WriteLine("{0} slot {1}", words[0], slot);
                }
                else
                    Console.WriteLine("unknown command: {0}", line);
            }
            // Without stdin (started detached), run until killed.
            if (line == null)
                Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Answers every NDDU lookup that reaches this UDP port with the reader's own data.
        /// </summary>
        static void Nddu(int port, string mode)
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            string mac = string.Format("02:56:4E:58:{0:X2}:{1:X2}", port >> 8, port & 0xFF);
            byte[] reply = Encoding.UTF8.GetBytes(string.Format("NDDU DEVICE\nType={0} {1}\nMAC={2}\nIPv4=127.0.0.1\nDHCP=static\nInfo={3}\nMode={4}\nPort={5}\n",
                vendor, product, mac, serial, mode, tcpPort));
            Console.WriteLine("nddu on 127.0.0.1:{0}, MAC {1}", port, mac);
            Thread thread = new Thread(() =>
            {
                for (;;)
                {
                    IPEndPoint from = null;
                    try
                    {
                        if (Encoding.UTF8.GetString(udp.Receive(ref from)).Trim() == "NDDU LOOKUP")
                            udp.Send(reply, reply.Length, from);
                    }
                    catch (SocketException)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        static byte[] Hex(string s)
        {
            s = s.Replace(" ", "");
            byte[] r = new byte[s.Length / 2];
            for (int i = 0; i < r.Length; i++)
                r[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return r;
        }

        static string ToHex(byte[] b, int offset = 0)
        {
            return BitConverter.ToString(b, offset).Replace("-", "");
        }

        static void Reconnect(Func<Stream> connect)
        {
            for (;;)
            {
                Stream s = null;
                try
                {
                    s = connect();
                }
                catch (Exception)
                {
                }
                if (s != null)
                    Serve(s, true);
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// One host at a time; another one is told so and closed. Waits for the end of the
        /// session when asked.
        /// </summary>
        static void Serve(Stream s, bool wait)
        {
            lock (sync)
            {
                if (peer != null)
                {
                    new Thread(() => { Send(s, MSG_ERROR, 0, Encoding.UTF8.GetBytes("busy: already connected to another host")); s.Dispose(); }).Start();
                    return;
                }
                peer = s;
                configured = false;
                foreach (Slot slot in slots)
                    slot.Powered = false;
            }
            Thread thread = new Thread(() => Session(s));
            thread.IsBackground = true;
            thread.Start();
            if (wait)
                thread.Join();
        }

        static void Session(Stream s)
        {
            Console.WriteLine("connected");
            try
            {
                Send(s, MSG_VERSION, 0, new byte[] { 1, 0 });
                byte[] header = new byte[6];
                while (ReadAll(s, header))
                {
                    byte[] data = new byte[BitConverter.ToInt32(header, 2)];
                    if (!ReadAll(s, data))
                        break;
                    lock (sync)
                        Handle(s, header[0], header[1], data);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("connection error: {0}", e.Message);
            }
            lock (sync)
                peer = null;
            s.Dispose();
            Console.WriteLine("disconnected");
        }

        static bool ReadAll(Stream s, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int n = s.Read(buffer, offset, buffer.Length - offset);
                if (n <= 0)
                    return false;
                offset += n;
            }
            return true;
        }

        static void Send(Stream s, byte type, byte param, byte[] data)
        {
            byte[] frame = new byte[6 + data.Length];
            frame[0] = type;
            frame[1] = param;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 2);
            data.CopyTo(frame, 6);
            lock (s)
            {
                s.Write(frame, 0, frame.Length);
                s.Flush();
            }
        }

        static void Error(Stream s, string text)
        {
            Console.WriteLine("error: {0}", text);
            Send(s, MSG_ERROR, 0, Encoding.UTF8.GetBytes(text));
        }

        static void Handle(Stream s, byte type, byte param, byte[] data)
        {
            switch (type)
            {
                case MSG_HANDSHAKE:
                    if ((data.Length < 2) || (data[0] != 1))
                        Error(s, "unsupported protocol version");
                    else
                        Send(s, MSG_HANDSHAKE, 0, new byte[] { 1, 0 });
                    break;

                case MSG_GET_DESCRIPTOR:
                    byte[] descriptor = (param == 1) ? DeviceDescriptor() : (param == 2) ? ConfigurationDescriptor() : null;
                    if (descriptor == null)
                        Error(s, "no descriptor " + param);
                    else
                        Send(s, MSG_GET_DESCRIPTOR, param, descriptor);
                    break;

                case MSG_GET_STRING:
                    string text = (param == 1) ? vendor : (param == 2) ? product : (param == 3) ? serial
                        : ((param >= 0x10) && (param < 0x10 + slots.Length)) ? slots[param - 0x10].Name : null;
                    if (text == null)
                        Error(s, "no string " + param);
                    else
                        Send(s, MSG_GET_STRING, param, Encoding.UTF8.GetBytes(text));
                    break;

                case MSG_SET_CONFIGURATION:
                    if (param != 1)
                    {
                        Error(s, "no configuration " + param);
                        break;
                    }
                    Send(s, MSG_SET_CONFIGURATION, param, new byte[0]);
                    configured = true;
                    int present = 0;
                    for (int i = 0; i < slots.Length; i++)
                        if (slots[i].Card != null)
                            present |= 1 << i;
                    Notify(present);
                    break;

                case MSG_CCID:
                    if (!configured || (param >= slots.Length) || (data.Length < 10))
                        Error(s, "unexpected CCID message");
                    else
                        Send(s, MSG_CCID, param, Ccid(slots[param], data));
                    break;

                default:
                    Error(s, string.Format("unknown message {0:X2}", type));
                    break;
            }
        }

        /// <summary>
        /// RDR_to_PC_NotifySlotChange to the host: every slot's presence, with the changed bits.
        /// </summary>
        static void Notify(int changed)
        {
            if ((peer == null) || !configured)
                return;
            byte[] message = new byte[1 + (slots.Length * 2 + 7) / 8];
            message[0] = 0x50;
            for (int i = 0; i < slots.Length; i++)
            {
                int bits = ((slots[i].Card != null) ? 1 : 0) | ((((changed >> i) & 1) != 0) ? 2 : 0);
                message[1 + i / 4] |= (byte)(bits << (2 * (i % 4)));
            }
            Console.WriteLine("notify {0}", ToHex(message));
            try
            {
                Send(peer, MSG_NOTIFY, 0, message);
            }
            catch (Exception)
            {
            }
        }

        static byte[] DeviceDescriptor()
        {
            return new byte[] { 18, 0x01, 0x00, 0x02, 0, 0, 0, 64, 0x09, 0x12, 0x01, 0x00, 0x00, 0x01, 1, 2, 3, 1 };
        }

        static byte[] ConfigurationDescriptor()
        {
            byte[] d = new byte[9 + 9 + 54];
            new byte[] { 9, 0x02, (byte)d.Length, 0, 1, 1, 0, 0x80, 50 }.CopyTo(d, 0);
            // The interface has bNumEndpoints 0, and no endpoint descriptors follow. A USB CCID
            // interface declares bulk-out and bulk-in endpoints.
            new byte[] { 9, 0x04, 0, 0, 0, 0x0B, 0, 0, 0 }.CopyTo(d, 9);
            byte[] ccid = new byte[54];
            ccid[0] = 54;
            ccid[1] = 0x21;
            ccid[2] = 0x10;               // bcdCCID 1.10
            ccid[3] = 0x01;
            ccid[4] = (byte)(slots.Length - 1); // bMaxSlotIndex
            ccid[5] = 0x07;               // bVoltageSupport
            ccid[6] = 0x03;               // dwProtocols: T=0, T=1
            BitConverter.GetBytes(0x000404BA).CopyTo(ccid, 40); // dwFeatures: automatic, short APDU exchange
            BitConverter.GetBytes(65546).CopyTo(ccid, 44);      // dwMaxCCIDMessageLength
            ccid[53] = (byte)slots.Length; // bMaxCCIDBusySlots
            ccid.CopyTo(d, 18);
            return d;
        }

        /// <summary>
        /// Answers one CCID PC_to_RDR message of a slot.
        /// </summary>
        static byte[] Ccid(Slot slot, byte[] command)
        {
            byte type = command[0];
            int length = BitConverter.ToInt32(command, 1);
            byte[] payload = new byte[Math.Max(0, Math.Min(length, command.Length - 10))];
            Array.Copy(command, 10, payload, 0, payload.Length);
            byte[] answer = null;
            byte answerType, error = 0;
            bool failed = false;

            switch (type)
            {
                case 0x62: // IccPowerOn
                    answerType = 0x80;
                    if (slot.Card != null)
                    {
                        slot.Powered = true;
                        slot.Card.Reset();
                        answer = Card.Atr;
                        Console.WriteLine("power on, ATR {0}", ToHex(answer));
                    }
                    else
                        failed = true;
                    break;
                case 0x63: // IccPowerOff
                    answerType = 0x81;
                    slot.Powered = false;
                    break;
                case 0x65: // GetSlotStatus
                    answerType = 0x81;
                    break;
                case 0x6F: // XfrBlock
                    answerType = 0x80;
                    if ((slot.Card != null) && slot.Powered)
                    {
                        answer = slot.Card.Process(payload);
                        Console.WriteLine("APDU {0} -> {1}", ToHex(payload), ToHex(answer));
                    }
                    else
                        failed = true;
                    break;
                case 0x61: // GetParameters
                case 0x6C: // ResetParameters
                case 0x6D: // SetParameters
                    // The host's parameter bytes are never read, so SetParameters and
                    // ResetParameters answer the same fixed T=0 set as GetParameters. In the CCID
                    // class, SetParameters applies the values the host sends.
                    answerType = 0x82;
                    if (slot.Card != null)
                        answer = new byte[] { 0x11, 0x00, 0x00, 0x0A, 0x00 };
                    else
                        failed = true;
                    break;
                case 0x6B: // Escape
                    answerType = 0x83;
                    failed = true;
                    break;
                default:
                    answerType = 0x81;
                    failed = true;
                    break;
            }
            // ICC_MUTE when there is no (powered) card, else CMD_NOT_SUPPORTED.
            if (failed && ((type == 0x62) || (type == 0x6F) || (answerType == 0x82)))
                error = 0xFE;

            int iccStatus = (slot.Card == null) ? 2 : slot.Powered ? 0 : 1;
            answer = answer ?? new byte[0];
            byte[] r = new byte[10 + answer.Length];
            r[0] = answerType;
            BitConverter.GetBytes(answer.Length).CopyTo(r, 1);
            r[5] = command[5];
            r[6] = command[6];
            r[7] = (byte)(iccStatus | (failed ? 0x40 : 0));
            r[8] = error;
            answer.CopyTo(r, 10);
            return r;
        }
    }
}

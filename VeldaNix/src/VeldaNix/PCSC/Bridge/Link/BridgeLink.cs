using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VeldaNix.Bluetooth;
using VeldaNix.Bluetooth.BLE;
using VeldaNix.LibCs;
using VeldaNix.PCSC.Bridge.Legacy;

namespace VeldaNix.PCSC.Bridge.Link
{
    /// <summary>
    /// The link between the bridge (the host, in the role of a USB host towards a CCID reader) and
    /// the remote reader (the device), over TCP, a named pipe or Bluetooth LE.
    ///
    /// Bridge protocol, version 1.0. Every message is one frame, whatever the transport:
    ///   byte 0     message type
    ///   byte 1     parameter (slot number, descriptor or string index, else 0)
    ///   bytes 2-5  length of the data, little-endian
    ///   bytes 6-   data
    /// Over TCP and pipes the frames follow each other on the byte stream; over BLE they are carried
    /// by the GATT characteristics (PC_to_RDR written, RDR_to_PC notified).
    ///
    /// Session:
    ///   1. Connect: the device speaks first, with VERSION (data: major, minor). A client link reads
    ///      it in Connect; a server link waits for the incoming connection, then reads it. A device
    ///      that already serves another host answers ERROR instead and closes.
    ///   2. Handshake: host sends HANDSHAKE (data: major, minor of the host); the device answers
    ///      HANDSHAKE with the version it speaks, or ERROR.
    ///   3. Read descriptors: GET_DESCRIPTOR with parameter 1 (USB device descriptor, 18 bytes) and
    ///      2 (configuration descriptor with its interface of class 0x0B and the CCID class
    ///      descriptor, 54 bytes, type 0x21: bMaxSlotIndex, dwMaxCCIDMessageLength, ...).
    ///   4. Verify descriptors (host side only).
    ///   5. Read metadata: GET_STRING with the string indexes of the device descriptor (vendor,
    ///      product, serial number) and 0x10 + slot (slot names); the answer is GET_STRING with the
    ///      text in UTF-8. The firmware version is the bcdDevice of the device descriptor.
    ///   6. Set configuration: SET_CONFIGURATION with the bConfigurationValue; the device answers
    ///      SET_CONFIGURATION (no data), then sends NOTIFY with the state of its slots.
    ///   Then, both ways:
    ///   - CCID (parameter = slot): host to device a CCID PC_to_RDR message, device to host the
    ///     RDR_to_PC answer, for the same slot.
    ///   - NOTIFY (device to host): a CCID RDR_to_PC_NotifySlotChange (0x50, bmSlotICCState: 2 bits
    ///     per slot, bit 2s = card present, bit 2s+1 = changed) when a card comes or goes.
    ///   - ERROR (device to host, data: UTF-8 text) answers any request it cannot serve.
    /// A closed connection is a lost peer.
    /// </summary>
    public abstract class BridgeLink
    {
        public const int DefaultTcpPort = 3999;

        public const byte VersionMajor = 1;
        public const byte VersionMinor = 0;

        public const byte MSG_VERSION = 0x01;
        public const byte MSG_HANDSHAKE = 0x02;
        public const byte MSG_GET_DESCRIPTOR = 0x03;
        public const byte MSG_GET_STRING = 0x04;
        public const byte MSG_SET_CONFIGURATION = 0x05;
        public const byte MSG_CCID = 0x10;
        public const byte MSG_NOTIFY = 0x11;
        public const byte MSG_ERROR = 0x7F;

        private const int HeaderSize = 6;
        private const int MaxDataSize = 1024 * 1024;

        public class Message
        {
            public byte Type;
            public byte Param;
            public byte[] Data;

            public Message(byte type, byte param, byte[] data)
            {
                Type = type;
                Param = param;
                Data = data ?? new byte[0];
            }
        }

        /// <summary>
        /// Raised (on the link's reception thread) when the peer is lost, not when Disconnect is
        /// called.
        /// </summary>
        public delegate void DisconnectedCallback();
        public DisconnectedCallback OnDisconnected;

        protected Logger logger;

        private readonly object sync = new object();
        private Stream stream;
        private BlockingCollection<Message> received;

        /// <summary>
        /// The protocol version the peer announced on connect (major, minor).
        /// </summary>
        public byte[] PeerVersion { get; private set; }

        /// <summary>
        /// What the link tells of itself and its peer, for the runtime record: LinkType and
        /// LinkDescription.
        /// </summary>
        public Dictionary<string, string> ClientInfoData { get; private set; }

        protected BridgeLink(Logger parentLogger)
        {
            logger = new Logger(parentLogger, this, null);
            logger.level = Library.Debug ? Logger.Level.Debug : logger.level;
            ClientInfoData = new Dictionary<string, string>();
            ClientInfoData["LinkType"] = GetType().Name;
        }

        public bool IsConnected
        {
            get { lock (sync) return stream != null; }
        }

        /// <summary>
        /// Opens the connection to the device and reads its version: a client connects, a server
        /// waits for the device to connect in (false when none came within the timeout).
        /// </summary>
        public abstract bool Connect(int timeoutMs);

        /// <summary>
        /// Closes the connection (and, for a server, stops listening).
        /// </summary>
        public virtual void Disconnect()
        {
            Detach(null);
        }

        /// <summary>
        /// "LinkType:address[:port]", the same as StaticInstanceConfig.GetDefaultInstanceId.
        /// </summary>
        public abstract string GetConnectionId();

        /// <summary>
        /// Takes a fresh connection to the device, starts reading it, and reads the device's
        /// version.
        /// </summary>
        protected bool Attach(Stream newStream, string description, int timeoutMs)
        {
            BlockingCollection<Message> queue = new BlockingCollection<Message>();
            lock (sync)
            {
                stream = newStream;
                received = queue;
            }
            ClientInfoData["LinkDescription"] = description;

            Thread thread = new Thread(() => ReceiveProc(newStream, queue));
            thread.IsBackground = true;
            thread.Name = GetType().Name + " reception";
            thread.Start();

            Message version = Receive(Math.Max(timeoutMs, 1000));
            if ((version == null) || (version.Type != MSG_VERSION) || (version.Data.Length < 2))
            {
                if ((version != null) && (version.Type == MSG_ERROR))
                    logger.error("Device refused the connection: {0}", Encoding.UTF8.GetString(version.Data));
                else
                    logger.error("No protocol version from the device");
                Detach(newStream);
                return false;
            }

            PeerVersion = version.Data;
            logger.trace("Connected, {0}, device protocol version {1}.{2}", description, version.Data[0], version.Data[1]);
            return true;
        }

        /// <summary>
        /// Closes the given connection (or the current one when null) if it is still the current
        /// one.
        /// </summary>
        protected void Detach(Stream which)
        {
            Stream s;
            lock (sync)
            {
                if ((stream == null) || ((which != null) && (which != stream)))
                    return;
                s = stream;
                stream = null;
                received.CompleteAdding();
            }
            try
            {
                s.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private void ReceiveProc(Stream s, BlockingCollection<Message> queue)
        {
            byte[] header = new byte[HeaderSize];
            try
            {
                while (ReadAll(s, header, HeaderSize))
                {
                    int length = BitConverter.ToInt32(header, 2);
                    if ((length < 0) || (length > MaxDataSize))
                    {
                        logger.error("Invalid frame from the device (length {0})", length);
                        break;
                    }
                    byte[] data = new byte[length];
                    if (!ReadAll(s, data, length))
                        break;
                    logger.debug("Recv type={0:X2} param={1} length={2}", header[0], header[1], length);
                    queue.Add(new Message(header[0], header[1], data));
                }
            }
            catch (Exception e)
            {
                logger.debug("Reception ended: {0}", e.Message);
            }

            bool lost;
            lock (sync)
                lost = (stream == s);
            Detach(s);
            if (lost)
            {
                logger.info("Connection to the device lost");
                DisconnectedCallback callback = OnDisconnected;
                if (callback != null)
                    callback();
            }
        }

        private static bool ReadAll(Stream s, byte[] buffer, int length)
        {
            int offset = 0;
            while (offset < length)
            {
                int n = s.Read(buffer, offset, length - offset);
                if (n <= 0)
                    return false;
                offset += n;
            }
            return true;
        }

        /// <summary>
        /// Sends one message to the device; false when not connected or the write failed.
        /// </summary>
        public bool Send(byte type, byte param, byte[] data)
        {
            Stream s;
            lock (sync)
                s = stream;
            if (s == null)
                return false;

            data = data ?? new byte[0];
            byte[] frame = new byte[HeaderSize + data.Length];
            frame[0] = type;
            frame[1] = param;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 2);
            data.CopyTo(frame, HeaderSize);

            try
            {
                lock (s)
                {
                    s.Write(frame, 0, frame.Length);
                    s.Flush();
                }
                logger.debug("Sent type={0:X2} param={1} length={2}", type, param, data.Length);
                return true;
            }
            catch (Exception e)
            {
                logger.warning("Failed to send to the device: {0}", e.Message);
                Detach(s);
                return false;
            }
        }

        /// <summary>
        /// The next message from the device, or null when none came within the timeout or the
        /// connection is closed.
        /// </summary>
        public Message Receive(int timeoutMs)
        {
            BlockingCollection<Message> queue;
            lock (sync)
                queue = received;
            if (queue == null)
                return null;
            Message message;
            try
            {
                return queue.TryTake(out message, timeoutMs) ? message : null;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a request and waits for its answer (the message of the same type); null on
        /// ERROR, timeout or lost connection.
        /// </summary>
        public Message Request(byte type, byte param, byte[] data, int timeoutMs)
        {
            if (!Send(type, param, data))
                return null;
            DateTime limit = DateTime.Now.AddMilliseconds(timeoutMs);
            for (;;)
            {
                int left = (int)(limit - DateTime.Now).TotalMilliseconds;
                Message answer = Receive(Math.Max(left, 0));
                if (answer == null)
                {
                    logger.error("No answer from the device to message {0:X2}", type);
                    return null;
                }
                if (answer.Type == type)
                    return answer;
                if (answer.Type == MSG_ERROR)
                {
                    logger.error("Device error on message {0:X2}: {1}", type, Encoding.UTF8.GetString(answer.Data));
                    return null;
                }
                logger.debug("Message {0:X2} ignored while waiting for {1:X2}", answer.Type, type);
            }
        }

        /// <summary>
        /// The bridge connects to a device that listens on TCP (3999 unless told otherwise).
        /// </summary>
        public class TcpClient : BridgeLink
        {
            private readonly string host;
            private readonly IPAddress address;
            private readonly int port;

            public TcpClient(IPAddress address, int port, Logger logger) : this(address.ToString(), port, logger)
            {
                this.address = address;
            }

            public TcpClient(string host, int port, Logger logger = null) : base(logger)
            {
                this.host = host;
                this.port = (port == 0) ? DefaultTcpPort : port;
                ClientInfoData["LinkDescription"] = string.Format("TCP client to {0}:{1}", host, this.port);
            }

            public TcpClient(string host, Logger logger) : this(host, 0, logger)
            {
            }

            public override bool Connect(int timeoutMs)
            {
                Disconnect();
                System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient(AddressFamily.InterNetwork);
                try
                {
                    IPAddress target = address;
                    if ((target == null) && !IPAddress.TryParse(host, out target))
                        target = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (target == null)
                    {
                        logger.error("Can't resolve {0}", host);
                        client.Close();
                        return false;
                    }

                    IAsyncResult ar = client.BeginConnect(target, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                    {
                        logger.trace("No connection to {0}:{1} within {2} ms", target, port, timeoutMs);
                        client.Close();
                        return false;
                    }
                    client.EndConnect(ar);
                    client.NoDelay = true;
                    return Attach(client.GetStream(), string.Format("TCP client connected to {0}", client.Client.RemoteEndPoint), timeoutMs);
                }
                catch (Exception e)
                {
                    logger.trace("Failed to connect to {0}:{1}: {2}", host, port, e.Message);
                    client.Close();
                    return false;
                }
            }

            public override string GetConnectionId()
            {
                return string.Format("TcpClient:{0}:{1}", host, port);
            }
        }

        /// <summary>
        /// The bridge listens on TCP (on 127.0.0.1 only unless open) and the device connects in.
        /// One device at a time: another one that connects meanwhile is closed.
        /// </summary>
        public class TcpServer : BridgeLink
        {
            private readonly int port;
            private readonly bool open;
            private TcpListener listener;
            private System.Net.Sockets.TcpClient incoming;
            private readonly AutoResetEvent incomingEvent = new AutoResetEvent(false);

            public delegate void ConnectedCallback();
            /// <summary>
            /// Raised (on the accepting thread) when a device connects in.
            /// </summary>
            public ConnectedCallback OnConnected;

            public TcpServer(int port, bool open, Logger logger) : base(logger)
            {
                this.port = (port == 0) ? DefaultTcpPort : port;
                this.open = open;
                ClientInfoData["LinkDescription"] = string.Format("TCP server on {0}:{1}", open ? "0.0.0.0" : "127.0.0.1", this.port);
            }

            public bool Start()
            {
                if (listener != null)
                    return true;
                try
                {
                    TcpListener l = new TcpListener(open ? IPAddress.Any : IPAddress.Loopback, port);
                    l.Start();
                    listener = l;
                    Thread thread = new Thread(() => AcceptProc(l));
                    thread.IsBackground = true;
                    thread.Start();
                    logger.trace("Listening on {0}", l.LocalEndpoint);
                    return true;
                }
                catch (Exception e)
                {
                    logger.error("Can't listen on TCP port {0}: {1}", port, e.Message);
                    return false;
                }
            }

            public void Stop()
            {
                TcpListener l = listener;
                listener = null;
                if (l != null)
                    l.Stop();
                lock (incomingEvent)
                {
                    if (incoming != null)
                        incoming.Close();
                    incoming = null;
                }
            }

            private void AcceptProc(TcpListener l)
            {
                try
                {
                    for (;;)
                    {
                        System.Net.Sockets.TcpClient client = l.AcceptTcpClient();
                        lock (incomingEvent)
                        {
                            if ((incoming != null) || IsConnected)
                            {
                                logger.warning("Connection from {0} refused, a device is already connected", client.Client.RemoteEndPoint);
                                client.Close();
                                continue;
                            }
                            incoming = client;
                        }
                        logger.trace("Incoming connection from {0}", client.Client.RemoteEndPoint);
                        incomingEvent.Set();
                        ConnectedCallback callback = OnConnected;
                        if (callback != null)
                            callback();
                    }
                }
                catch (Exception)
                {
                }
            }

            public override bool Connect(int timeoutMs)
            {
                if (!Start())
                    return false;
                System.Net.Sockets.TcpClient client;
                lock (incomingEvent)
                    client = incoming;
                if ((client == null) && incomingEvent.WaitOne(timeoutMs))
                    lock (incomingEvent)
                        client = incoming;
                if (client == null)
                    return false;
                try
                {
                    client.NoDelay = true;
                    return Attach(client.GetStream(), string.Format("TCP server, device connected from {0}", client.Client.RemoteEndPoint), timeoutMs);
                }
                catch (Exception e)
                {
                    logger.trace("Incoming connection lost: {0}", e.Message);
                    return false;
                }
                finally
                {
                    lock (incomingEvent)
                        incoming = null;
                }
            }

            public override void Disconnect()
            {
                base.Disconnect();
                Stop();
            }

            public override string GetConnectionId()
            {
                return string.Format("TcpServer:{0}:{1}", open ? "0.0.0.0" : "127.0.0.1", port);
            }
        }

        /// <summary>
        /// The bridge connects to a named pipe served by the device.
        /// </summary>
        public class PipeClient : BridgeLink
        {
            private readonly string name;

            public PipeClient(string name, Logger logger) : base(logger)
            {
                this.name = name;
                ClientInfoData["LinkDescription"] = string.Format("Pipe client to {0}", name);
            }

            public bool Connect()
            {
                return Connect(1000);
            }

            public override bool Connect(int timeoutMs)
            {
                Disconnect();
                NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    client.Connect(timeoutMs);
                    return Attach(client, string.Format("Pipe client connected to {0}", name), timeoutMs);
                }
                catch (Exception e)
                {
                    logger.trace("Failed to connect to pipe {0}: {1}", name, e.Message);
                    client.Dispose();
                    return false;
                }
            }

            public override string GetConnectionId()
            {
                return string.Format("PipeClient:{0}", name);
            }
        }

        /// <summary>
        /// The bridge serves a named pipe and the device connects to it.
        /// </summary>
        public class PipeServer : BridgeLink
        {
            private readonly string name;
            private NamedPipeServerStream server;
            private readonly ManualResetEvent connectedEvent = new ManualResetEvent(false);

            public PipeServer(string name, Logger logger) : base(logger)
            {
                this.name = name;
                ClientInfoData["LinkDescription"] = string.Format("Pipe server {0}", name);
            }

            public bool Start()
            {
                if (server != null)
                    return true;
                try
                {
                    NamedPipeServerStream s = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    connectedEvent.Reset();
                    server = s;
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            s.WaitForConnection();
                            connectedEvent.Set();
                        }
                        catch (Exception)
                        {
                        }
                    });
                    thread.IsBackground = true;
                    thread.Start();
                    logger.trace("Pipe {0} created", name);
                    return true;
                }
                catch (Exception e)
                {
                    logger.error("Can't create pipe {0}: {1}", name, e.Message);
                    return false;
                }
            }

            public override bool Connect(int timeoutMs)
            {
                if (!Start())
                    return false;
                if (!connectedEvent.WaitOne(timeoutMs))
                    return false;
                NamedPipeServerStream s = server;
                // The pipe serves one device: a new one is created for the next.
                server = null;
                return Attach(s, string.Format("Pipe server {0}, device connected", name), timeoutMs);
            }

            public override void Disconnect()
            {
                base.Disconnect();
                NamedPipeServerStream s = server;
                server = null;
                if (s != null)
                    s.Dispose();
            }

            public override string GetConnectionId()
            {
                return string.Format("PipeServer:{0}", name);
            }
        }

        /// <summary>
        /// The bridge connects to a Bluetooth LE reader (CCID over GATT): the frames go to the
        /// reader by writes of its PC_to_RDR characteristic and come back as notifications of its
        /// RDR_to_PC characteristic, in pieces of at most one ATT payload.
        /// </summary>
        public class BleClient : BridgeLink
        {
            // ATT MTU 247 (the largest payload of a Bluetooth 4.2 link) less its 3-byte header.
            private const int MaxWriteLength = 244;

            private readonly string bluetoothAddress;
            private GattConnection gatt;
            private GattCharacteristic status, pcToRdr, rdrToPc;

            public BleClient(string bluetoothAddress, Logger logger) : base(logger)
            {
                this.bluetoothAddress = bluetoothAddress;
                ClientInfoData["LinkDescription"] = string.Format("BLE client to {0}", bluetoothAddress);
            }

            /// <summary>
            /// Connects to the reader, finds its CCID service, turns on the notifications of
            /// RDR_to_PC and reads the reader's version.
            /// </summary>
            public override bool Connect(int timeoutMs)
            {
                Disconnect();
                BluetoothAddress address;
                if (!BluetoothAddress.TryParse(bluetoothAddress, out address))
                {
                    logger.error("Invalid Bluetooth address {0}", bluetoothAddress);
                    return false;
                }
                Adapter adapter = WindowsAdapter.Instance;
                if (!adapter.Open())
                {
                    logger.error("Bluetooth LE is not available");
                    return false;
                }
                GattConnection connection = adapter.Connect(address, timeoutMs);
                if (connection == null)
                {
                    logger.trace("No connection to {0} within {1} ms", address, timeoutMs);
                    return false;
                }
                gatt = connection;
                GattStream s = new GattStream(connection, this);
                connection.OnDisconnected = s.End;
                if (!VerifyGattProfile() || !connection.Subscribe(rdrToPc, s.Notified))
                {
                    logger.error("Can't open the CCID channel of {0}", address);
                    s.Dispose();
                    return false;
                }
                return Attach(s, string.Format("BLE client connected to {0}", address), timeoutMs);
            }

            /// <summary>
            /// The reader has the (unbonded) CCID service with its Status, PC_to_RDR (written) and
            /// RDR_to_PC (notified) characteristics.
            /// </summary>
            public bool VerifyGattProfile()
            {
                GattConnection connection = gatt;
                GattService service = (connection == null) ? null : connection.FindService(new Guid(BledduDevice.CcidUnbondedServiceUuid));
                if (service == null)
                {
                    logger.error("No CCID service on {0}", bluetoothAddress);
                    return false;
                }
                status = service.Find(new Guid(BledduDevice.CcidUnbondedStatusCharacteristicUuid));
                pcToRdr = service.Find(new Guid(BledduDevice.CcidUnbondedPcToRdrCharacteristicUuid));
                rdrToPc = service.Find(new Guid(BledduDevice.CcidUnbondedRdrToPcCharacteristicUuid));
                if ((status == null) || (pcToRdr == null) || ((pcToRdr.Properties & GattProperties.Write) == 0)
                    || (rdrToPc == null) || ((rdrToPc.Properties & GattProperties.Notify) == 0))
                {
                    logger.error("The CCID service of {0} lacks its characteristics", bluetoothAddress);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Reads the Software Revision String (0x2A28) of the reader.
            /// </summary>
            public bool ReadSoftwareVersion()
            {
                GattConnection connection = gatt;
                GattCharacteristic revision = (connection == null) ? null : connection.FindCharacteristic(new Guid(BledduDevice.SoftwareRevisionCharacteristicUuid));
                byte[] value = (revision == null) ? null : connection.Read(revision.Handle);
                if (value == null)
                {
                    logger.error("No software revision from {0}", bluetoothAddress);
                    return false;
                }
                logger.info("{0}: software revision {1}", bluetoothAddress, Encoding.UTF8.GetString(value));
                return true;
            }

            /// <summary>
            /// Reads the descriptors of the CCID characteristics: RDR_to_PC's Client
            /// Characteristic Configuration must have the notifications on.
            /// </summary>
            public bool GetDescriptors()
            {
                GattConnection connection = gatt;
                if ((connection == null) || (rdrToPc == null))
                    return false;
                bool notifying = false;
                foreach (GattCharacteristic c in new GattCharacteristic[] { status, pcToRdr, rdrToPc })
                {
                    foreach (GattDescriptor d in c.Descriptors)
                    {
                        byte[] value = connection.Read(d.Handle);
                        if (value == null)
                        {
                            logger.error("Can't read descriptor {0} of {1}", d.Uuid, c.Uuid);
                            return false;
                        }
                        if ((c == rdrToPc) && (d.Uuid == GattConnection.ClientCharacteristicConfigurationUuid))
                            notifying = (value.Length > 0) && ((value[0] & 0x01) != 0);
                    }
                }
                if (!notifying)
                    logger.error("RDR_to_PC of {0} does not notify", bluetoothAddress);
                return notifying;
            }

            public override string GetConnectionId()
            {
                return string.Format("BleClient:{0}", bluetoothAddress);
            }

            /// <summary>
            /// The byte stream of the frames over the CCID characteristics; disposing it closes
            /// the GATT connection.
            /// </summary>
            private class GattStream : Stream
            {
                private readonly GattConnection connection;
                private readonly BleClient link;
                private readonly BlockingCollection<byte[]> notified = new BlockingCollection<byte[]>();
                private byte[] current = new byte[0];
                private int offset;

                public GattStream(GattConnection connection, BleClient link)
                {
                    this.connection = connection;
                    this.link = link;
                }

                public void Notified(byte[] value)
                {
                    try
                    {
                        notified.Add(value);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                public void End()
                {
                    notified.CompleteAdding();
                }

                public override int Read(byte[] buffer, int index, int count)
                {
                    while (offset == current.Length)
                    {
                        if (!notified.TryTake(out current, Timeout.Infinite))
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
                    for (int done = 0; done < count; done += MaxWriteLength)
                    {
                        byte[] piece = new byte[Math.Min(MaxWriteLength, count - done)];
                        Array.Copy(buffer, index + done, piece, 0, piece.Length);
                        if (!connection.Write(link.pcToRdr.Handle, piece))
                            throw new IOException("GATT write failed");
                    }
                }

                protected override void Dispose(bool disposing)
                {
                    End();
                    connection.Close();
                    base.Dispose(disposing);
                }

                public override void Flush() { }
                public override bool CanRead { get { return true; } }
                public override bool CanWrite { get { return true; } }
                public override bool CanSeek { get { return false; } }
                public override long Length { get { throw new NotSupportedException(); } }
                public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
                public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
                public override void SetLength(long value) { throw new NotSupportedException(); }
            }
        }
    }
}

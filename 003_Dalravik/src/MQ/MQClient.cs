/*
 * FMQ client. The wire protocol, the only definition of it (the broker stand-in in
 * stubs/fmqserver implements the other end):
 *
 * TCP. Every frame, both ways: int32 big-endian N = bytes that follow, 1 byte type, then the body.
 * In bodies a string is uint16 big-endian byte count + UTF-8; bytes are int32 big-endian count + bytes.
 *   0x01 HELLO  client->broker  string name, byte mode (MQConfig.Mode), int32 heartbeat seconds.
 *                               The first frame of a connection: the client registers under name.
 *   0x02 MSG    both ways       string from, string to, string corrId, byte flags, bytes payload.
 *                               The broker sets from to the sender's name and routes by to.
 *                               flags: 0x01 request, 0x02 reply, 0x04 payload gzip-compressed.
 *   0x03 ACTIVE broker->client  byte active (1/0): this connection's role under its name; the
 *                               first one answers HELLO (the client counts as connected from then).
 *   0x04 PING   client->broker  empty; sent when nothing else was sent for a heartbeat.
 *   0x05 PONG   broker->client  empty. Either side closes a link silent for three heartbeats.
 * Routing of a MSG to a name: each Monitor client of the name gets a copy. Of the other clients,
 * the oldest decides the mode. Default: the oldest is active and gets it, the others stand by.
 * Queue: as Default, and the broker keeps messages while nobody is there. Balance: round robin,
 * all are active. A message to nobody is dropped. Any other mode (Sync) is routed as Default.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;

namespace Dalravik.MQ
{
    /// <summary>
    /// Client of the FMQ broker. Init connects in the background and reconnects whenever the link
    /// drops, trying the addresses of Config.IpAddress in turn. Messages sent while the link is down
    /// wait and go out once it is up. Events are raised on the client's event thread, or on a
    /// handler's own UI thread when it belongs to a Control.
    /// </summary>
    public class MQClient
    {
        const byte HELLO = 0x01, MSG = 0x02, ACTIVE = 0x03, PING = 0x04, PONG = 0x05;
        const byte F_REQUEST = 0x01, F_REPLY = 0x02, F_GZIP = 0x04;
        static readonly Logger logger = Logger.GetLogger();

        readonly TsQueue<MQMessage> _qSend = new TsQueue<MQMessage>();
        readonly TsQueue<Action> _qEvent = new TsQueue<Action>();
        readonly TsMap<string, TaskCompletionSource<MQMessage>> _pending = new TsMap<string, TaskCompletionSource<MQMessage>>();
        readonly TsMap<string, string> _lastRequest = new TsMap<string, string>();
        readonly object _writeLock = new object();
        volatile TcpClient _tcp;
        int _received;
        bool _reported;

        public MQConfig Config { get; set; } = new MQConfig();

        public bool IsInitialized { get; private set; }

        public bool Connected { get; private set; }

        /// <summary>
        /// This client is the active one of its name (see ACTIVE above).
        /// </summary>
        public bool IsMaster { get; private set; }

        public bool Activated => IsMaster;

        /// <summary>
        /// Messages received and not yet handed to OnMQRecd.
        /// </summary>
        public int QueuedCount => Volatile.Read(ref _received);

        public event DlgMsg OnMQRecd;
        public event DlgMsg OnMQSent;
        public event DlgMsg OnMQTimeout;
        public event DlgCfg OnMQContd;
        public event DlgCfg OnMQDiscontd;
        public event DlgActive OnMQActiveChgd;
        public event DlgCommState OnMQCommChgd;

        public void Init()
        {
            AssertExt.assertFalse(IsInitialized, "MQClient already initialized {0}", Config);
            AssertExt.assertFalse(Config.MyName.empty(), "MyName not set");
            IsInitialized = true;
            ThreadExt.thread(true, EventLoop);
            ThreadExt.thread(true, ConnectLoop);
        }

        /// <summary>
        /// To msg.ToName, or to Config.ToName when the message names none.
        /// </summary>
        public void Send(MQMessage msg)
        {
            if (msg.ToName.empty()) msg.ToName = Config.ToName;
            msg.FromName = Config.MyName;
            _qSend.Enqueue(msg);
        }

        /// <summary>
        /// Sends msg and waits for its reply; null, after OnMQTimeout, when none comes in time.
        /// </summary>
        public MQMessage Request(MQMessage msg, int millis)
        {
            var tcs = new TaskCompletionSource<MQMessage>();
            msg.CorrId = Guid.NewGuid().ToString("N");
            _pending[msg.CorrId] = tcs;
            Send(msg);
            if (tcs.Task.Wait(millis)) return tcs.Task.Result;
            _pending.Remove(msg.CorrId);
            Raise(OnMQTimeout, msg);
            return null;
        }

        public void Reply(MQMessage recd, MQMessage reply)
        {
            reply.ToName = recd.FromName;
            reply.CorrId = recd.CorrId;
            Send(reply);
        }

        /// <summary>
        /// Answers the last request received from reqName.
        /// </summary>
        public void Reply(string reqName, MQMessage reply)
        {
            reply.ToName = reqName;
            reply.CorrId = _lastRequest[reqName] ?? string.Empty;
            Send(reply);
        }

        void Raise(Delegate handler, params object[] args)
        {
            if (handler != null) _qEvent.Enqueue(() => DlgUtils.Invoke(handler, args));
        }

        void EventLoop()
        {
            foreach (var action in _qEvent.Consume()) action();
        }

        void ConnectLoop()
        {
            while (true)
            {
                var ip = Config.NextIp;
                try
                {
                    var tcp = new TcpClient { NoDelay = true };
                    if (!tcp.ConnectAsync(ip, Config.Port).Wait(3000)) throw new TimeoutException($"connect {ip}:{Config.Port}");
                    var hb = (int)Config.Heartbeat.TotalSeconds;
                    tcp.ReceiveTimeout = hb > 0 ? hb * 3000 : 0;
                    _tcp = tcp;
                    Write(HELLO, w => { WriteString(w, Config.MyName); w.Write((byte)Config.RcvMode); WriteInt(w, hb); });
                    ReadLoop(tcp, hb);
                }
                catch (Exception ex)
                {
                    if (!Connected) logger.D($"FMQ connect fail {ip}:{Config.Port} {ex.Message}");
                    else logger.W($"FMQ disconnected {Config} {ex.Message}");
                }
                Disconnect();
                Thread.Sleep(1000);
            }
        }

        void Disconnect()
        {
            _tcp?.Close();
            _tcp = null;
            if (IsMaster)
            {
                IsMaster = false;
                Raise(OnMQActiveChgd, Config.MyName, false);
            }
            // A link lost, or the first connect that fails: reported once until the next connect.
            if (!Connected && _reported) return;
            Connected = false;
            _reported = true;
            Raise(OnMQDiscontd, Config);
            Raise(OnMQCommChgd, Config.MyName, false);
        }

        void SendLoop(TcpClient tcp, int heartbeat)
        {
            while (_tcp == tcp)
            {
                var msg = _qSend.Dequeue(heartbeat > 0 ? heartbeat * 1000 : 1000);
                if (_tcp != tcp)
                {
                    // The link this loop served is gone: the message waits for the next one.
                    if (msg != null) _qSend.Enqueue(msg);
                    return;
                }
                try
                {
                    if (msg == null) { if (heartbeat > 0) Write(PING, _ => { }); continue; }
                    WriteMessage(msg);
                    Raise(OnMQSent, msg);
                }
                catch (Exception ex)
                {
                    logger.W($"FMQ send fail {msg} {ex.Message}");
                    tcp.Close();
                    if (msg != null) _qSend.Enqueue(msg);
                    return;
                }
            }
        }

        void WriteMessage(MQMessage msg)
        {
            var payload = msg.ToPayload();
            byte flags = msg.CorrId.empty() ? (byte)0 : _pending.ContainsKey(msg.CorrId) ? F_REQUEST : F_REPLY;
            if (Config.AutoCompressMinSize > 0 && payload.Length >= Config.AutoCompressMinSize)
            {
                payload = payload.zip();
                flags |= F_GZIP;
            }
            Write(MSG, w =>
            {
                WriteString(w, msg.FromName);
                WriteString(w, msg.ToName);
                WriteString(w, msg.CorrId);
                w.Write(flags);
                WriteInt(w, payload.Length);
                w.Write(payload);
            });
        }

        void ReadLoop(TcpClient tcp, int heartbeat)
        {
            var r = new BinaryReader(tcp.GetStream(), Encoding.UTF8);
            while (true)
            {
                var body = new BinaryReader(new MemoryStream(ReadExactly(r, ReadInt(r))));
                var type = body.ReadByte();
                if (type == ACTIVE)
                {
                    // The broker's first ACTIVE answers HELLO: from then on the name is registered.
                    if (!Connected) Registered(tcp, heartbeat);
                    SetActive(body.ReadByte() == 1);
                }
                else if (type == MSG) OnMessage(body);
            }
        }

        void Registered(TcpClient tcp, int heartbeat)
        {
            Connected = true;
            _reported = false;
            logger.I($"FMQ connected {Config}");
            Raise(OnMQContd, Config);
            Raise(OnMQCommChgd, Config.MyName, true);
            ThreadExt.thread(true, () => SendLoop(tcp, heartbeat));
        }

        void SetActive(bool active)
        {
            if (IsMaster == active) return;
            IsMaster = active;
            logger.I($"FMQ {Config.MyName} active={active}");
            Raise(OnMQActiveChgd, Config.MyName, active);
        }

        void OnMessage(BinaryReader body)
        {
            var from = ReadString(body);
            var to = ReadString(body);
            var corrId = ReadString(body);
            var flags = body.ReadByte();
            var payload = ReadExactly(body, ReadInt(body));
            if ((flags & F_GZIP) != 0) payload = payload.unzip();

            var mm = MQMessage.FromPayload(payload);
            mm.FromName = from;
            mm.ToName = to;
            mm.CorrId = corrId;
            if ((flags & F_REPLY) != 0 && _pending.TryRemove(corrId, out var tcs))
            {
                tcs.TrySetResult(mm);
                return;
            }
            if ((flags & F_REQUEST) != 0) _lastRequest[from] = corrId;
            Interlocked.Increment(ref _received);
            var handler = OnMQRecd;
            _qEvent.Enqueue(() =>
            {
                Interlocked.Decrement(ref _received);
                if (handler != null) DlgUtils.Invoke(handler, mm);
            });
        }

        void Write(byte type, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            WriteInt(w, 0);
            w.Write(type);
            body(w);
            var frame = ms.ToArray();
            var n = IPAddress.HostToNetworkOrder(frame.Length - 4);
            BitConverter.GetBytes(n).CopyTo(frame, 0);
            var tcp = _tcp ?? throw new IOException("FMQ not connected");
            lock (_writeLock) tcp.GetStream().Write(frame, 0, frame.Length);
        }

        static void WriteInt(BinaryWriter w, int value) => w.Write(IPAddress.HostToNetworkOrder(value));

        static void WriteString(BinaryWriter w, string value)
        {
            var bs = Encoding.UTF8.GetBytes(value ?? string.Empty);
            w.Write(IPAddress.HostToNetworkOrder((short)bs.Length));
            w.Write(bs);
        }

        static int ReadInt(BinaryReader r) => IPAddress.NetworkToHostOrder(r.ReadInt32());

        static string ReadString(BinaryReader r)
            => Encoding.UTF8.GetString(ReadExactly(r, (ushort)IPAddress.NetworkToHostOrder(r.ReadInt16())));

        static byte[] ReadExactly(BinaryReader r, int count)
        {
            var bs = r.ReadBytes(count);
            if (bs.Length < count) throw new EndOfStreamException("FMQ link closed");
            return bs;
        }
    }
}

/*
 * Wraps an MQTTnet client so callers can connect, publish, subscribe and, for VDA5050 orders,
 * publish a message and block until the matching state reply arrives. The receive handler only
 * enqueues (topic, payload) pairs. A thread started in the constructor drains that queue and
 * either releases a waiting SendWaitVDA5050 call or raises OnMqttReceived through callUiThread.
 * Connect retries until connected, and every disconnect starts a single reconnect thread that
 * reconnects and subscribes again to all topics stored so far. Two atomic flags keep connect
 * attempts and reconnect loops from overlapping.
 */
using System;
using System.Threading;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

using Dalravik.Concurrent;
using Dalravik.Logging;
using Dalravik.Common;
using Dalravik.LINQ;

using static Dalravik.GUI.FormGUIExt;
using static Dalravik.LINQ.AssertExt;
using static Dalravik.LINQ.StringExt;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using MQTTnet.Formatter;

namespace Dalravik.MQ
{
    public class MqttNetClient
    {
        private readonly IMqttClient _client = new MqttFactory().CreateMqttClient();
        private readonly TsQueue<(string topic, string msg)> _qCallback = new(int.MaxValue);
        private static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// Maps keys of the form "orderId-orderUpdateId" to latches held by callers blocked in
        /// SendWaitVDA5050.
        /// </summary>
        private readonly LatchMap<string, string> _mapReq = new();
        /// <summary>
        /// Set for the length of a connect attempt and left set after it succeeds; a failed attempt
        /// and each pass of the reconnect loop clear it.
        /// </summary>
        private readonly AtomicBool _connectStarted = AtomicBool.Create();
        /// <summary>
        /// Keeps at most one _ReconnectLoop thread running at a time.
        /// </summary>
        private readonly AtomicBool _reconnectStarted = AtomicBool.Create();
        private string? _ip;
        private int _port;
        private TimeSpan _reconnectIdle = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Every topic ever subscribed is kept here, because the clean session used in _TryConnect
        /// leaves no subscriptions on the broker after a reconnect.
        /// </summary>
        private readonly TsSet<string> _topics = new();

        public MqttNetClient()
        {
            // A missing payload becomes an empty string; all matching and event dispatch happen
            // later on the _TaskEvent thread.
            _client.UseApplicationMessageReceivedHandler(e =>
            {
                var topic = e.ApplicationMessage?.Topic;
                var msg = e.ApplicationMessage?.Payload == null
                    ? string.Empty
                    : Charset.UTF8.getString(e.ApplicationMessage.Payload);

                _qCallback.Enqueue((topic!, msg!));
            });

            _client.UseDisconnectedHandler(e =>
            {
                StartReconnectLoop();
            });

            // The consumer thread runs for the life of the object; its loop never exits.
            ThreadExt.start(ThreadContext.Default, _TaskEvent);
        }

        public bool Connected => _client.IsConnected;

        public string? ClientId { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }

        public string? WillTopic { get; set; }
        public string? WillPayload { get; set; }
        public bool WillRetain { get; set; } = true;
        public MqttQualityOfServiceLevel WillQos { get; set; } = MqttQualityOfServiceLevel.AtLeastOnce;

        public MqttProtocolVersion ProtocolVersion { get; set; } = MqttProtocolVersion.V311;

        public event Action<string, string>? OnMqttReceived;



        /// <summary>
        /// Blocks the caller until connected, retrying every _reconnectIdle (10 seconds). If
        /// another attempt already holds _connectStarted, _TryConnect returns false and this call
        /// waits and checks again.
        /// </summary>
        public void Connect(string ip, int port = 1883)
        {
            assertFalse(ClientId.empty(), $"MQTT ClientId must be set before Connect");

            _ip = ip;
            _port = port;

            while (true)
            {
                if (_client.IsConnected)
                    return;

                if (_TryConnect())
                    return;

                MonitorExt.wait(_reconnectIdle);
            }
        }

        private bool _TryConnect()
        {
            if (_client.IsConnected)
                return true;

            // Only one thread may run a connect attempt; the others return false at once.
            if (!_connectStarted.TrySetTrue)
                return false;

            // The clean session flag tells the broker to discard session state, so subscriptions
            // have to be sent again after each connect.
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(_ip!, _port)
                .WithProtocolVersion(ProtocolVersion)
                .WithCleanSession(true)
                .WithClientId(ClientId);

            if (!UserName.empty())
            {
                options.WithCredentials(UserName, Password ?? string.Empty);
            }

            // Per MQTT, the broker publishes this will message when the connection drops without a
            // normal disconnect.
            if (!WillTopic.empty())
            {
                var willMsg = new MqttApplicationMessageBuilder()
                .WithTopic(WillTopic)
                .WithPayload(WillPayload ?? string.Empty)
                .WithQualityOfServiceLevel(WillQos)
                .WithRetainFlag(WillRetain)
                .Build();

                options.WithWillMessage(willMsg);
            }

            try
            {
                _client.ConnectAsync(options.Build()).GetAwaiter().GetResult();

                logger.I($"MQTT connected {_ip}:{_port} user={(UserName.empty() ? "anonymous" : UserName)}");
                return true;
            }
            catch (Exception ex)
            {
                // Clears the gate so that the next Connect pass or reconnect pass can try again.
                _ = _connectStarted.TrySetFalse;

                logger.E(ex);

                return false;
            }
        }

        /// <summary>
        /// Each pass waits _reconnectIdle before trying, so the first retry comes 10 seconds after
        /// a drop. If the resubscribe throws, for instance because no topics are stored, the error
        /// is logged and the next pass returns because the client is already connected.
        /// </summary>
        private void _ReconnectLoop()
        {
            try
            {
                while (true)
                {
                    if (_client.IsConnected)
                        return;

                    // Clears the flag left by the last successful connect, also one made by this
                    // loop before the link dropped again. Otherwise _TryConnect would refuse every
                    // retry.
                    _ = _connectStarted.TrySetFalse;

                    try
                    {
                        MonitorExt.wait(_reconnectIdle);

                        if (_TryConnect())
                        {
                            SubscribeTopics().GetAwaiter().GetResult();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Wctx("MQTT reconnect fail " + ex.Message);
                    }
                }
            }
            finally
            {
                // Clearing the flag in finally allows a later disconnect to start a fresh loop.
                _ = _reconnectStarted.TrySetFalse;
            }

        }

        private void StartReconnectLoop()
        {
            if (!_reconnectStarted.TrySetTrue)
                return;

            ThreadExt.start(ThreadContext.Default, _ReconnectLoop);
        }

        public int QueuedCount => _qCallback.Count;

        /// <summary>
        /// An exception while handling one message is logged and the loop moves on to the next.
        /// </summary>
        private void _TaskEvent()
        {
            while (true)
            {
                try
                {
                    var p = _qCallback.Dequeue();
                    var topic = p.topic;
                    var msg = p.msg;

                    // Payloads are parsed only when a request is pending and the topic ends in
                    // "/state" (case ignored); a matched reply goes to its latch and is not raised
                    // as an event.
                    if (!_mapReq.IsEmpty && IsVda5050StateTopic(topic!))
                    {
                        var k = TryGetVda5050Key(msg);
                        if (!k.empty(false) && _mapReq.TryGetValue(k!, out var latch))
                        {
                            latch!.NotifyWith(msg);
                            continue;
                        }
                    }

                    callUiThread(OnMqttReceived!, topic!, msg!);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            }
        }

        private bool IsVda5050StateTopic(string topic) => endWithIC(topic, "/state");
        /// <summary>
        /// For orderId "A1" and orderUpdateId "3" the key is "A1-3", the same format
        /// SendWaitVDA5050 registers. If either field is missing, or parsing throws, the result is
        /// empty and no latch matches.
        /// </summary>
        private string TryGetVda5050Key(string msg)
        {
            try
            {
                var mN = msg.QuickValues("orderId", "orderUpdateId");
                _ = mN.TryGetValue("orderId", out var orderId);
                _ = mN.TryGetValue("orderUpdateId", out var orderUpdateId);

                return (orderId.empty() || orderUpdateId.empty())
                   ? string.Empty
                   : $"{orderId}-{orderUpdateId}";
            }
            catch (Exception ex)
            {
                logger.E(ex);
                return string.Empty;
            }
        }


        /// <summary>
        /// Throws unless connected. Blank names are skipped, and the whole stored set is subscribed
        /// again, not only the new topics.
        /// </summary>
        public Task SubscribeAsync(params string[] topics)
        {
            assertTrue(_client.IsConnected, $"MQTT not connected");

            topics.Where(x => !x.empty()).each(x => _topics.AddOrUpdate(x));

            return SubscribeTopics();
        }

        private Task SubscribeTopics()
        {
            var fs = (from x in _topics
                      where !x.empty()
                      select new MqttTopicFilterBuilder()
                           .WithTopic(x)
                           .WithAtLeastOnceQoS()
                           .Build())
                   .ToArray();

            // Throws when no topic has been stored.
            assertFalse(fs.empty(), $"MQTT topic is empty");

            var t = _client.SubscribeAsync(fs);

            // The continuations only log; callers receive the original subscribe task.
            t.ContinueWith(t => logger.I($"MQTT subscribed " + _topics.logOf()), TaskContinuationOptions.OnlyOnRanToCompletion);
            t.ContinueWith(t => logger.E($"MQTT subscribe fail {t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);

            return t;
        }

        public Task SendAsync(string topic, string msg) => SendAsync(topic, msg, MqttQualityOfServiceLevel.AtLeastOnce, false);
        public Task SendAsync(string topic, string msg, MqttQualityOfServiceLevel qos, bool retain = false)
        {
            assertTrue(_client.IsConnected, $"MQTT not connected");

            return _client.PublishAsync(topic, msg, qos, retain);
        }

        /// <summary>
        /// The key is registered before publishing, so a reply handled by _TaskEvent right after
        /// the publish still finds the latch. A default timeout means one minute. Returns the state
        /// payload, or null on timeout, and the using statement releases the registration on either
        /// path.
        /// </summary>
        public string SendWaitVDA5050(string topic, string sendMsg, string orderId, int orderUpdateId, TimeSpan timeout = default)
        {
            var k = $"{orderId}-{orderUpdateId}";

            using var _ = _mapReq.RegisterAndEnter(k);

            SendAsync(topic, sendMsg);

            if (_.Wait(timeout == default ? TimeSpan.FromMinutes(1) : timeout))
            {
                return _.Payload;
            }
            else
            {
                logger.Wctx("Timeout SendWaitVDA5050 key=" + k + " send=" + sendMsg);
                return null;
            }
        }
    }
}

/*
 * Wraps an MQTTnet client with a blocking connect, automatic reconnect and resubscription, and a
 * request-reply helper for VDA5050 order messages. The receive handler only decodes and queues
 * each message. A dispatcher thread started in the constructor drains that queue: it either
 * completes a waiting request, matched by "orderId-orderUpdateId" from a state topic, or raises
 * OnMqttReceived through callUiThread. A disconnect starts a single reconnect thread, which
 * retries every ten seconds and restores every topic recorded by SubscribeAsync. ClientId must be
 * set before Connect, and SubscribeAsync and SendAsync need a live connection.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.GUI;
using Dalravik.LINQ;
using Dalravik.Logging;
using System;
using System.Threading.Tasks;
using AW= Dalravik.LINQ.AssertExt;
using CO=Dalravik.LINQ.CollectionExt;

namespace Dalravik.MQ;

public class MqttNetClient
{
    static readonly Logger logger = Logger.GetLogger();
    readonly IMqttClient _client = new MqttFactory().CreateMqttClient();
    /// <summary>
    /// Decouples the library's receive callback from handler code, which runs later on the
    /// dispatcher thread.
    /// </summary>
    readonly TsQueue<(string topic, string msg)> _qCallback = new(int.MaxValue);
    /// <summary>
    /// Holds pending SendWaitVDA5050 calls, keyed "orderId-orderUpdateId"; for example, order "A1"
    /// with update 3 gives "A1-3".
    /// </summary>
    readonly LatchMap<string, string> _mapReq = new();
    private string _ip;
    private int _port;
    /// <summary>
    /// Allows only one connect attempt at a time. The flag stays set after a successful connect and
    /// is cleared after a failure or by the reconnect loop.
    /// </summary>
    private readonly AtomicBool _connectStarted = AtomicBool.Create();
    private readonly AtomicBool _reconnectStarted = AtomicBool.Create();
    /// <summary>
    /// Holds every topic ever subscribed, so the reconnect loop can subscribe to all of them again.
    /// </summary>
    private readonly TsSet<string> _topics = new();

    public event Action<string,string> OnMqttReceived;
    public bool Connected => _client.IsConnected;
    public string ClientId { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string WillTopic { get; set; }
    public string WillPayload { get; set; }
    public bool WillRetain { get; set; } = true;
    public MQTTnet.Protocol.MqttQualityOfServiceLevel WillQos { get; set; } = MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce;
    public MQTTnet.Formatter.MqttProtocolVersion ProtocolVersion { get; set; } = MQTTnet.Formatter.MqttProtocolVersion.V311;
    private TimeSpan _reconnectIdle = TimeSpan.FromSeconds(10);

    public MqttNetClient()
    {
        _client.UseApplicationMessageReceivedHandler(e =>
        {
            string topic = e.ApplicationMessage?.Topic;
            // A missing payload becomes an empty string, so handlers never receive a null message.
            string msg = e.ApplicationMessage?.Payload==null ? string.Empty : Charset.UTF8.getString(e.ApplicationMessage.Payload);
            _qCallback.Enqueue((topic, msg));
        });
        _client.UseDisconnectedHandler(e =>
        {
            StartReconnectLoop();
        });
        ThreadContext.Default.start(_TaskEvent);
    }
    public void Connect(string ip, int port = 1883)
    {
        AW.assertFalse(ClientId.empty(true), "MQTT ClientId must be set before Connect");
        _ip = ip;
        _port = port;
        // Returns once a connect succeeds. While another attempt holds the guard, TryConnect
        // returns false, so the loop waits and checks the connection again.
        while (!_client.IsConnected)
        {
            if (TryConnect())
                return;
            MonitorExt.wait(_reconnectIdle);
        }
    }
    private bool TryConnect()
    {
        if (_client.IsConnected)
            return true;
        if (!_connectStarted.TrySetTrue)
            return false;

        // With a clean session the broker keeps no subscriptions across connections, which is why
        // a reconnect must subscribe again.
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(_ip, _port)
            .WithProtocolVersion(ProtocolVersion)
            .WithCleanSession()
            .WithClientId(ClientId);
        if (!UserName.empty(true))
            builder.WithCredentials(UserName, Password??string.Empty);
        if (!WillTopic.empty(true))
        {
            var willMsg = new MqttApplicationMessageBuilder()
                    .WithTopic(WillTopic)
                    .WithPayload(WillPayload??string.Empty)
                    .WithQualityOfServiceLevel(WillQos)
                    .WithRetainFlag(WillRetain)
                    .Build();
            builder.WithWillMessage(willMsg);
        }
        try
        {
            // Blocks the calling thread until the connect finishes or throws.
            _client.ConnectAsync(builder.Build()).GetAwaiter().GetResult();
            logger.I($"MQTT connected {_ip}:{_port} user={(UserName.empty(true) ? "anonymous" : UserName)}");
        }
        catch (Exception ex)
        {
            // Clearing the guard on failure lets the next attempt proceed.
            _ = _connectStarted.TrySetFalse;
            logger.E(ex);
            return false;
        }
        return true;
    }
    private void ReconnectLoop()
    {
        try
        {
            while (!_client.IsConnected)
            {
                // Clears the connect guard on each pass, because a connection that dropped after a
                // successful TryConnect, also one of this loop, still holds it set and every later
                // attempt would return false.
                _ = _connectStarted.TrySetFalse;
                try
                {
                    MonitorExt.wait(_reconnectIdle);
                    if (TryConnect() )
                    {
                        // With no recorded topics, the subscribe assertion throws. The exception
                        // is logged here, and the loop then ends because the client is connected.
                        SubscribeTopics().GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex)
                {
                    logger.Wctx($"MQTT reconnect fail {ex.Message}");
                }
            }
        }
        finally
        {
            // Clearing this flag in finally lets a later disconnect start a new loop.
            _ = _reconnectStarted.TrySetFalse;
        }
    }
    private void StartReconnectLoop()
    {
        // Only the caller that sets the flag starts a thread, so overlapping disconnect events
        // share one loop.
        if (_reconnectStarted.TrySetTrue)
            ThreadContext.Default.start(ReconnectLoop);
    }
    public int QueuedCount => _qCallback.Count;
    void _TaskEvent()
    {
        while (true)
        {
            try
            {
                var (topic, msg) = _qCallback.Dequeue();
                // State messages are parsed only while a request is pending; otherwise every
                // message goes straight to OnMqttReceived.
                if (!_mapReq.IsEmpty && IsVda5050StateTopic(topic))
                {
                    var key = TryGetVda5050Key(msg);
                    if (!key.empty(false) && _mapReq.TryGetValue(key, out var latch))
                    {
                        latch.NotifyWith(msg);
                        // A matched reply goes only to the waiting caller and is not raised as an
                        // event.
                        continue;
                    }
                }
                OnMqttReceived.callUiThread(topic, msg);
            }
            catch (Exception ex)
            {
                // Errors are logged per message, so the dispatcher loop keeps running.
                logger.E(ex);
            }
        }
    }
    private bool IsVda5050StateTopic(string topic)
    {
        //vda5050/robot-001/state
        return topic.endWithIC("/state");
    }
    private string TryGetVda5050Key(string msg)
    {
        try
        {
            var map = msg.QuickValues("orderId", "orderUpdateId");
            map.TryGetValue("orderId", out var orderId);
            map.TryGetValue("orderUpdateId", out var orderUpdateId);
            // If either field is missing, the key is empty and matches nothing, so the message is
            // raised as an event instead.
            if (orderId.empty(true) || orderUpdateId.empty(true))
                return string.Empty;
            return $"{orderId}-{orderUpdateId}";
        }
        catch (Exception ex)
        {
            logger.E(ex);
            return string.Empty;
        }
    }
    public Task SubscribeAsync(params string[] topics)
    {
        AW.assertTrue(_client.IsConnected, "MQTT not connected");
        // Blank topics are dropped and the set ignores duplicates. Topics are recorded before
        // subscribing, so a reconnect restores them even if this subscribe fails.
        topics.where(x => !x.empty(true)).each(x => _topics.AddOrUpdate(x));
        return SubscribeTopics();
    }
    private Task SubscribeTopics()
    {
        // Subscribes to all recorded topics, not just the new ones, each at QoS 1.
        var filters = _topics.where(x => !x.empty(true)).select(topic =>
        {
            var opts = new MqttTopicFilterBuilder()
                .WithTopic(topic)
                .WithAtLeastOnceQoS()
                .Build();
            return opts;
        }).ToArray();
        AW.assertFalse(filters.empty(), "MQTT topic is empty");

        var subTask = _client.SubscribeAsync(filters);

        // The logging continuations do not change the returned task, so callers still see a fault.
        subTask.ContinueWith(t =>
        {
            logger.I($"MQTT subscribed {_topics.logOf(",")}");
        }, TaskContinuationOptions.OnlyOnRanToCompletion);

        subTask.ContinueWith(t =>
        {
            logger.E($"MQTT subscribe fail {t.Exception}");
        }, TaskContinuationOptions.OnlyOnFaulted);

        return subTask;
    }
    public Task SendAsync(string topic,string msg)
    {
        return SendAsync(topic, msg, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
    }
    public Task SendAsync(string topic, string msg, MQTTnet.Protocol.MqttQualityOfServiceLevel qos, bool retain=false)
    {
        AW.assertTrue(_client.IsConnected, "MQTT not connected");
        return _client.PublishAsync(topic,msg,qos,retain);
    }
    public string SendWaitVDA5050(string topic,string sendMsg, string orderId, int orderUpdateId, TimeSpan timeout=default)
    {
        var key = $"{orderId}-{orderUpdateId}";
        // Registering before publishing means a reply that arrives before Wait starts still finds
        // its latch.
        using var wait=_mapReq.RegisterAndEnter(key, null);
        // The publish task is not awaited, so the result depends only on whether a matching state
        // message arrives.
        SendAsync(topic, sendMsg);
        // A default timeout means one minute, so zero cannot request an immediate return. On
        // timeout the method returns null.
        if (wait.Wait(timeout==default ? TimeSpan.FromMinutes(1) : timeout))
            return wait.Payload;
        logger.Wctx($"Timeout SendWaitVDA5050 key={key} send={sendMsg}");
        return null;
    }
}

/*
 * Wraps one process-wide MQ client that every subclass instance shares through static fields. Each
 * constructor call subscribes that instance's handlers to the client's events, so incoming
 * messages pass through OnFilter and reach the subclass's OnMQRecd override. Connect configures
 * and starts the client and may succeed only once, while the send, request and reply helpers all
 * forward to the same client.
 */
using Dalravik.Logging;
using Dalravik.MQ;
using Dalravik.LINQ;

namespace LorreLor.Adapter.Channel
{
    public abstract class FmqComm
    {
        protected static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// Static, so all instances send on and receive from one connection and one queue.
        /// </summary>
        protected static readonly MQClient smqc = new MQClient();

        protected bool IsMQActive => smqc.IsMaster;
        public string FilterName { get; set; }
        public string DestName { get; set; }

        public int QueuedCount => smqc.QueuedCount;

        public FmqComm()
        {
            BindMqEvents();
        }

        protected void Connect(MQConfig cfg)
        {
            logger.I($"FMQ {nameof(Connect)} {cfg}");
            // Throws when the shared client is already initialised, so a second Connect from any
            // instance fails.
            AssertExt.assertFalse(smqc.IsInitialized, "Already FMQ inited");
            smqc.Config = cfg;
            smqc.Init();
            logger.I($"Fmq Channel create, From={cfg.MyName} To={cfg.ToName} mode={cfg.RcvMode}");
        }

        private void BindMqEvents()
        {
            smqc.OnMQContd += OnMQContd;
            smqc.OnMQDiscontd += OnMQDiscontd;
            smqc.OnMQTimeout += OnMQTimeout;
            smqc.OnMQRecd += OnFilter;
            smqc.OnMQActiveChgd += OnMQActiveChgd;
        }

        private void UnbindMqEvents()
        {
            smqc.OnMQContd -= OnMQContd;
            smqc.OnMQDiscontd -= OnMQDiscontd;
            smqc.OnMQTimeout -= OnMQTimeout;
            smqc.OnMQRecd -= OnFilter;
            smqc.OnMQActiveChgd -= OnMQActiveChgd;
        }

        protected void Send(MQMessage mqm) => smqc.Send(mqm);
        /// <summary>
        /// Waits up to millis for a reply; the default is 60 * 1000 = 60000 milliseconds.
        /// </summary>
        protected MQMessage Request(MQMessage mqm, int millis = 60 * 1000) => smqc.Request(mqm, millis);
        protected void Reply(MQMessage recd, MQMessage reply) => smqc.Reply(recd, reply);
        protected void Reply(string reqName, MQMessage reply) => smqc.Reply(reqName, reply);



        /// <summary>
        /// Overwrites the caller's message ToName before sending.
        /// </summary>
        protected void MqSendToCim(MQMessage mqm, string toName)
        {
            mqm.ToName = toName;
            smqc.Send(mqm);
        }

        protected void MqSendToLorrelor(MQMessage mqm, string toName)
        {
            mqm.ToName = toName;
            smqc.Send(mqm);
        }

        protected void MqReply(MQMessage recd, MQMessage mqm)
        {
            smqc.Reply(recd, mqm);
        }



        private void OnFilter(MQMessage mqm)
        {
            // An empty FilterName passes every message; otherwise only messages whose FromName
            // equals it exactly, case-sensitively, reach OnMQRecd.
            if (StringExt.empty(FilterName, false) || FilterName.Equals(mqm.FromName))
                OnMQRecd(mqm);
        }

        protected virtual void OnMQActiveChgd(string name, bool active)
        {

        }

        protected virtual void OnMQContd(MQConfig cfg)
        {

        }

        protected virtual void OnMQDiscontd(MQConfig cfg)
        {

        }

        protected virtual void OnMQTimeout(MQMessage mqm)
        {

        }

        protected virtual void OnMQRecd(MQMessage mqm)
        {

        }
    }
}

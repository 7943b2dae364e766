/*
 * Wraps one message-queue client shared by all subclass instances: Connect configures and starts
 * it once, the constructor subscribes the instance's virtual handlers, and received messages pass
 * a sender filter before OnMQRecd. Send, Request and Reply forward to that client.
 */
using System;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.MQ;

namespace LorreLor.Adapter.Channel
{
    public abstract class FmqComm
    {
        protected static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// Static, so every instance of every subclass sends and listens through this one client.
        /// </summary>
        protected static readonly MQClient smqc = new MQClient();

        protected bool IsMQActive => smqc.Activated;
        public string FilterName { get; set; }
        public string DestName { get; set; }
        public int QueuedCount => smqc.QueuedCount;



        public FmqComm()
        {
            // Each instance subscribes separately, so with several alive, one received message
            // reaches each instance's filter.
            BindMqEvents();
        }

        protected void Connect(MQConfig cfg)
        {
            logger.I($"FMQ {nameof(Connect)} {cfg}");
            // With the client shared, only the first Connect across all instances passes this
            // check.
            AssertExt.assertFalse(smqc.IsInitialized, "Already FMQ inited");

            smqc.Config = cfg;
            smqc.Init();
            logger.I($"Fmq Channel create, From={cfg.MyName} To={cfg.ToName} mode={cfg.RcvMode}");
        }

        private void BindMqEvents()
        {
            smqc.OnMQActiveChgd += OnMQActiveChgd;
            smqc.OnMQContd += OnMQContd;
            smqc.OnMQDiscontd += OnMQDiscontd;
            smqc.OnMQTimeout += OnMQTimeout;
            smqc.OnMQRecd += OnFilter;
        }

        private void UnbindMqEvents()
        {
            smqc.OnMQActiveChgd -= OnMQActiveChgd;
            smqc.OnMQContd -= OnMQContd;
            smqc.OnMQDiscontd -= OnMQDiscontd;
            smqc.OnMQTimeout -= OnMQTimeout;
            smqc.OnMQRecd -= OnFilter;
        }

        protected void Send(MQMessage mqm) => smqc.Send(mqm);
        /// <summary>
        /// Waits up to millis ms for the answer, one minute by default.
        /// </summary>
        protected MQMessage Request(MQMessage mqm, int millis = 60000) => smqc.Request(mqm, millis);
        protected void Reply(MQMessage recd, MQMessage reply) => smqc.Reply(recd, reply);
        protected void Reply(string reqName, MQMessage reply) => smqc.Reply(reqName, reply);



        protected void MqSendToCim(MQMessage mqm, string toName)
        {
            // Sets the destination on the caller's message object before sending.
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
            // An empty FilterName accepts any sender; otherwise only an exact FromName match is
            // handed on.
            if (StringExt.empty(FilterName, false) || FilterName.Equals(mqm.FromName))
                OnMQRecd(mqm);
        }

        protected virtual void OnMQActiveChgd(string name, bool active) { }
        protected virtual void OnMQContd(MQConfig cfg) { }
        protected virtual void OnMQDiscontd(MQConfig cfg) { }
        protected virtual void OnMQTimeout(MQMessage mqm) { }
        protected virtual void OnMQRecd(MQMessage mqm) { }

    }



}

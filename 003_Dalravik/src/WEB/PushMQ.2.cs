/*
 * Pushes message-queue messages to an HTTP client. Each request attaches a handler to the MQClient
 * named by SpringObjName, and that handler queues each message's field text into the inherited qq.
 * The request then runs PushToClient and the OnPushEnd hook. The finally block detaches the
 * handler and undoes the dlgCount increment even when pushing throws.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Dalravik.MQ;
using Spring.Context.Support;

namespace Dalravik.WEB
{
    [Obsolete("Use PushSSE")]
    public class PushMQ : PushIIS, IReadOnlySessionState
    {
        public PushMQ()
        {
            this.SpringObjName = "mq";
        }

        /// <summary>
        /// Resolved from the Spring context on every access, so subscribing and unsubscribing each
        /// do their own lookup by the current SpringObjName.
        /// </summary>
        private MQClient mq
        {
            get
            {
                return (MQClient)ContextRegistry.GetContext().GetObject(this.SpringObjName) as MQClient;
            }
        }

        protected string SpringObjName { get; set; }

        public override void ProcessRequest(HttpContext ctx)
        {
            try
            {
                mq.OnMQRecd += mq_OnMQRecd;
                Interlocked.Increment(ref dlgCount); //有重用的可能性，所以在该处也需要增加计数
                PushToClient(ctx);
                OnPushEnd(ctx, mq);
            }
            finally
            {
                mq.OnMQRecd -= mq_OnMQRecd;
                Interlocked.Decrement(ref dlgCount); //有重用的可能性，所以在该处也需要减少计数
            }
        }

        protected virtual void OnPushEnd(HttpContext ctx, MQClient mq)
        {
        }

        private void mq_OnMQRecd(MQMessage mm)
        {
            qq.Enqueue(mm.GetField().ToString());
        }
    }
}

/*
 * Pushes each message raised by a Spring-managed MQClient to the browser as SSE by enqueuing the
 * message's field text and streaming through PushIIS. Read-only session state lets long-lived
 * streams run without holding the session lock.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Logging;
using Spring.Context.Support;
namespace Dalravik.WEB
{
	[Obsolete("Use PushSSE")]
	public	class PushMQ : PushIIS, IReadOnlySessionState, IRequiresSessionState
	{
		public PushMQ()
		{
			this.SpringObjName = "mq";
		}

		protected string SpringObjName { get; set; }

		private MQ.MQClient mq
			=> (MQ.MQClient)ContextRegistry.GetContext().GetObject(SpringObjName);

		public override void ProcessRequest(HttpContext ctx)
		{
			try {
				mq.OnMQRecd	+= mq_OnMQRecd;
				System.Threading.Interlocked.Increment(ref dlgCount);
				PushToClient(ctx);
				OnPushEnd(ctx, mq);
			} finally {
				mq.OnMQRecd	-= mq_OnMQRecd;
				System.Threading.Interlocked.Decrement(ref dlgCount);
			}
		}

		protected virtual void OnPushEnd(HttpContext ctx, MQ.MQClient mq)
		{}

		void mq_OnMQRecd(MQ.MQMessage mm)
		{
			qq.Enqueue(mm.GetField().ToString());
		}
	}
}

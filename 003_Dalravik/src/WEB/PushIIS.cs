/*
 * Streams Server-Sent Events from the queue qq to one client. A subclass fills qq and calls
 * PushToClient from ProcessRequest, which blocks until the client leaves or the thread is aborted.
 * IsReusable is false, so each request gets its own handler and queue, while dlgCount is static
 * and shared.
 */
using System;
using System.Web;
using Dalravik;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.MODEL;
using Dalravik.SQL;
using Dalravik.Utils;
namespace Dalravik.WEB
{
	[Obsolete("Use PushSSE")]
	public	abstract class PushIIS : IHttpHandler
	{
		protected static Logger	logger	= Logger.GetLogger();
		protected bool Logging { get; set; }
		protected TsQueue<string> qq = new TsQueue<string>(int.MaxValue);
		protected static int dlgCount = 0;

		public abstract void ProcessRequest(HttpContext ctx);

		public PushIIS()
		{
			this.KeepAlive = true;
		}

		protected bool KeepAlive { get; set; }

		public bool IsReusable => false;

		protected void PushToClient(HttpContext ctx)
		{
			var response	= ctx.Response;
			response.ContentType=("text/event-stream");
			response.Cache.SetCacheability(HttpCacheability.NoCache);
			if (this.KeepAlive) {
				response.AddHeader("Connection", "Keep-Alive");
			}
			while (true) { try {
				var dat = qq.Dequeue(2000);
				if (!response.IsClientConnected) break;
				if (dat.empty(true)) continue;
				if (this.IgnoreThis(ctx, dat)) continue;
				if (Logging) logger.I(dat);
				// "data: ...\n\n" is one SSE event: the blank line ends it, and Flush sends it at
				// once.
				response.Write($"data: {dat}\n\n");
				response.Flush();
				if (!response.IsClientConnected) break;
			} catch (System.Threading.ThreadAbortException e) {
				logger.E(e);
				break;
			} catch (Exception e) {
				logger.E(e);
			} }
		}

		protected virtual bool IgnoreThis(HttpContext ctx, string recd)
		{
			return false;
		}
	}
}

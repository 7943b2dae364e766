/*
 * Streams Server-Sent Events to one client from a queue that other threads fill with Send. The
 * caller sets HttpCtx and calls Accept, which blocks until the client disconnects or the thread is
 * aborted. A static count of open streams is kept. When a NativeSqlSupport is given, it is written
 * as this host's WebCounter row at start and end.
 */
using System;
using System.Linq;
using System.Threading;
using System.Web;
using Dalravik;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.MODEL;
using Dalravik.SQL;
namespace Dalravik.WEB
{
	public class PushSSE
	{
		static readonly Logger	logger		= Logger.GetLogger();
		readonly TsQueue<string> _qSse	= new TsQueue<string>(int.MaxValue);
		static int acceptedCount;
		static readonly	string hostName = EnvironmentExt.HostName;

		public static int AcceptedCount { get { return acceptedCount; } }
		public HttpContextBase HttpCtx { get; set; }
		public bool Logging { get; set; }
		public void Send(string msg) { this._qSse.Enqueue(msg); }

		public void Accept(NativeSqlSupport nss = null)
		{
			Interlocked.Increment(ref acceptedCount);
			if (nss != null) {
				NssContext.Tables.Create<WebCounter>(nss);
				UpdateHitDB(nss);
			}
			logger.I("PushSSE start {0}", AcceptedCount);
			var response	= HttpCtx.Response;
			response.ContentType	=("text/event-stream");
			response.Cache.SetCacheability(HttpCacheability.NoCache);
			response.AddHeader("Connection", "Keep-Alive");
			// Unbuffered output plus Flush sends each event as soon as it is written.
			response.BufferOutput	=false;
			try { while (true) { try {
				var dat = _qSse.Dequeue(1000);
				if (!response.IsClientConnected) break;
				if (dat.empty(true)) continue;
				if (Logging) logger.I(dat);
				response.Write($"data: {dat}\n\n");
				response.Flush();
				if (!response.IsClientConnected) break;
			} catch (ThreadAbortException ex) {
				logger.E(ex);
				break;
			} catch (Exception ex) {
				logger.E(ex);
			} } } finally {
			Interlocked.Decrement(ref acceptedCount);
			logger.I("PushSSE ended {0}", AcceptedCount);
			UpdateHitDB(nss);
			}
		}

		private void UpdateHitDB(NativeSqlSupport nss)
		{ if (nss != null) {
			if (nss.AsQueryable<WebCounter>().Where(x => x.MachineName==hostName)
				.sqlUpdate(x => x.ConnectionCount==AcceptedCount && x.ChgTime==DateTime.Now)==0) {
				nss.AsQueryable<WebCounter>().sqlAdd(new WebCounter{
					 MachineName	= hostName,
					 ConnectionCount = AcceptedCount,
					 ChgTime		= DateTime.Now
				});
			}
		} }
	}
}

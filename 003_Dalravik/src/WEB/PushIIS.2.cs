/*
 * Obsolete IHttpHandler base that streams queued strings to one client as server-sent events.
 * Derived handlers implement ProcessRequest and call PushToClient, which holds the request thread
 * in a loop. The loop takes an item from qq with a 2000 wait, skips empty items and those
 * IgnoreThis rejects, writes each as a "data:" event and flushes. It stops when the client
 * disconnects or the thread is aborted.
 */
using Dalravik.Concurrent;
using Dalravik.Logging;
using Dalravik.LINQ;
using System;
using System.Threading;
using System.Web;

namespace Dalravik.WEB
{
    [Obsolete("Use PushSSE")]
    public abstract class PushIIS : IHttpHandler
    {
        protected TsQueue<string> qq = new TsQueue<string>(int.MaxValue);
        protected bool Logging { get; set; }
        public PushIIS()
        {
            KeepAlive = true;
        }
        protected bool KeepAlive { get; set; }

        public bool IsReusable { get { return false; } }

        public abstract void ProcessRequest(HttpContext ctx);

        protected static Logger logger = Logger.GetLogger();
        protected static int dlgCount = 0;

        protected void PushToClient(HttpContext ctx)
        {
            var response = ctx.Response;

            response.ContentType = "text/event-stream";
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            if (KeepAlive)
            {
                response.AddHeader("Connection", "Keep-Alive");
            }

            while (true)
            {
                try
                {
                    // The timed wait lets the loop re-check the connection even when nothing is
                    // queued; an empty result is skipped.
                    var recd = qq.Dequeue(2000);
                    if (!response.IsClientConnected) break;
                    if (recd.empty(true)) continue;
                    if (IgnoreThis(ctx, recd)) continue;
                    if (Logging) logger.I(recd);
                    
                    // The blank line after the data line ends the event for the client.
                    response.Write($"data: {recd}\n\n");
                    response.Flush();

                    if (!response.IsClientConnected)
                        break;
                }
                catch (ThreadAbortException e)
                {
                    logger.E(e);
                    break;
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }

        /// <summary>
        /// Override to drop a message for this client; the base passes everything.
        /// </summary>
        protected virtual bool IgnoreThis(HttpContext ctx, string recd)
        {
            return false;
        }
    }
}

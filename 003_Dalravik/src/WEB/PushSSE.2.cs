/*
 * Server-sent event channel for one connection. Send only enqueues, and Accept, run on the request
 * thread, drains the queue into the response until the client goes away. A static counter tracks
 * how many Accept loops are running across all instances. When a NativeSqlSupport is passed,
 * Accept creates the WebCounter table and writes the count into this host's row on entry and again
 * on exit.
 */
using Dalravik.Concurrent;
using Dalravik.Logging;
using Dalravik.MODEL;
using Dalravik.SQL;
using Dalravik.LINQ;
using System;
using System.Linq;
using System.Threading;
using System.Web;

namespace Dalravik.WEB
{
    public class PushSSE
    {
        private readonly TsQueue<string> _qSse = new TsQueue<string>(int.MaxValue);

        #region Property
        /// <summary>
        /// Must be set before Accept, which reads its Response.
        /// </summary>
        public HttpContextBase HttpCtx { get; set; }
        public bool Logging { get; set; }
        /// <summary>
        /// Shared by concurrent requests, hence the Interlocked updates.
        /// </summary>
        static int acceptedCount;
        public static int AcceptedCount { get => acceptedCount; }
        #endregion

        public void Send(string msg)
        {
            _qSse.Enqueue(msg);
        }

        static readonly Logger logger = Logger.GetLogger();
        static readonly string hostName = EnvironmentExt.HostName;

        public void Accept(NativeSqlSupport nss = null)
        {
            // Counted before the first database write, so the row includes this connection.
            Interlocked.Increment(ref acceptedCount);
            if (nss != null)
            {
                NssContext.Tables.Create<WebCounter>(nss);
                UpdateHitDB(nss);
            }

            logger.I("PushSSE start {0}", AcceptedCount);
            var response = HttpCtx.Response;
            response.ContentType = "text/event-stream";

            response.Cache.SetCacheability(HttpCacheability.NoCache);
            response.AddHeader("Connection", "Keep-Alive");
            // Unbuffered output plus Flush sends each event as soon as it is written.
            response.BufferOutput = false;

            try { while (true)
            {
                try
                {
                    // Waits up to 1000 so a disconnect is noticed even when no messages arrive.
                    var recd = _qSse.Dequeue(1000);
                    if (!response.IsClientConnected) break;
                    if (recd.empty(true)) continue;
                    if (Logging) logger.I(recd);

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
            } } finally {
            // Runs once the loop ends, by disconnect or abort (re-raised after its catch). Decremented
            // before the final write, so the row reflects this connection leaving.
            Interlocked.Decrement(ref acceptedCount);
            logger.I("PushSSE ended {0}", AcceptedCount);
            UpdateHitDB(nss);
            }
        }

        private void UpdateHitDB(Dalravik.SQL.NativeSqlSupport nss)
        {
            // Without a provider, both writes are skipped.
            if (nss != null)
            {                                
                // Stores the current count and time in the row for this host name. When no row was
                // updated, a new one is inserted.
                var update = nss.AsQueryable<WebCounter>().Where(x => x.MachineName == hostName).
                    sqlUpdate(x => x.ConnectionCount == AcceptedCount && x.ChgTime == DateTime.Now);
                    
                if (update == 0)
                    nss.AsQueryable<WebCounter>().sqlAdd(new WebCounter
                    {
                        MachineName = hostName,
                        ConnectionCount = AcceptedCount,ChgTime= DateTime.Now
                    });
            }
        }
    }
}

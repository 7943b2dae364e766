/*
 * Logs each message that passes the filter with a fresh taskid and the queued count, and does
 * nothing else with it.
 */
using System;
using Dalravik.LINQ;
using Dalravik.MQ;

namespace LorreLor.Adapter.Service
{
    public class LorreLorService : BaseService
    {
        public void Init()
        {
            logger.I($"[{GetType().Name}] fmq ready filter={FilterName} from={smqc.Config.MyName}, to={smqc.Config.ToName}, mode={smqc.Config.RcvMode}");
        }

        protected override void OnMQRecd(MQMessage mqm)
        {
            var taskid = Guid.NewGuid().ToString("N");
            logger.I($"taskid={taskid}, recd message from lorrelor, qc={QueuedCount} event-name={mqm.ContentString}");
        }
    }
}

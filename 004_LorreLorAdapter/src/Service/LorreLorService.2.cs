using System;
using Dalravik.LINQ;
using Dalravik.MQ;
using LorreLor.Adapter.Channel;
using System.Collections.Concurrent;

namespace LorreLor.Adapter.Service
{
    /// <summary>
    /// Listens for messages from the lorrelor source; each received message is only logged with a
    /// fresh task id and the current queue count.
    /// </summary>
    public class LorreLorService : BaseService
    {
        public void Init()
        {
            logger.I($"[{GetType().Name}] fmq ready filter={FilterName} from={smqc.Config.MyName}, to={smqc.Config.ToName}, mode={smqc.Config.RcvMode}");
        }

        protected override void OnMQRecd(MQMessage mqm)
        {
            string taskid = Guid.NewGuid().ToString("N");

            logger.I($"taskid={taskid}, recd message from lorrelor, qc={QueuedCount} event-name={mqm.ContentString}");
        }
       
    }
}

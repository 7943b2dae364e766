/*
 * Handles ecim messages on background tasks, at most 100 at once: each gets a task id, its COMMAND
 * field picks a handler, and the BIN handler splits the payload into a quoted lot id and a bin
 * string. Timings and errors are logged per task.
 */
using LorreLor.Adapter.Channel;
using Dalravik.LINQ;
using Dalravik.MQ;
using System;
using System.Threading;
using System.Threading.Tasks;
using LorreLor.Adapter.Utils;

namespace LorreLor.Adapter.Service
{
    public class ECimService : BaseService
    {
        private readonly SemaphoreSlim _sema = new SemaphoreSlim(100); // <-- 동시 실행 수 제어

        public void Init()
        {
            logger.I($"[{GetType().Name}] fmq ready filter={FilterName} from={smqc.Config.MyName}, to={smqc.Config.ToName}, mode={smqc.Config.RcvMode}");
        }

        protected override void OnMQRecd(MQMessage mqm)
        {
            string taskid = Guid.NewGuid().ToString("N");
            logger.I($"taskid={taskid}, recd message from ecim, qc={QueuedCount} event-name={mqm.ContentString}");

            // Blocks the receive callback while 100 tasks are running, holding back further
            // dispatch until one finishes.
            _sema.Wait();
            Task.Run(() =>
            {
                try
                {
                    try
                    {
                        using (TpsTimer timer = MeasureLogic())
                        {
                            object data = mqm.GetField();
                            string cmdstr = mqm.GetField("COMMAND").ToString();
                            // NotDefined, passed as the fallback, does no work but still reaches
                            // the completion log.
                            var ct = EnumExt.enumOf<CmdType>(CmdType.NotDefined, cmdstr);
                            switch (ct)
                            {
                                case CmdType.NotDefined:
                                    break;
                                case CmdType.BIN:
                                    BinHandle(taskid, mqm);
                                    break;
                            }
                            logger.I($"taskid={taskid}, complete[{timer.ElapsedMilliseconds}ms], qc={QueuedCount} cmd={cmdstr} data={data} ");
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure inside the timed block, including a null COMMAND field, is
                        // logged here and the task ends.
                        logger.E($"taskid={taskid}, Measure exception. error={e}");
                    }
                }
                finally
                {
                    // Released in finally so a failed task still frees its slot.
                    _sema.Release();
                }
            });
        }

        public void BinHandle(string taskid, MQMessage mqm)
        {
            try
            {
                var cmdstr = mqm.GetField("COMMAND")?.ToString();
                var data = mqm.GetField()?.ToString() ?? string.Empty;
                var first = data.IndexOf('"');
                var last = data.IndexOf('"', first + 1);
                // Without a first quote, the second search starts at 0 and also finds none, so
                // both indices are -1 and this check fails.
                AssertExt.assertTrue(first != -1 && last != -1, $"data type is not found (format exception), msg={data}");
                // For data "LOT01" 1 2 3, first is 0 and last 6, so lotId is LOT01 and strBins is
                // 123.
                string lotId = data.Substring(first + 1, last - first - 1);
                string strBins = data.Substring(last + 1).Replace(" ", "");

                using (TpsTimer timer = MeasureDatabase())
                {
                    logger.I($"taskid={taskid}, database completed [{timer.ElapsedMilliseconds}ms], bin={strBins}");
                }
            }
            catch (Exception e)
            {
                logger.E($"taskid={taskid}, error={e}");
            }
        }
    }
}

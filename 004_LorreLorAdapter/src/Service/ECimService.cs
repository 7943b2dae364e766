/*
 * Takes each received message, runs it on a thread-pool task, and dispatches it by its cmd field.
 * BIN commands are turned into a comma-joined argument string and passed to a stored procedure,
 * with timings and failures logged under a per-message taskid.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalravik.LINQ;
using Dalravik.MQ;
using LorreLor.Adapter.Utils;

namespace LorreLor.Adapter.Service
{
    public class ECimService : BaseService
    {
        /// <summary>
        /// Caps in-flight handler tasks at 100; the 101st message blocks the receive callback until
        /// one finishes.
        /// </summary>
        readonly SemaphoreSlim _sema = new SemaphoreSlim(100);

        public void Init()
        {
            logger.I($"[{GetType().Name}] fmq ready filter={FilterName} from={smqc.Config.MyName}, to={smqc.Config.ToName}, mode={smqc.Config.RcvMode}");
        }

        protected override void OnMQRecd(MQMessage mqm)
        {
            string taskid = Guid.NewGuid().ToString("N");
            logger.I($"taskid={taskid}, recd message from ecim, qc={QueuedCount} event-name={mqm.ContentString}");
            // Taken before Task.Run and released in finally, so a throwing handler never leaks a
            // slot.
            _sema.Wait();
            _ = Task.Run(() =>
            {
                try
                {
                    using var perfTimer = MeasureLogic();
                    var cmd = mqm.GetField("cmd").ToString();
                    // NotDefined does nothing but still logs completion; BIN goes to BinHandle.
                    switch (EnumExt.enumOf(CmdType.NotDefined, cmd))
                    {
                        case CmdType.NotDefined: break;
                        case CmdType.BIN: BinHandle(taskid, mqm); break;
                    }
                    logger.I($"taskid={taskid}, complete[{perfTimer.ElapsedMilliseconds}ms], qc={QueuedCount} cmd={cmd} data={mqm.ContentString} ");
                }
                catch (Exception e)
                {
                    logger.E($"taskid={taskid}, Measure exception. error={e}");
                }
                finally
                {
                    _sema.Release();
                }

            });

        }

        public void BinHandle(string taskid, MQMessage mqm)
        {
            try
            {
                var cmd = mqm.GetField("cmd")?.ToString();
                var data = mqm.GetField("data")?.ToString();
                LINQ.ParseBindata(data, out var typename, out var dict);
                string sparg = "";
                // OLDBIN yields HOSTNAME,BIN and WAFERBIN yields HOSTNAME,WAFER,BIN; for
                // HOSTNAME=H1, WAFER=W3, BIN=7 that is H1,W3,7.
                if (typename.Equals("OLDBIN"))
                {
                    sparg = $"{dict["HOSTNAME"]}," +
                            $"{dict["BIN"]}";
                }
                else if (typename.Equals("WAFERBIN"))
                {
                    sparg = $"{dict["HOSTNAME"]}," +
                            $"{dict["WAFER"]}," +
                            $"{dict["BIN"]}";
                }
                else
                {
                    // Caught below and logged, so the caller still logs the task as complete.
                    throw new ArgumentException("not support bintype.", typename);
                }
                // Started after the string is built, so it times only the stored procedure call.
                using var perfTimer = MeasureDatabase();
                sql.Nss.SpExec("USP_BinAgent_CallSP",
                    ("CMD", typename),
                    ("Bin_string", sparg)
                );
                logger.I($"taskid={taskid}, database completed [{perfTimer.ElapsedMilliseconds}ms], bin-type={typename} bin-data={sparg}");
            }
            catch (Exception e)
            {
                logger.E($"taskid={taskid}, error={e}");
            }
        }
    }
}

/*
 * Builds the MQ settings from its properties, opens the shared connection through Connect, then
 * schedules TpsCollect on a cron timer.
 */
using Dalravik.MQ;
using LorreLor.Adapter.Channel;

namespace LorreLor.Adapter.Service
{
    public class ChannelService : BaseService
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }

        public string MyName { get; set; }
        public string ToName { get; set; }
        public MQConfig.Mode Mode { get; set; }

        /// <summary>
        /// Call once: Connect throws if the connection is already initialised.
        /// </summary>
        public void Init()
        {
            var cfg = new MQConfig();
            cfg.IpAddress = IpAddress;
            cfg.Port = Port;
            cfg.MyName = MyName;
            cfg.ToName = ToName;
            cfg.RcvMode = Mode;
            Connect(cfg);

            logger.I($"[{GetType().Name}] fmq ready from={smqc.Config.MyName}, to={smqc.Config.ToName}, mode={smqc.Config.RcvMode}");
            // The cron expression fires every 10 seconds, starting at second 0.
            Dalravik.Common.QuartzChain.Create(10).Schedule(TpsCollect, "0/10 * * * * ?", false, "");
        }

        /// <summary>
        /// Calls LogPerformance for ECimService with 10 and with 60.
        /// </summary>
        public void TpsCollect()
        {
            LogPerformance("ECimService", 10);
            LogPerformance("ECimService", 60);
        }
    }
}

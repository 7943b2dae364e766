/*
 * Connects this service to the MQ endpoint on the local host and, every ten seconds, logs
 * ECimService TPS figures for the last 10 and 60 seconds.
 */
namespace LorreLor.Adapter.Service;

using LorreLor.Adapter.Channel;
using Dalravik.Common;
using Dalravik.Logging;
using Dalravik.LINQ;
using Dalravik.MQ;
using System.Linq;
using Dalravik;

public class ChannelService : BaseService
{
    public void Init()
    {
        var cfg = new MQConfig();
        cfg.IpAddress = "127.0.0.1";
        cfg.Port = 7542;
        cfg.MyName = "K5.PRD.IW";
        cfg.ToName = "K5.PRD.BM.ECIM";
        cfg.RcvMode = MQConfig.Mode.NoneTimeout;

        this.Connect(cfg);
        logger.I($"[{GetType().Name}] fmq ready from={smqc.Config.MyName}, to={smqc.Config.ToName}, mode={smqc.Config.RcvMode}");
        // The cron expression fires at seconds 0, 10, 20 and so on of each minute.
        QuartzChain.Create(10)
            .Schedule(TpsCollect, "0/10 * * * * ?");
    }

    public void TpsCollect()
    {
        LogPerformance("ECimService", 10);
        LogPerformance("ECimService", 60);
    }
}

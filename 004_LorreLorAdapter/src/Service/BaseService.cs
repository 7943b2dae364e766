/*
 * Base for MQ-connected services. Spring sets the application context, from which a BpelManager is
 * built, and WorkflowExec runs workflow XML through it with a fresh BpelVisitor that reports
 * activity start, end and error back to this instance. MQ connection events are only logged.
 * MeasureLogic and MeasureDatabase time work into one static TpsMetric shared by every subclass,
 * keyed by concrete type name and category, and LogPerformance reads those figures back.
 */
namespace LorreLor.Adapter.Service;

using LorreLor.Adapter.Channel;
using LorreLor.Adapter.Utils;
using LorreLor.Adapter.Workflow;
using Dalravik;
using Dalravik.Logging;
using Dalravik.MQ;
using Dalravik.WF;
using Dalravik.WF.Activity;
using Spring.Context;
using System;
using System.Linq;

public abstract class BaseService : FmqComm, IMethod, IActivityListener, IApplicationContextAware
{
    public static Logger logTps = Logger.GetLogger("tps");
    protected static readonly TpsMetric Metrics = new TpsMetric();

    public SqlManager sql { get; set; }

    private IApplicationContext context;

    public IApplicationContext ApplicationContext
    {
        set
        {
            context = value;
            // The manager is created only in this setter, so WorkflowExec needs the context to
            // have been set first.
            bpelMgr = new BpelManager {  ApplicationContext = this.context };
        }
    }

    private BpelManager bpelMgr;

    public void WorkflowExec(WorkflowEntity wf)
    {
        var vis = new BpelVisitor
        {
            ActivityListner = this,
            sql = this.sql
        };

        // wf.Xml is loaded into a new XmlDocument, and wf itself travels with the visitor into the
        // new process.
        bpelMgr.NewProcessAsync(vis, Dalravik.LINQ.XmlExt.fromXmlString(new System.Xml.XmlDocument(), wf.Xml), wf);
    }
    public void OnStart(BaseActivity activity, ActivityVisitor v)
    {
        logger.I($"wf-started activity={activity} visitor={v}");
    }
    public void OnEnd(BaseActivity activity, ActivityVisitor v)
    {
        logger.I($"wf-end activity={activity} visitor={v}");
    }

    public void OnError(BaseActivity activity, Exception e, ActivityVisitor v)
    {
        logger.E($"wf-error error={e} activity={activity} visitor={v}");
    }

    protected override void OnMQContd(MQConfig cfg)
    {
        logger.I($"fmq connect={cfg}");
    }

    protected override void OnMQDiscontd(MQConfig cfg)
    {
        logger.E($"fmq dis-connect={cfg}");
    }

    protected override void OnMQActiveChgd(string name, bool active)
    {
        logger.W($"fmq active chnage={name} : {active}");
    }

    protected override void OnMQTimeout(MQMessage mqm)
    {
        logger.E($"fmq mq-timeout={mqm}");
    }

    protected TpsTimer MeasureLogic()
    {
        // Dispose the returned timer, for example in a using block, to record the elapsed ticks
        // under "TypeName:Logic".
        return Metrics.Measure(GetType().Name, "Logic");
    }
    protected TpsTimer MeasureDatabase()
    {
        return Metrics.Measure(GetType().Name, "Database");
    }

    protected void LogPerformance(string serviceName, int seconds)
    {
        // serviceName must equal a concrete type name used by MeasureLogic to find data; the
        // window ends before the current second, so 300 records in the last 60 seconds give tps
        // 5.00.
        var logic = Metrics.Get(serviceName, "Logic", seconds);
        var database = Metrics.Get(serviceName, "Database", seconds);

        logTps.I($"{ serviceName,-15}"
            + $" period={seconds,4}s"
            + $" queue={QueuedCount,4:N0}"
            + $" | logic["
            + $"tps={logic.Tps,8:N2}"
            + $", count={logic.Count,10:N0}"
            + $", avg={logic.AverageMs,8:N2}ms"
            + $", max={logic.MaxMs,8:N2}ms]"
            + $" | database["
            + $"tps={database.Tps,8:N2}"
            + $", count={database.Count,10:N0}"
            + $", avg={database.AverageMs,8:N2}ms"
            + $", max={database.MaxMs,8:N2}ms]");
    }
}

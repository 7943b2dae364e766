/*
 * Starts the adapter either under the Windows service host or, when AppUtils.DevSvcMode is set, as
 * a console process that calls OnStart itself and then waits. OnStart configures logging from
 * Config/log4net.xml before anything else logs, adds a console appender in dev mode and logs a
 * start banner with the build stamp. It then applies runtime settings and passes Config/Spring.xml
 * to SpringContext through ThreadExt.start. Startup failures are logged with type, message and
 * inner message, then rethrown.
 */
namespace LorreLor.Adapter;

using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Concurrent;
using Dalravik.Utils;
using log4net.Appender;
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Dalravik;

internal class Program : ServiceBase
{
    private static Logger logger = Logger.GetLogger();

    static void Main(string[] args)
    {
        var svcRunner = new Program();

        if (AppUtils.DevSvcMode)
        {
            svcRunner.OnStart(args);
            try
            {
                WndUtils.ConsoleClickOff();
            }
            catch (Exception e)
            {
                logger.E(e);
            }
            // Waits with a -1 timeout so the process stays up after OnStart returns in console
            // mode.
            MonitorExt.wait(-1);
        }
        else
        {
            // ServiceBase.Run hands the instance to the service control manager, which then calls
            // OnStart and OnStop.
            Run(svcRunner);
        }
    }
    
    private string Wd => AppUtils.BaseDirectory;
    /// <summary>
    /// The stamp is "4." followed by the entry assembly's build time as two-digit year, month
    /// without a leading zero plus two-digit day, and hour.
    /// </summary>
    private string Build => $"4.{DateTimeExt.buildTime(Assembly.GetEntryAssembly()):yy.Mdd.H}";

    protected override void OnStart(string[] args)
    {
        try
        {
            var log4netConfigPath = Path.Combine(Wd, "Config", "log4net.xml");
            var springPath = Path.Combine(Wd, "Config", "Spring.xml");

            LogContext.Settings.Configure(log4netConfigPath);
            
            if (AppUtils.DevSvcMode)
            {
                Dalravik.Logging.LINQ.addToRootLogger(Logger.CreateConsoleAppender());
                WndUtils.ConsoleClickOff();
                Console.Title = "Adapter server " + Build;
            }

            logger.I(string.Empty.PadRight(30, '-') + " Adapter " + Build + " Start " + string.Empty.PadRight(30, '-'));
            logger.I("Adapter Start AppPath : " + Wd);

            // These settings are applied before Spring.xml is handed over, so they are already set
            // when it is processed.
            LockUtils.ClockResOn(1);
            TaskContext.Settings.SetMinPoolWorkers(400);
            MongoContext.Settings.UseLocalTime();
            SpringContext.Settings.UseDalravikDbProvider();

            ThreadExt.start(TaskContext.Default, () =>
            {
                try
                {
                    SpringContext.Settings.Configure(springPath);
                }
                catch (Exception e)
                {
                    logger.E(
                        $"Spring configure failed type={e?.GetType().FullName}, message={e?.Message}, inner={e?.InnerException?.Message}{Environment.NewLine}{e}");

                    throw;
                }
            });

            base.OnStart(args);
        }
        catch (Exception e)
        {
            logger.E(
                $"Startup failed type={e?.GetType().FullName}, message={e?.Message}, inner={e?.InnerException?.Message}{Environment.NewLine}{e}");
            // Rethrowing makes the service start fail rather than keep running without logging or
            // settings in place.
            throw e;
        }
    }

    protected override void OnStop()
    {
        logger.I(string.Empty.PadRight(30, '-') + " SMS server " + Build + " stop " + string.Empty.PadRight(30, '-'));
        base.OnStop();
    }
}

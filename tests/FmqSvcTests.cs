using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// 008_FMQSvc's Program run in this process as the service host would, with the settings of
    /// tests/App.config (port 17699).
    /// </summary>
    [Collection("fmq")]
    public class FmqSvcTests
    {
        const int Port = 17699;
        static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        static readonly Type Program = Assembly.Load("FMQSvc").GetType("FMQSvc.Program");

        static FmqSvcTests()
        {
            // The Java setting is relative to the project root, as the README starts 008 from there.
            Directory.SetCurrentDirectory(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..")));
        }

        /// <summary>
        /// The java process that serves the port, with its command line, or null.
        /// </summary>
        static (int Pid, string Cmd)? Broker()
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                string cmd;
                try { cmd = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' '); }
                catch (Exception) { continue; }
                if (cmd.StartsWith("java ") && cmd.Contains($"-Dfmqserver.port={Port} ") && int.TryParse(Path.GetFileName(dir), out var pid))
                    return (pid, cmd);
            }
            return null;
        }

        static bool Listening() => Loopback.Listening(Port);

        [Fact]
        public void MainStartsTheBrokerInTrialModeWithItsSettings()
        {
            // Main never returns in dev mode: it runs on a thread of its own.
            new Thread(() => Program.GetMethod("Main", Any).Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
            try
            {
                Assert.True(SpinWait.SpinUntil(Listening, 15000));
                var cmd = Broker()?.Cmd;
                Assert.Contains("-Xms48m -Xmx200m", cmd);
                Assert.Contains(":dalravik-fmqserver.jar:", cmd);
                // No licence file: the trial schedules the weekly recheck that stops the service.
                var chain = typeof(Dalravik.Quartz.QuartzUtils).GetField("_qc", Any).GetValue(null);
                var scheduler = (global::Quartz.IScheduler)chain.GetType().GetField("_schd", Any).GetValue(chain);
                Assert.True(scheduler.CheckExists(new global::Quartz.JobKey("mon10am")).GetAwaiter().GetResult());
            }
            finally
            {
                var broker = Broker();
                if (broker != null) System.Diagnostics.Process.GetProcessById(broker.Value.Pid).Kill();
                SpinWait.SpinUntil(() => Broker() == null, 5000);
            }
        }

        [Fact]
        public void OnStopEndsTheBroker()
        {
            var svc = Activator.CreateInstance(Program, true);
            Program.GetMethod("OnStart", Any).Invoke(svc, new object[] { new string[0] });
            Assert.True(SpinWait.SpinUntil(Listening, 15000));
            Program.GetMethod("OnStop", Any).Invoke(svc, null);
            Assert.True(SpinWait.SpinUntil(() => Broker() == null && !Listening(), 10000));
        }
    }
}

/*
 * Hosts the FCAT Windows service and its start-up sequence. Main either runs it as a service or,
 * in development mode, calls OnStart itself and blocks on a console. OnStart switches the GC to
 * low latency, sets up log files, asserts that the LAN card named by LanName exists, checks the
 * forwarding rules, sets process options, and then queues BootCAT on the pool without waiting for
 * it. BootCAT waits for the link, opens and initialises the channel, and optionally opens UDP EOE.
 * Its finally block then starts the cycle, monitoring, TCP and UDP work, all sharing the channel
 * ch.
 */
using System;

using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Net;
using Dalravik.Utils;

using PacketDotNet;

using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime;
using System.ServiceProcess;


namespace FCAT
{
    partial class Program : ServiceBase
    {
        public Program()
        {
            ServiceName = "FCAT";
        }

        /// <summary>
        /// Maps the letters used in the Forwards option to shared TcpNode buffers; FwdValues reads
        /// and writes these same arrays.
        /// </summary>
        private static Dictionary<string, byte[]> catMaps = new Dictionary<string, byte[]>()
        {
            { "X", TcpNode.Xc }, { "Y", TcpNode.Yc }, { "M", TcpNode.M }
        };

        /// <summary>
        /// Parses the Forwards option once at type load. Rules are separated by colons, and each
        /// rule holds comma-separated fields. For example, "X10,Y4,2" reads from Xc at word 10 and
        /// writes to Yc at word 4 for 2 words at rate 100, while a fourth field such as ",50" sets
        /// the rate. Only the first letter picks the buffer, case-insensitively. A letter other
        /// than X, Y or M throws a KeyNotFoundException during static initialisation.
        /// </summary>
        private static List<Fwd1> optFwds = EnumExt.option(OptName.Forwards, "")
            .split(":")
            .Select(x => new Fwd1()
            {
                Org = catMaps[x.split(",")[0].Substring(0, 1).ToUpper()],
                Dst = catMaps[x.split(",")[1].Substring(0, 1).ToUpper()],
                OrgWdr = x.split(",")[0].Substring(1).intOf(),
                DstWdr = x.split(",")[1].Substring(1).intOf(),
                SizeW = x.split(",")[2].intOf(),
                Rate = x.split(",").Length > 3 ? x.split(",")[3].intOf() : 100
            })
            .ToList();

        /// <summary>
        /// The single channel shared by the cycle thread, the hot-communication poll, the TCP nodes
        /// and the UDP handler.
        /// </summary>
        readonly ECAT.Channel ch = new ECAT.Channel();

        static readonly Logger logger = Logger.GetLogger();
        static readonly System.DateTime buildDate = Assembly.GetEntryAssembly().buildTime();

        static readonly string lanName = EnumExt.option(OptName.LanName, "FCAT").Trim().ToUpper();
        readonly int optSckPort = EnumExt.option(OptName.PortNo, "12004").intOf();

        /// <summary>
        /// Threshold in milliseconds that ThdLWRD compares each cycle's duration against.
        /// </summary>
        public static int slow = EnumExt.option(OptName.Overheat, "5").intOf();

        string Build
        {
            get
            {
                // Combines the service name, a fixed 2.4 prefix and the entry assembly's build
                // time formatted as yy.M-d.
                return $"{this.ServiceName} 2.4.{buildDate:yy.M-d}";
            }
        }

        static void Main(string[] args)
        {
            var pgm = new Program();
            if (AppUtils.DevSvcMode)
            {
                System.Console.Title = pgm.Build;
                WndUtils.ConsoleClickOff();
                pgm.OnStart(args);
                MonitorExt.wait(-1);
            }
            else
                Run(pgm);
        }

        protected override void OnStart(string[] args)
        {
            System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.LowLatency;
            DisableWin10FastBoot();

            base.OnStart(args);

            LogUtils.Configure();
            if (AppUtils.DevSvcMode)
                LogUtils.AddAppender(LogUtils.CreateConsoleAppender());

            // The main log uses a microsecond timestamp. The -chk file receives only Warn and
            // above, so it collects the overheat warnings and errors.
            var a = new FileAppender() { File = StringExt.format("LOG/{0}.log", lanName), Pattern = "%d{MM-dd HH:mm:ss.ffffff} %-2.2t %-5p %m%n", Async = true };
            LogUtils.AddAppender(a);
            a = new FileAppender() { File = StringExt.format("LOG/{0}-chk.log", lanName), Threshold = log4net.Core.Level.Warn, Async = true };
            LogUtils.AddAppender(a);

            var aname = $"{nameof(UdpCat)}";
            // Separate file for the logger named after UdpCat, keeping three backup days.
            a = new FileAppender() { File = StringExt.format("LOG/{0}-{1}.log", lanName, aname), Pattern = "%d{MM-dd HH:mm:ss.ffffff} %-2.2t %-5p %m%n", BackupDays = 3, Async = true };
            LogUtils.AddAppender(aname, a, false);

            //laname 존재 확인
            NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(x => x.Name.ToUpper().Equals(lanName))
                .assertNotNull($"{lanName} lancard not found");

            //운영 정책
            logger.I("{0}{3}{2}{3}", GCSettings.LatencyMode, GCSettings.IsServerGC, Build, string.Empty.PadRight(20, '+'));
            // The EOE log file is added only when the configured EoeType is above NotUse.
            if (ECAT.Channel.optEoeType > EoeType.NotUse)
            {
                aname = "EOE";
                a = new FileAppender() { File = StringExt.format("LOG/{0}-{1}.log", lanName, aname), Pattern = "%d{MM-dd HH:mm:ss.ffffff} %-2.2t %-5p %m%n", BackupDays = 3 };
                LogUtils.AddAppender(aname, a, false);
            }

            //운영 옵션 확인
            LogFwds();
            // Runs before BootCAT is queued, so the process affinity and priority are already set
            // when the worker threads start.
            ProcessEnv();

            //체널환경 구성 및 사이클로틴 가동.
            ThreadExt.pool(false, BootCAT);
        }

        /// <summary>
        /// Logs the rules. The assertions fail when any rate is not positive or any size falls
        /// outside 1 to 2 words, which are the only sizes FwdValues scales.
        /// </summary>
        void LogFwds()
        {
            if (optFwds.empty())
                return;

            logger.I("Forward " + optFwds.logOf(","));
            optFwds.All(x => x.Rate > 0).assertTrue("Invalid forword rate");
            optFwds.All(x => x.SizeW.btw(1, 2)).assertTrue("Invalid forward size");
        }

        /// <summary>
        /// Clears HiberbootEnabled when it is set. Any failure is ignored, including a missing
        /// value (whose null cannot be cast to int) or a refused write.
        /// </summary>
        void DisableWin10FastBoot()
        {
            try
            {
                var rgk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", true);
                if (rgk != null)
                {
                    if ((int)rgk.GetValue("HiberbootEnabled") != 0)
                        rgk.SetValue("HiberbootEnabled", 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception) { }
        }

        /// <summary> ECAT 채널 부팅 </summary>
        void BootCAT()
        {
            // The finally block starts the worker threads even when boot throws, so TCP, UDP and
            // monitoring still run on a channel that failed to initialise. The error is also
            // written to the Windows event log.
            try
            {
                WaitLanUp();

                ch.OpenAdaptor();
                if (ECAT.Channel.optEoeType == EoeType.Udp)
                {
                    var eoe = new EOEs.EoeUdp() { ch = ch };
                    eoe.Open();
                }

                ch.InitECAT();
            }
            catch (Exception ex)
            {
                logger.E(ex);
                EventLog.WriteEntry(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {
                ThdPerformance();
                ThreadExt.thread(false, ThdLWRD);
                ThreadExt.thread(false, ListenTCP);

                var cudp = new UdpCat() { ch = ch };
                cudp.Init(optSckPort);

                ThdHotComm();
            }
        }

        /// <summary>
        /// Polls every second until the named card reports Up. If the card disappears, the
        /// assertion fails instead of the loop waiting indefinitely.
        /// </summary>
        void WaitLanUp()
        {
            while (true)
            {
                var lan = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(x => x.Name.ToUpper().Equals(lanName));
                lan.assertNotNull($"{lanName} lancard not found");

                if (lan.OperationalStatus == OperationalStatus.Up)
                    break;
                logger.I("Wait Lancard '{0}' operation-up(link)", lanName);
                MonitorExt.wait(1000);
            }
        }

        /// <summary>
        /// Accepts clients indefinitely and gives each one its own thread with a TcpNode bound to
        /// the shared channel. After a socket error it pauses one second before the next accept;
        /// other errors are logged and accepting resumes at once.
        /// </summary>
        void ListenTCP()
        {
            var tcpListen = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, optSckPort);
            tcpListen.Start();
            logger.I("TCP LISTENING {0}", optSckPort);

            while (true)
            {
                try
                {
                    var tcpCln = tcpListen.AcceptTcpClient();
                    logger.I("TCP CONNECTED *.{0}<{1}", optSckPort, tcpCln.Client.RemoteEndPoint);

                    var ep = new SimpleTcp();
                    ep.AssignSocket(tcpCln, false);
                    ThreadExt.thread(true, new TcpNode() { _sp = ep, ch = ch }.InitTCP);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    logger.E(ex.Message);
                    MonitorExt.wait(1000);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            }
        }

        protected override void OnStop()
        {
            // Marks the stop in the log with a 100-character dashed line.
            logger.I("{0}", string.Empty.PadRight(100, '-'));
            base.OnStop();
        }
    }
}

/*
 * Runs a console listener that connects an MQ client using an address, a name and an optional
 * receive mode taken from the command line. Main parses the arguments, sets up console logging,
 * attaches the event handlers, calls Init and then calls LockUtils.Wait. Each received message is
 * logged as text, and connection and state changes are printed to the console. If the arguments
 * cause an exception, usage help is printed before the same wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalravik.MQ;
using Dalravik.Logging;
using Dalravik.Utils;
using Dalravik.Concurrent;
using System.Net;

namespace fmqlisten
{
    class Program
    {
        static MQClient mq = new MQClient();
        static Logger logger = Logger.GetLogger();

        static void Main(string[] args)
        {
            try
            {
                //IP[0]
                if (args[0].IndexOf(';') < 0)
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(args[0], out ip))
                    {
                        var l = args.ToList<string>(); l.Insert(0, "127.0.0.1"); args = l.ToArray();
                    }
                }
                var ipAddr = args[0].Trim();

                //myName[1]
                var myName = args[1];

                //Mode[2]
                if (2 < args.Length) mq.Config.RcvMode = EnumUtils.Chg<MQConfig.Mode>(args[2]);

                Console.Title = string.Format("{0} {1} {2}", myName, mq.Config.RcvMode, ipAddr);

                LogUtils.Configure();
                LogUtils.AddAppender(LogUtils.CreateConsoleAppender(string.Empty, LogUtils.CreateLayout("%d{HH:mm:ss,fff} %t %m%n")));
                
                mq.Config.IpAddress = ipAddr;
                mq.Config.MyName = myName;
                mq.OnMQRecd += new DlgMsg(mq_OnMQRecd);
                mq.OnMQCommChgd += new DlgCommState(mq_OnMQCommChgd);
                mq.OnMQActiveChgd += new DlgActive(mq_OnMQActiveChgd);
                mq.OnMQContd += new DlgCfg(mq_OnMQContd);
                mq.OnMQDiscontd += new DlgCfg(mq_OnMQDiscontd);
                mq.Init();

                LockUtils.Wait();
            }
            catch (Exception ex)
            {
                // Reached for any failure in setup, such as a missing name argument or a mode
                // string that does not convert.
                Console.WriteLine("argument error");
                Console.WriteLine("fmqlisten ip myName [Default|Queue|Balance]");
                Console.WriteLine(ex.Message);

                LockUtils.Wait();
            }
        }

        static void mq_OnMQDiscontd(MQConfig arg)
        {
            Console.WriteLine("Disconnected {0}", arg);
        }

        static void mq_OnMQContd(MQConfig arg)
        {
            Console.WriteLine("Connected {0}", arg);
        }

        static void mq_OnMQActiveChgd(string name, bool active)
        {
            Console.WriteLine("Active changed {0}/{1}", name, active);
        }

        static void mq_OnMQCommChgd(string name, bool contd)
        {
            Console.WriteLine("Commstate changed {0}/{1}", name, contd);
        }

        static void mq_OnMQRecd(MQMessage mm)
        {
            string text = string.Empty;
            // Messages that can be deserialized are shown through ToString; all others fall back
            // to their raw content string.
            if (mm.CanDeserialize) text = mm.ToString();
            else text = mm.ContentString;

            logger.I(text);
        }
    }
}

/*
 * Sends console lines as messages to a named MQ target. The arguments give an optional IP and the
 * target name, and a missing IP defaults to 127.0.0.1. Logging is set up first, then the client is
 * configured, initialized and subscribed to its sent event, whose handler logs each sent value.
 * Any exception prints the usage text and then calls LockUtils.Wait.
 */
using System;
using System.Linq;
using System.Net;
using Dalravik.Concurrent;
using Dalravik.Logging;
using Dalravik.MQ;

namespace fmqsend
{
    class Program
    {
        static MQClient mq = new MQClient();

        static Logger logger = Logger.GetLogger();

        static void Main(string[] args)
        {
            try
            {
                IPAddress addr;

                //第一个参数不是 ip
                if (!IPAddress.TryParse(args[0], out addr))
                {
                    //插入默认的 127.0.0.1
                    var ls = args.ToList();
                    ls.Insert(0, "127.0.0.1");
                    args = ls.ToArray();
                }

                var ip = args[0].Trim();
                // An IP with no name leaves args[1] out of range, which also ends in the catch
                // block.
                var toName = args[1];
                          
                Console.Title = string.Format("{0} {1}", toName, ip);

                LogUtils.Configure();
                // The layout writes the time to milliseconds, the thread and the message, one
                // entry per line.
                LogUtils.AddAppender(LogUtils.CreateConsoleAppender(string.Empty, LogUtils.CreateLayout("%d{HH:mm:ss.fff} %t %m%n")));


                mq.Config.IpAddress = ip;
                mq.Config.MyName = "fmqsend";
                mq.Config.ToName = toName;

                mq.Init();
                mq.OnMQSent += new DlgMsg(mq_OnMQSent);

                // The loop only ends through an exception; each line typed becomes one message.
                // At the end of the input it stops reading and waits, as the usage path does.
                while (true)
                {
                    var m = Console.ReadLine();
                    if (m == null) LockUtils.Wait();
                    var mm = new MQMessage();
                    mm.SetValue(m);
                    mq.Send(mm);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("argument error");
                Console.WriteLine("fmqsend ip ToName");
                Console.WriteLine(ex.Message);

                LockUtils.Wait();
            }
        }

        static void mq_OnMQContd(MQConfig arg)
        {
            logger.I(arg + " connected");

        }

        static void mq_OnMQSent(MQMessage mm)
        {
            // Runs on the client's sent event and logs the message's value through the console
            // appender.
            logger.I(mm.GetValue());
        }
    }
}

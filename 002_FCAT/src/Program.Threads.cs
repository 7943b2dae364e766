/*
 * Runs the service's recurring work on dedicated threads and tunes the process for it. ThdLWRD
 * drives the main cycle: every cycleMs it calls FwdValues and then ch.LWRD, adding one to lwrdCnt
 * and the pass's milliseconds to perMinute. ThdPerformance wakes each minute, takes and zeroes
 * both totals, and logs throughput and memory. ThdHotComm calls ch.ChkHotComm every five seconds
 * at the lowest thread priority. ProcessEnv sets CPU affinity, clock resolution and priority once
 * at start-up.
 */
using Dalravik;
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;

using System;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.ServiceProcess;


using Dalravik.Utils;
using Dalravik.Net;

namespace FCAT
{
    partial class Program
    {
        /// <summary>
        /// Cycle count and summed cycle time since the last performance report. ThdLWRD adds to
        /// both, and ThdPerformance resets them.
        /// </summary>
        int lwrdCnt = 0;
        double perMinute = 0;

        /// <summary>
        /// Applies each rule in optFwds, doubling word indexes into byte offsets. A rate of 100
        /// copies the bytes unchanged for any size. Otherwise, a single word is scaled as a signed
        /// 16-bit value, so 1000 at rate 50 becomes 500. A result beyond Int16, such as 30000 at
        /// rate 200, fails the bs2 range assertion.
        /// </summary>
        void FwdValues()
        {
            optFwds.ForEach(x =>
            {
                var length = x.SizeW * 2;
                // For two-word rules, the product goes through long, so 2,000,000,000 at rate 50
                // does not overflow int before the division brings it back to 1,000,000,000. Sizes
                // other than 1 or 2 with a rate other than 100 change nothing.
                if (x.Rate == 100)
                    x.Org.copy(x.OrgWdr * 2, length).copyTo(x.Dst, x.DstWdr * 2);
                else if (x.SizeW == 1)
                    (x.Org.copy(x.OrgWdr * 2, length).int16() * x.Rate / 100).bs2().copyTo(x.Dst, x.DstWdr * 2);
                else if (x.SizeW == 2)
                    ((int)((long)x.Org.copy(x.OrgWdr * 2, length).int32() * x.Rate / 100)).bs4().copyTo(x.Dst, x.DstWdr * 2);
            });
        }

        void ProcessEnv()
        {
            // An empty CpuMask option falls back to Last2Core.
            var coremask = EnumExt.option(OptName.CpuMask, "");
            if (coremask.empty())
                coremask = Last2Core();
            Affinity.Change(coremask);
            logger.I("CPU {0} core affinity {1}", Environment.ProcessorCount, coremask);

            LockUtils.ClockResOn(1);
            Gcp.priority(ProcessPriorityClass.RealTime);
            Gcp.PriorityBoostEnabled = true;

            TaskContext.Settings.SetMinPoolWorkers(100);
        }

        string HalfCoreNT()
        {
            var ctt = Environment.ProcessorCount;
            return string.Empty.PadLeft(ctt / 2, '0').PadLeft(ctt, '1');
        }

        /// <summary>
        /// Builds a mask string with ProcessorCount digits and 1s in the leftmost two places, so 8
        /// processors give "11000000". With fewer than two processors, the negative pad width
        /// throws.
        /// </summary>
        string Last2Core()
        {
            var ctt = Environment.ProcessorCount;
            return string.Empty.PadLeft(ctt - 2, '0').PadLeft(ctt, '1');
        }

        Process Gcp { get => Process.GetCurrentProcess(); }

        void ThdPerformance()
        {
            var mb = 1024 * 1024;

            ThreadExt.thread(true, () =>
            {
                var gcc = new CycleCounter(1, 1440);
                while (!MonitorExt.wait(TimeSpan.FromMinutes(1)))
                {
                    try
                    {
                        var pro1 = Gcp;
                        var psiz1 = pro1.PrivateMemorySize64 / mb;
                        var psiz2 = pro1.WorkingSet64 / mb;
                        var ups = (DateTime.Now - pro1.StartTime).TotalDays;

                        // Exchange reads and zeroes the count in one step, so increments from
                        // ThdLWRD between the read and the reset are not lost.
                        var iwrd = Interlocked.Exchange(ref lwrdCnt, 0);

                        // Average milliseconds per cycle is perMinute divided by the count;
                        // because this is double division, it gives infinity or NaN when no cycle
                        // ran. The rate is the count over 60 seconds, so 30000 cycles report 500
                        // Hz.
                        var avLWRD1 = perMinute / iwrd;
                        var frequency = iwrd / 60.0;
                        logger.I($"Thput {avLWRD1:N3}ms {frequency:N1}Hz {iwrd:N0} {psiz1}_{psiz2}mb {ups:f1}d pc{TaskContext.Settings.ActivePoolWorkers}");
                        perMinute = 0;
                    }
                    catch (Exception e)
                    {
                        logger.E(e);
                    }

                    if (gcc.Next == 1)
                    {
                        var qw = QuickWatch.StartNew();
                        GC.Collect();
                        logger.I("GC collect " + qw);
                    }
                }
            });
        }

        void ThdHotComm()
        {
            ThreadExt.thread(true, () =>
            {
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                while (!MonitorExt.wait(TimeSpan.FromSeconds(5)))
                    try { ch.ChkHotComm(); }
                    catch (Exception e)
                    {
                        logger.E(e);
                    }
            });
        }

        void ThdLWRD()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            // The Idle option sets the wait between cycles in milliseconds. It defaults to 2 and
            // is raised to at least 1.
            var cycleMs = EnumExt.option(OptName.Idle, "2").intOf();
            cycleMs = cycleMs < 1 ? 1 : cycleMs;
            while (!MonitorExt.wait(cycleMs))
            {
                try
                {
                    var qw = QuickWatch.StartNew();

                    Interlocked.Increment(ref lwrdCnt);

                    FwdValues();

                    ch.LWRD();

                    perMinute += qw.Millis;
                    // Cycles that last longer than the Overheat option (slow, 5 ms by default) are
                    // logged as warnings.
                    if (qw.Millis > slow)
                        logger.W("EtherCAT overheat " + qw);
                }
                catch (Exception e)
                {
                    // Exceptions are logged per cycle, so one failing pass does not end the loop.
                    logger.E(e);
                }
            }
        }
    }
}

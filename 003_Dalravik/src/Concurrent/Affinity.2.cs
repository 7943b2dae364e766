/*
 * Moves other processes off a chosen set of CPU cores, and pins the current process or the calling
 * thread to given cores. ChangeWatch parses two binary mask strings into the shared coreUse and
 * coreChange fields. It then rewrites the affinity of every listed process whose mask overlaps
 * coreUse, and keeps doing so for each new process reported by a WMI process-start watcher.
 * SetAffinity is the common step for both paths and drops any per-process failure. Change and
 * ChangeNot0 act on the current process, and CurrentThreadAffinity acts on the calling OS thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;

using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Common;

using System.Runtime.CompilerServices;


namespace Dalravik.Concurrent
{
    public static class Affinity
    {
        static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// WMI subscription to Win32_ProcessStartTrace; ChangeWatch starts it, and it then raises
        /// NewProcStarted for each process launched afterwards.
        /// </summary>
        static readonly ManagementEventWatcher pse = new ManagementEventWatcher("SELECT * FROM Win32_ProcessStartTrace");
        static readonly Process cp = Process.GetCurrentProcess();


        /// <summary>
        /// The mask of cores to vacate and the mask to move onto. ChangeWatch writes them and
        /// SetAffinity reads them, also from the watcher's event thread; a nonzero coreUse also
        /// marks the watch as already set up.
        /// </summary>
        static int coreUse = 0;
        static int coreChange = 0;

        static int Bit2(string source)
        {
            return Convert.ToInt32(source, 2);
        }

        static string Bit2(int source)
        {
            return Convert.ToString(source, 2);
        }

        public static void ChangeWatch(string usage, string change)
        {
            // Only the first call with a nonzero usage mask goes on; a usage of all zeros leaves
            // coreUse at 0, so this guard does not stop a later call.
            if (coreUse > 0) return;
            // Strings are read as base 2, e.g. usage "1100" gives 12 (CPU 2 and 3) and change
            // "0011" gives 3 (CPU 0 and 1).
            coreUse = Bit2(usage);
            coreChange = Bit2(change);

            QuickWatch qw = QuickWatch.StartNew();
            int[] procids = new int[300];
            int ret = 0;
            // The buffer size is passed in bytes: 300 ids of 4 bytes each.
            Interop32.AllProcIds(procids, procids.Length * 4, out ret);

            // Unfilled slots stay 0 and are dropped by the lower bound, along with ids up to 11.
            List<int> array = procids.Where(x => x > 11 && x < 10_000000).OrderBy(x => x).ToList();
            logger.I(string.Format("{0} {1} -> {2}", qw, usage, change));

            array.ForEach(new Action<int>((x) => SetAffinity(x)));


            pse.EventArrived += NewProcStarted;
            pse.Start();
        }


        static private void NewProcStarted(object sender, EventArrivedEventArgs e)
        {
            int pid = e.NewEvent.Properties["ProcessID"].Value.ToString().intOf(0);
            SetAffinity(pid);
        }


        static private void SetAffinity(int pid)
        {
            // A process that has exited or cannot be read throws here; the exception is dropped,
            // so one process does not end the loop or the watcher callback.
            try
            {
                if (pid == cp.Id) return;

                Process p = Process.GetProcessById(pid);

                int bitmask = p.ProcessorAffinity.ToInt32();
                // 속한 core인가?
                bool sw = !p.HasExited && (bitmask & coreUse) > 0;

                if (sw)
                {
                    p.ProcessorAffinity = new IntPtr(coreChange);
                    logger.I("Affy {0} {1}->{2}", p.ProcessName, Bit2(bitmask), Bit2(coreChange));
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
                1.wait();
            }
        }

        public static Process Change(string usage)
        {
            Process cp = Process.GetCurrentProcess();
            cp.affinity(usage);
            return cp;
        }


        //ProcessorAffinity 항목에 전하는 정수값은 해당하는 이진값을 기반으로 합니다.

        //0비트값은 CPU #0을 그래서 마찬가지로 0x0000001 CPU하나 지정합니다. 1비트는 CPU #1에 해당 과 다음 1 비트 세트 (0x0000003) 다중 기능 프로세서에 대 한 선호도의 두 개의 프로세서를 지정합니다. 2비트는 CPU #2에 해당 하 고 0x00000007 ((0 × 1) + (0 × 2) + (0x4)) CPU 0, CPU 1 및 CPU 지정 # 2-멀티코어 프로세서는 세개의 프로세서에 대 한 관련성입니다.

        public static Process ChangeNot0()
        {
            int cpus = Environment.ProcessorCount;
            int bit2 = cpus > 4 ? 2 : 1;
            
            // Builds a string of cpus characters with 1s on the left and bit2 zeros on the right,
            // so the lowest cores are left out: 8 CPUs give "11111100" (CPU 0 and 1 excluded) and
            // 4 give "1110".
            string use = "".PadLeft(bit2, '0').PadLeft(cpus, '1');
            return Affinity.Change(use);
        }

        // 문서 : https://docs.microsoft.com/ko-kr/dotnet/api/system.diagnostics.processthread.processoraffinity

        public static bool CurrentThreadAffinity(int affinity, bool only1core = true)
        {
            // The native id is needed because ProcessThread.Id holds OS thread ids, not managed
            // ones.
            int currentThreadId = Task4.ThreadId;

            ProcessThread ct = null;

            foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
            {
                if (currentThreadId == t.Id)
                {
                    ct = t;
                    break;
                }
            }

            if (ct == null) return false;

            // With only1core the argument is a core index, so 2 becomes mask 4 ("100"); otherwise
            // it is used as the mask itself.
            int bitmask = only1core ? (1 << affinity) : affinity;

            ct.ProcessorAffinity = new IntPtr(bitmask);
            logger.I("{0}={1} affinity bitmask[{2}] changed", System.Threading.Thread.CurrentThread.Name, currentThreadId,  only1core ? Bit2(bitmask) : Bit2(affinity));

            return true;
        }
    }
}

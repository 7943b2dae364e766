/*
 * Moves other processes off chosen CPU cores and pins this process or its threads. ChangeWatch
 * parses two binary-string masks into shared static fields, applies SetAffinity to the process ids
 * it gets from Interop32, then subscribes to WMI process-start events so that processes started
 * later go through SetAffinity too. Change, ChangeNot0 and CurrentThreadAffinity act on the
 * current process or calling thread only.
 */
using Dalravik.Logging;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;

using Dalravik.Common;
using Dalravik.LINQ;

namespace Dalravik.Concurrent {
    public static class Affinity {
        static private Logger logger = Logger.GetLogger();
        static private ManagementEventWatcher procStartWatcher;
        static private Process cp = Process.GetCurrentProcess();
        static private int coreUse = 0;
        static private int coreChange = 0;

        /// <summary>
        /// Parses a base-2 string, so "0011" gives 3; the int overload reverses it, so 3 gives
        /// "11".
        /// </summary>
        static private int Bit2(string source) => Convert.ToInt32(source, 2);
        static private string Bit2(int source) => Convert.ToString(source, 2);

        public static void ChangeWatch(string usage, string change) {
            // A nonzero coreUse from an earlier call makes later calls return here, before the
            // watcher is created again.
            if (coreUse > 0)
                return;

            coreUse = Bit2(usage);
            coreChange = Bit2(change);

            var qw = QuickWatch.StartNew();

            int[] procIds = new int[300];
            int q;

            Interop32.AllProcIds(procIds, procIds.Length * 4, out q);
            // Keeps ids from 12 to 9999999 and sorts them ascending; unfilled zero slots of the
            // buffer drop out here.
            var pids = procIds.Where(x => (x > 11 && x < 10000000)).OrderBy(x => (x)).ToList();

            logger.I($"{qw} {usage} -> {change}");
            pids.ForEach(x => SetAffinity(x));

            procStartWatcher = new ManagementEventWatcher("SELECT * FROM Win32_ProcessStartTrace");
            procStartWatcher.EventArrived += NewProcStarted;
            procStartWatcher.Start();
        }

        public static Process Change(string usage) {
            var p = Process.GetCurrentProcess();
            p.affinity(usage);
            return p;
        }

        public static Process ChangeNot0() {
            int cores = Environment.ProcessorCount;
            int reserved = cores > 4 ? 2 : 1;
            // For 8 cores, reserved is 2, so the string is "11111100"; for 4 cores it is "1110".
            return Change("".PadLeft(reserved, '0').PadLeft(cores, '1'));
        }

        private static void NewProcStarted(object sender, EventArrivedEventArgs e) {
            SetAffinity(e.NewEvent.Properties["ProcessID"].Value.ToString().intOf());
        }

        private static void SetAffinity(int pid) {
            try {
                if (pid == cp.Id) return;
                Process p = Process.GetProcessById(pid);
                int cu = p.ProcessorAffinity.ToInt32();
                // With cu 1111 and coreUse 0011, the overlap is 3, so the process gets coreChange.
                if (p.HasExited == false && (cu & coreUse) > 0) {
                    p.ProcessorAffinity = new IntPtr(coreChange);
                    logger.I("Affy {0} {1}->{2}", p.ProcessName, Bit2(cu), Bit2(coreChange));
                }
            }
            catch (Exception) { }
            finally { 1.wait(); }
        }

        public static bool CurrentThreadAffinity(int affinity, bool only1core = true) {
            var ctid = Task4.ThreadId;
            ProcessThread cthread = null;
            foreach (ProcessThread pt in Process.GetCurrentProcess().Threads) {
                if (ctid == pt.Id) {
                    cthread = pt;
                    break;
                }
            }

            // The calling thread may not appear in the thread snapshot, and then nothing is
            // changed.
            if (cthread == null) return false;

            // If only1core, affinity is a core index, so 3 gives mask 1000; otherwise it is used
            // as the mask itself.
            var mask = only1core ? (1 << affinity) : affinity;
            cthread.ProcessorAffinity = new IntPtr(mask);
            logger.I($"{Thread.CurrentThread.Name}={ctid} affinity bitmask[{(only1core ? Bit2(mask) : Bit2(affinity))}] changed");
            return true;
        }
    }
}

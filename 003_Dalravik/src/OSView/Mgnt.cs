using System;
using System.Diagnostics;
using System.Threading;

namespace Dalravik.OSView
{
    public static class Mgnt
    {
        /// <summary>
        /// The CPU use of the named process in % of one core's time, measured over one second.
        /// </summary>
        public static float ProcCpu1UseRate(string processName)
        {
            using (var pc = new PerformanceCounter("Process", "% Processor Time", processName))
            {
                pc.NextValue();
                Thread.Sleep(1000);
                return pc.NextValue() / Environment.ProcessorCount;
            }
        }
    }
}

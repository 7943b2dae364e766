using System.Diagnostics;
using System.Threading;

namespace Dalravik.OSView
{
    public static class Pshell
    {
        /// <summary>
        /// The machine's CPU use in % (0.0 ~ 100.0), measured over one second.
        /// </summary>
        public static double CpuUsage
        {
            get
            {
                using (var pc = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    pc.NextValue();
                    Thread.Sleep(1000);
                    return pc.NextValue();
                }
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Dalravik.Utils;
using static Dalravik.LINQ.MonitorExt;

namespace Dalravik.Concurrent {
    /// lock, wait, notify
    [Serializable]
    public static class LockUtils {

        /// <summary>
        /// The layout must match the native two-int struct, or timeGetDevCaps writes the wrong
        /// fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct TimeCaps { public int Min; public int Max; }

		private const string WINMM = "winmm.dll";

		/// <param name="period">1ms = 1</param>
		/// <returns>0(zero) denotes success</returns>
		[DllImport(WINMM, EntryPoint = "timeBeginPeriod")]
        public static extern uint ClockResOn(uint period);

		/// <param name="period">1ms = 1</param>
		/// <returns>0(zero) denotes success</returns>
		[DllImport(WINMM, EntryPoint = "timeEndPeriod")]
        public static extern uint ClockResOff(uint period);

        /// <returns>0(zero) denotes success</returns>
        [DllImport(WINMM)]
        private static extern int timeGetDevCaps(ref TimeCaps ptc, int cbtc);
        
        /// <returns>multimedia timer resolution</returns>
        public static int ClockMinValue() {
            var tc = default(TimeCaps);
            // The status result is not read. If the call fails, tc stays zeroed and 0 is returned.
            timeGetDevCaps(ref tc, Marshal.SizeOf(tc));
            return tc.Min;
        }
        
        /// 무한정 대기
        public static bool Wait() => Wait(-1);
		
        /// <summary>
        /// Waits on a fresh object that nobody else can reach, so no Notify can wake it. It acts as
        /// a timed sleep and returns false on timeout.
        /// </summary>
        public static bool Wait(int ms) => Wait(ms, new object());

        /// 무한정 깨울 때까지 대기
        public static bool Wait(object obj) => Wait(-1, obj);

        /// <param name="ms">wait miliseconds</param>
        /// <param name="obj">wait object lock on</param>
        public static bool Wait(int ms, object obj) {
            // 0 returns false at once without taking the lock. -1 waits until pulsed. Other
            // negative values fail the assertion.
            if (ms == 0) return false; // no wait at all
            Assert.IsTrue(ms >= -1, "Invalid wait ms:{0}", ms);
            lock (obj) {
                // Monitor.Wait releases obj while waiting and reacquires it before returning. True
                // means it was pulsed, false means it timed out.
                return Monitor.Wait(obj, ms);
            }
		}

        /// break waiting all
        public static void NotifyAll(object obj) {
            // Pulsing requires holding the lock. A pulse with no waiter is lost, so a Notify
            // issued before Wait does not release a later Wait.
            lock (obj) {
                Monitor.PulseAll(obj);
            }
        }
        /// break waiting first
        public static void Notify(object obj) {
            lock (obj) {
                Monitor.Pulse(obj);
            }
        }
    }

}

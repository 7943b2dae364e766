/*
 * Wraps the winmm timer-resolution calls and Monitor wait and pulse. Wait and the Notify methods
 * each take the lock on the given object, as Monitor requires, so callers only need to share the
 * object. A pulse sent while no thread is waiting is lost.
 */
using Dalravik.Utils;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dalravik.Concurrent {
    [Serializable]
    public static class LockUtils {
        const string WINMM = "winmm.dll";
        [StructLayout(LayoutKind.Sequential)]
        struct TimeCaps {
            public int Min;
            public int Max;
        }

        [DllImport(WINMM, EntryPoint = "timeBeginPeriod")] public static extern uint ClockResOn(uint period);
        [DllImport(WINMM, EntryPoint = "timeEndPeriod")] public static extern uint ClockResOff(uint period);
        [DllImport(WINMM, EntryPoint = "timeGetDevCaps")] static extern int timeGetDevCaps(ref TimeCaps ptc, int cbtc);
        public static int ClockMinValue() {
            TimeCaps tc = new TimeCaps { };
            // tc starts zeroed, so Min reads 0 if the call does not fill it.
            timeGetDevCaps(ref tc, Marshal.SizeOf(tc));  // not checking for errors
            return tc.Min;
        }

        public static bool Wait() => Wait(Timeout.Infinite);
        // -1 or millis
        public static bool Wait(int ms) => Wait(ms, new object());
        public static bool Wait(object obj) => Wait(Timeout.Infinite, obj);
        // -1 or millis
        public static bool Wait(int ms, object obj) {
            if (ms == 0) { 
                return false;
            }

            Assert.IsTrue(ms >= -1, "Invalid wait ms:{0}", ms);
            lock (obj) {
                return Monitor.Wait(obj, ms);
            }
        }

        public static void NotifyAll(object obj) {
            lock (obj) {
                Monitor.PulseAll(obj);
            }
        }
        public static void Notify(object obj) {
            lock (obj) {
                Monitor.Pulse(obj);
            }
        }

    }
}

/*
 * Thread-safe round-robin counter that hands out min..max inclusive and wraps around. A
 * compare-and-swap retry loop gives each concurrent caller a distinct step.
 */
using System;
using System.Threading;

namespace Dalravik.Common {
    public class CycleCounter {
        readonly int min;
        readonly int max;
        private int curr;
        public CycleCounter(int min, int max) {
            if (min > max) {
                throw new ArgumentException("min must be less than or equal to max");
            }
            this.min = min;
            this.max = max;
            curr = min;
        }
        internal int Curr => Volatile.Read(ref curr);
        public int Next {
            get {
                int original, next;
                do {
                    original = Volatile.Read(ref curr);
                    // Wraps to min once max is reached, so with min 1 and max 3 successive calls
                    // return 1, 2, 3, 1, each returning the value before the advance. The MaxValue
                    // check keeps original + 1 from overflowing.
                    next = original >= max || original == Int32.MaxValue ? min : original + 1;
                }
                while (Interlocked.CompareExchange(ref curr, next, original) != original);
                return original;
            }
        }

        public void Reset() => Interlocked.Exchange(ref curr, min);

    }
    
}

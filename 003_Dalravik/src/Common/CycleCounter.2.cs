using System;
using System.Threading;

namespace Dalravik.Common {

    /// <summary>
    /// 순환 카운터, Min에서 Max까지 순환 반복, 스레드 안전
    /// </summary>
    public class CycleCounter {

        /// <summary>
        /// Initialize Cycle Counter
        /// </summary>
        public CycleCounter(int min, int max) {
            // min == max is allowed, and Next then always returns min.
            if (min > max) throw new ArgumentException("min must be less than or equal to max");
            this.min = min;
            this.max = max;
            curr = min;
        }

        /// Minimum cycle value
        private readonly int min;

        /// Maximum cycle value
        private readonly int max;

        /// current cycle value
        private int curr;
        internal int Curr => Volatile.Read(ref curr);

        /// <summary>
        /// Next 카운터 값 - 동시 진입 스레드 별 순서대로 출력
        /// </summary>
        public int Next {
            get {
                while (true) {
                    int oldVal = Volatile.Read(ref curr);
                    // Returns the old value and stores the next one. For example, min 1 and max 3
                    // yield 1,2,3,1,... The MaxValue check avoids overflowing to a negative
                    // number.
                    int newVal = oldVal < max && oldVal != Int32.MaxValue ? oldVal + 1 : min;

                    // The swap fails if another thread changed curr after the read, and the loop
                    // retries. This way concurrent callers never get the same value within a
                    // cycle.
                    int interlocked = Interlocked.CompareExchange(ref curr, newVal, oldVal);
                    if (interlocked == oldVal) return oldVal;
                }
            }
        }

        /// <summary>
        /// 카운터 초기 값 Min으로 재 세팅
        /// </summary>
        public void Reset() {
            Interlocked.Exchange(ref curr, min);
        }
    }
}

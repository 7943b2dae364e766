/*
 * Holds a boolean in an int so that reads go through Volatile and changes go through Interlocked.
 * The TrySet properties are compare-and-swap transitions that tell the caller whether it was the
 * one that flipped the flag.
 */
using System.Threading;

namespace Dalravik.Common {
    public class AtomicBool {
        private int _flag = 0;

        public static AtomicBool Create() {
            return new AtomicBool();
        }

        private AtomicBool() { }

        public bool IsTrue => Volatile.Read(ref _flag) != 0;

        private bool Value {
            get => Volatile.Read(ref _flag) != 0;
            set => Interlocked.Exchange(ref _flag, value ? 1 : 0);
        }

        // CAS: 0 -> 1，如果成功返回 true
        public bool TrySetTrue => Interlocked.CompareExchange(ref _flag, 1, 0) == 0;
        /// <summary>
        /// Succeeds only on a 1 to 0 transition; returns false if the flag was already 0.
        /// </summary>
        public bool TrySetFalse => Interlocked.CompareExchange(ref _flag, 0, 1) == 1;

        // 循环切换，直到成功
        private void Toggle() {
            int oldValue, newValue;
            do {
                oldValue = _flag;
                newValue = (oldValue == 0) ? 1 : 0;
            }
            while (Interlocked.CompareExchange(ref _flag, newValue, oldValue) != oldValue);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Dalravik.Common;
using Dalravik.LINQ;

namespace Dalravik.Concurrent {
    /// <summary>
    /// key당 하나의 Latch를 유지해서 다중 waiter를 통지하는 컨테이너.
    /// </summary>
    internal partial class LatchMap<TKey, T> {
        /// <summary>(EN) Gets number of keys. (KR) 키 개수를 가져옵니다.</summary>
        public int Count => _map.Count;

        /// <summary>(EN) Checks whether map is empty. (KR) 맵이 비어있는지 확인합니다.</summary>
        public bool IsEmpty => Count == 0;

        /// <summary>(EN) Gets all keys.\n(KR) 모든 키를 가져옵니다.</summary>
        public IEnumerable<TKey> Keys => _map.Keys;

        /// <summary>(EN) Gets all values.\n(KR) 모든 값들을 가져옵니다.</summary>
        public IEnumerable<Latch<T>> Values => _map.Values;

        /// <summary>(EN) Checks whether key exists.\n(KR) 키가 존재하는지 확인합니다.</summary>
        /// <param name="key">(EN) key to check.\n(KR) 확인할 키.</param>
        public bool ContainsKey(TKey key) => _map.ContainsKey(key);

        /// <summary>(EN) Tries to get the value.\n(KR) 값을 가져오기를 시도합니다.</summary>
        /// <param name="key">(EN) key.\n(KR) 키.</param>
        /// <param name="value">(EN) latch if found.\n(KR) 찾았으면 래치.</param>
        public bool TryGetValue(TKey key, out Latch<T> value) => _map.TryGetValue(key, out value);
        /// <summary>
        /// Disposable handle for one registration; use it in a using block so the key is released
        /// even if Wait throws.
        /// </summary>
        public class WaitContext : IDisposable {
            private readonly LatchMap<TKey, T> _owner;
            private readonly TKey _key;
            private readonly Latch<T> _latch;
            private bool _disposed;

            internal WaitContext(LatchMap<TKey, T> owner, TKey key, Latch<T> latch) {
                _owner = owner;
                _key = key;
                _latch = latch;
            }

            /// <summary>(EN) Payload delivered when this context is woken up. (KR) 깨어났을 때 전달된 페이로드.</summary>
            public T Payload => _latch.Payload;

            /// <summary>(EN) Waits for wake-up (milliseconds).\n(KR) 깨울 때까지 대기(밀리초).</summary>
            /// <param name="millis">(EN) timeout ms\n(KR) 타임아웃(ms)</param>
            public bool Wait(int millis) => _latch.wait(millis);

            /// <summary>(EN) Waits for wake-up (TimeSpan).\n(KR) 깨울 때까지 대기( TimeSpan ).</summary>
            /// <param name="timeout">(EN) timeout\n(KR) 타임아웃</param>
            public bool Wait(TimeSpan timeout) => _latch.wait(timeout);

            /// <summary>(EN) At block end only remove from map if it's the same instance (preserves re-registered keys).\n(KR) 블록 종료 시 동일 인스턴스일 때만 맵에서 제거(재등록된 키는 보존).</summary>
            public void Dispose() {
                // A second Dispose is a no-op, so the latch is exited only once.
                if (_disposed) return;
                // The entry is removed before the latch is exited, so Wake can no longer find this
                // latch once the waiter has released it.
                _owner.RemoveIfSame(_key, _latch);
                _latch.exit();
                _disposed = true;
            }
        }

        /// <summary>
        /// (EN) Registers a waiter for the key and returns a context that removes the registration when the using block ends.
        /// (KR) 키에 대기자를 등록하고, using 블록을 벗어날 때 등록을 자동 해제하는 컨텍스트를 반환합니다.
        /// </summary>
        /// <param name="key">Key to register</param>
        /// <param name="duplicateMessage">Message when already registered (null gives default message)</param>
        /// <returns>WaitContext — call Wait() inside the using block</returns>
        public WaitContext RegisterAndEnter(TKey key, string duplicateMessage = null) {
            // The latch is entered before it becomes visible in the map, so Wake only ever finds
            // latches that are already entered.
            var latch = new Latch<T>();
            latch.enter();
            if (_map.TryAdd(key, latch))
                return new WaitContext(this, key, latch);

            // The latch that lost the race is released before the assert, so it is not left
            // entered.
            latch.exit();
            AssertExt.assertTrue(false, duplicateMessage ?? "Already waiting for {0}", key);
            // Reached only if the assert does not throw; callers must then handle null.
            return null;
        }

        public void Wake(TKey key) {
            // The TsMap indexer returns default for a missing key, so waking an unregistered key
            // does nothing.
            var latch = _map[key];
            if (latch == null) return;
            latch.notify();
        }

        public void WakeAll() {
            // Snapshot the values first so registrations or removals during notification do not
            // affect this loop.
            _map.Values.ToList().ForEach(x => x.notify());
        }

        private readonly TsMap<TKey, Latch<T>> _map = new TsMap<TKey, Latch<T>>();

        private bool RemoveIfSame(TKey key, Latch<T> latch) {
            // 키가 다른 인스턴스로 재등록된 경우 그걸 지우지 않도록 방어
            Latch<T> current;
            // A key that was disposed and then registered again holds a different latch; reference
            // comparison keeps the newer one.
            return _map.TryGetValue(key, out current) && ReferenceEquals(current, latch) && _map.Remove(key);
        }
    }
}

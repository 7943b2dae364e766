/*
 * Groups waiting threads by key. Each waiter registers a Latch carrying a payload into the key's
 * TsList and blocks on it through a WaitContext, while other threads wake waiters by key, by
 * payload predicate, or all at once. Disposing the WaitContext removes the latch and exits it, so
 * registration belongs in a using block. Lists stay in the map after their waiters leave.
 */
using Dalravik.Common;
using Dalravik.LINQ;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalravik.Concurrent {
    // thread-safe
    internal class LatchListMap<TKey, T> {
        readonly TsMap<TKey, TsList<Latch<T>>> _map = new TsMap<TKey, TsList<Latch<T>>>();
        public IEnumerable<TKey> Keys  => _map.Keys;
        public IEnumerable<Latch<T>> Values => _map.SelectMany(x => x.Value);
        /// <summary>
        /// Walks every key's list on each call, so the cost grows with the number of waiters.
        /// </summary>
        public int Count => Values.Count();

        public bool ContainsKey(TKey key) => _map.ContainsKey(key);
        public bool Waiting(TKey key) =>  !_map[key].empty();
        public IEnumerable<WaitContextView> Waitings(TKey key) {
            return _map[key].empty() ? Enumerable.Empty<WaitContextView>() : _map[key].Select(x => new WaitContextView(x));
        }

        /// <summary>
        /// Read-only handle that lets a caller inspect a waiter's payload and wake it with a false
        /// notification, without access to its wait or disposal.
        /// </summary>
        public class WaitContextView {
            readonly Latch<T> _latch;
            internal WaitContextView(Latch<T> latch) {
                _latch = latch;
            }
            public T Payload => _latch.Payload;
            public void WakeFalse() => _latch.notifyFalse();
        }

        public class WaitContext : IDisposable  {
            readonly TsList<Latch<T>> _waits;  // 所有等待，注销的时候用到
            readonly Latch<T> _latch;
            private bool _disposed = false;
            internal WaitContext(TsList<Latch<T>> waits, Latch<T> latch) {
                _waits = waits;
                _latch = latch;
            }
            public T Payload => _latch.Payload;
            public bool FalseNotified => _latch.FalseNotified;
            public bool Wait(int millis) => _latch.wait(millis);
            public bool Wait(TimeSpan timeout) => _latch.wait(timeout);
            /// <summary>
            /// Repeated calls do nothing after the first. The latch is removed from the list before
            /// exit, so later Wake calls no longer reach it.
            /// </summary>
            public void Dispose() {
                if (_disposed) {
                    return;
                }
                _waits.Remove(_latch);
                _latch.exit();
                _disposed = true;
            }
        }
        /// <summary>
        // 创建一个新的latch等待，key 对应一组等待
        /// RegisterAndEnter should exit automatically，using{}
        /// 只能使用在当前创建且进入的时候，其他情况可能遇到notify后，enter latch还在等待请求队列中
        /// </summary>
        public WaitContext RegisterAndEnter(TKey key,T payload = default(T)) {
            var list = _map.GetOrAdd(key, _ => new TsList<Latch<T>>());
            var latch = new Latch<T>{Payload = payload};
            // The latch is entered before it is added to the list, so any thread that finds it
            // through Wake or WakeWhere sees a latch that is already entered.
            latch.enter();
            list.Add(latch);
            return new WaitContext(list, latch);
        }
        public void WakeWhere(Func<T,bool> predicate) {
            Values.Where(x=>predicate(x.Payload)).each(x=>x.notify());
        }
        /// <summary>
        /// keys 为空的时候，wake all key
        /// </summary>
        public void Wake(params TKey[] keys) {
            // The key array is copied first, so keys added during the loop are not visited; keys
            // with no list are skipped.
            var trueKeys=keys.empty() ? _map.Keys.ToArray() : keys;
            foreach (TKey key in trueKeys) {
                if (_map.TryGetValue(key,out var list)) {
                    list.each(x => x.notify());
                }
            }
        }
        public void WakeFalse(params TKey[] keys) {
            var trueKeys=keys.empty() ? _map.Keys.ToArray() : keys;
            foreach (TKey key in trueKeys) {
                if (_map.TryGetValue(key,out var list)) {
                    list.each(x => x.notifyFalse());
                }
            }
        }
    }
}

/*
 * Builds values lazily with a factory and keeps each one for a fixed time-to-live, rebuilding it
 * on the first read after expiry. TimedCache holds one value behind double-checked locking.
 * TimedCacheMap keeps one TimedCache per key in a TsMap, so each key expires and rebuilds on its
 * own.
 */
using Dalravik.Concurrent;
using System;

namespace Dalravik.Common {
    /// <summary>
    /// 单一的value, 返回延迟物化之后的实例
    /// </summary>
    public class TimedCache<T> {
        private readonly TimeSpan _ttl;
        private readonly Func<T> _factory;
        private T _value;
        private readonly object _lock = new object();
        /// <summary>
        /// MinValue makes the cache start out expired, so the first read calls the factory.
        /// </summary>
        private DateTime _expiredAt = DateTime.MinValue;
        public TimedCache(Func<T> factory, TimeSpan ttl) {
            _factory = factory;
            _ttl = ttl;
        }
        bool HasValue =>DateTime.UtcNow < _expiredAt;
        public T Current {
            get {
                if (HasValue) {return _value;}

                lock (_lock) {
                    if (HasValue) {return _value;}

                    // If the factory throws, the expiry stays unchanged and the next read tries
                    // again; with a 5 second ttl, a build at time t serves reads until t + 5 s.
                    _value = _factory();
                    _expiredAt = DateTime.UtcNow.Add(_ttl);
                    return _value;
                }
            }
        }

        public void Clear() {
            lock (_lock) {
                _value = default;
                _expiredAt = DateTime.MinValue;
            }
        }
    }
    /// <summary>
    /// TsMap<TKey, 返回延迟物化之后的实例>
    /// </summary>
    public class TimedCacheMap<TKey, TValue> {
        private readonly TimeSpan _ttl;
        private readonly Func<TKey, TValue> _factory;

        private readonly TsMap<TKey, TimedCache<TValue>> _map = new TsMap<TKey, TimedCache<TValue>>();
        public TimedCacheMap(Func<TKey, TValue> factory, TimeSpan ttl) {
            _factory = factory;
            _ttl = ttl;
        }

        /// <summary>
        /// Counts keys, including ones whose values have expired; entries leave only through Clear.
        /// </summary>
        public int Count => _map.Count;
        private TValue this[TKey key] => Get(key);
        
        public TValue Get(TKey key) {
            var entry = _map.GetOrAdd(
                key,
                k => new TimedCache<TValue>(() => _factory(k), _ttl)
            );

            return entry.Current;
        }

        public bool Clear(TKey key) {
            return _map.Remove(key);
        }

        public void Clear() {
            _map.Clear();
        }

    }

}

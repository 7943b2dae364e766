/*
 * Caches a factory's result for a fixed time span and recomputes it on the first read after it
 * expires. The map variant keeps one such cache per key, each built from that key's factory call
 * and the shared span.
 */
using System;
using LO=Dalravik.Logging.Logger;
using Dalravik.Concurrent;

namespace Dalravik.Common;

public class TimedCache<T>
{
    private readonly TimeSpan _ttl;
    private readonly Func<T> _factory;
    private T _value;
    private readonly object _lock = new();
    private DateTime _expiredAt = DateTime.MinValue;
    public TimedCache(Func<T> factory, TimeSpan ttl)
    {
        _factory = factory;
        _ttl = ttl;
    }
    /// <summary>
    /// Expiry is compared in UTC. With a zero or negative span the value is already stale once
    /// computed, so every read calls the factory again.
    /// </summary>
    private bool HasValue => DateTime.UtcNow < _expiredAt;
    public T Current
    {
        get
        {
            // The unlocked check serves fresh values without contention. The second check inside
            // the lock stops threads that waited behind a refresh from calling the factory again.
            if (HasValue)
                return _value;
            lock (_lock)
            {
                if (HasValue)
                    return _value;
                _value = _factory();
                // If the factory throws, the expiry does not move, so the next read retries.
                // Example: with a 5-second span, a value computed at time t is served until t plus
                // 5 seconds.
                _expiredAt = DateTime.UtcNow.Add(_ttl);
                return _value;
            }
        }
    }
    public void Clear()
    {
        lock (_lock)
        {
            _value = default;
            _expiredAt = DateTime.MinValue;
        }
    }
}
public class TimedCacheMap<TKey, TValue>
{
    private readonly TimeSpan _ttl;
    private readonly Func<TKey, TValue> _factory;
    private readonly TsMap<TKey, TimedCache<TValue>> _map = new();
    public TimedCacheMap(Func<TKey, TValue> factory, TimeSpan ttl)
    {
        _factory = factory;
        _ttl = ttl;
    }
    public int Count => _map.Count;
    private TValue this[TKey key] => Get(key);
    public TValue Get(TKey key)
    {
        // Entries are created on first request and are not removed when they expire. An expired
        // entry stays in the map and refreshes on its next read, so Count includes keys whose
        // values are stale.
        return _map.GetOrAdd(key, k => new TimedCache<TValue>(()=> _factory(k), _ttl)).Current;
    }
    public bool Clear(TKey key)
    {
        // Removing the entry drops its cached value, so the next Get for that key builds a fresh
        // cache and calls the factory.
        return _map.Remove(key);
    }
    public void Clear()
    {
        _map.Clear();
    }
}

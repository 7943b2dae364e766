using System;
using System.Collections.Generic;
using System.Linq;
using Dalravik.Common;
using Dalravik.LINQ;

namespace Dalravik.Concurrent;

/// <summary>
///  等待注册表，当队列中东西不满足时，可使用此对象进行注册，等待后续事件唤醒，应用场合，进入时添加队列，退出时唤醒队列，此类对象线程安全。
/// </summary>
class LatchMap<TKey, T>
{
    private readonly TsMap<TKey, Latch<T>> _map = new();

    public int Count => _map.Count;

    public IEnumerable<TKey> Keys => _map.Keys;

    public IEnumerable<Latch<T>> Values => _map.Values;

    public Latch<T> this[TKey key] => _map[key];

    /// <summary>
    /// If the specified item is in List, return true, otherwise return false
    /// </summary>
    public bool ContainsKey(TKey key) => _map.ContainsKey(key);

    public bool TryGetValue(TKey key, out Latch<T> value) => _map.TryGetValue(key, out value);

    /// <summary>
    /// Remove a specified item from the List
    /// </summary>
    public bool Remove(TKey key) => _map.Remove(key);

 
    /// <summary>
    /// 注册并等待，离开时自动清理
    /// </summary>
    public WaitContext RegisterAndEnter(TKey key, string duplicateMessage = null)
    {
        // The latch is entered before it is published so that a Wake arriving right after TryAdd
        // has a latch that is already held.
        var latch = new Latch<T>();
        latch.enter();
        if (_map.TryAdd(key, latch)) return new WaitContext(_map, key, latch);
        // Another waiter already owns this key, so the latch created here is released before the
        // duplicate is reported.
        latch.exit();
        ((false)).assertTrue(duplicateMessage ?? "Already waiting for {0}", key);
        // Reached only if the check above does not throw; callers must then handle a null context.
        return null;
    }

    public void Wake(TKey key)
    {
        // A key with no waiter yields null here and the call does nothing.
        var latch = _map[key];
        if (latch == null)
        {
            return;
        }

        latch.notify();
    }

    public void WakeAll()
    {
        // Copies the values first so that waiters removing themselves during notification do not
        // change the collection being walked.
        _map.Values.ToList().ForEach(x => x.notify());
    }


    public class WaitContext : IDisposable
    {
        private readonly TsMap<TKey, Latch<T>> _map;
        private readonly TKey _key;
        private readonly Latch<T> _latch;
        private bool _disposed;

        internal WaitContext(TsMap<TKey, Latch<T>> map, TKey key, Latch<T> latch)
        {
            _map = map;
            _key = key;
            _latch = latch;
        }

        public T Payload => _latch.Payload;

        public bool Wait(int millis) => _latch.wait(millis);

        public bool Wait(TimeSpan timeout) => _latch.wait(timeout);

        public void Dispose()
        {
            if (_disposed) return;
            // The key is removed only if it still maps to this latch, so a newer registration
            // under the same key is left alone.
            if (_map.TryGetValue(_key, out var result) && ReferenceEquals(result, _latch)) _map.Remove(_key);
            _latch.exit();
            // Repeated Dispose calls do nothing after the first.
            _disposed = true;
        }
    }
}

/*
 * Keeps, per key, a list of latches that callers register on and then wait for. RegisterAndEnter
 * makes a latch carrying a payload, enters it, appends it to the key's list and returns a
 * WaitContext through which the caller waits. Wake, WakeFalse and WakeWhere call notify or
 * notifyFalse on the latches of the given keys, of every key, or of those whose payload matches a
 * predicate. Disposing the WaitContext takes its latch out of the list and exits it. Lists are
 * created on first registration and nothing here removes a key, so a key can stay with an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalravik.Common;
using Dalravik.LINQ;

namespace Dalravik.Concurrent;

/// <summary>
///  等待注册表，当队列中东西不满足时，可使用此对象进行注册，等待后续事件唤醒，应用场合，进入时添加队列，退出时唤醒队列，此类对象线程安全。
/// </summary>
internal class LatchListMap<TKey, T>
{
    private readonly TsMap<TKey, TsList<Latch<T>>> _map = new();

    public IEnumerable<TKey> Keys => _map.Keys;

    /// <summary>
    /// Flattens the latches of every key and is evaluated anew on each enumeration, so Count and
    /// WakeWhere see the lists as they are when they run.
    /// </summary>
    public IEnumerable<Latch<T>> Values => _map.SelectMany(x => x.Value);

    /// <summary>
    /// No stored number: each call walks every key's list.
    /// </summary>
    public int Count => Values.Count();

    public bool ContainsKey(TKey key) => _map.ContainsKey(key);

    /// <summary>
    /// count>0
    /// </summary>
    public bool Waiting(TKey key)
    {
        // Indexes the map directly, so it assumes the key was registered before; ContainsKey tells
        // whether it was.
        return !_map[key].empty();
    }

    public IEnumerable<WaitContextView> Waitings(TKey key)
    {
        // Each view lets a caller read one waiter's payload or release it with a false result
        // without handing out the latch itself.
        return _map[key].empty() ? Enumerable.Empty<WaitContextView>() : _map[key].Select(x => new WaitContextView(x));
    }

    public class WaitContextView
    {
        private readonly Latch<T> _latch;

        internal WaitContextView(Latch<T> latch)
        {
            _latch = latch;
        }

        public T Payload => _latch.Payload;

        public void WakeFalse()
        {
            _latch.notifyFalse();
        }
    }

    /// <summary>
    /// 注册并等待，离开时自动清理
    /// </summary>
    public WaitContext RegisterAndEnter(TKey key, T payload = default(T))
    {
        // Repeated registrations on the same key share one list, so two waiters on key "A" sit in
        // the same list.
        var waits = _map.GetOrAdd(key, _ => new TsList<Latch<T>>());
        var latch = new Latch<T> {Payload = payload};
        // The latch is entered before it is added, so any wake that can see it in the list finds
        // it already entered.
        latch.enter();
        waits.Add(latch);
        return new WaitContext(waits, latch);
    }

    public void WakeWhere(Func<T, bool> predicate)
    {
        Values.Where(x => predicate(x.Payload)).each(x => x.notify());
    }

    public void Wake(params TKey[] keys)
    {
        // With no keys every registered key is used, so Wake() notifies all latches and Wake("A")
        // only those under "A"; keys with no list are skipped by TryGetValue.
        var keys0 = keys.empty() ? _map.Keys.ToArray() : keys;
        foreach (var key in keys0)
        {
            if (_map.TryGetValue(key, out var waits))
            {
                waits.each(x => x.notify());
            }
        }
    }

    public void WakeFalse(params TKey[] keys)
    {
        // Same key choice as Wake, but notifyFalse is called, so the released waiters see
        // FalseNotified.
        var keys0 = keys.empty() ? _map.Keys.ToArray() : keys;
        foreach (var key in keys0)
        {
            if (_map.TryGetValue(key, out var waits))
            {
                waits.each(x => x.notifyFalse());
            }
        }
    }

    public class WaitContext : IDisposable
    {
        private readonly TsList<Latch<T>> _waits;
        private readonly Latch<T> _latch;
        /// <summary>
        /// Makes a second Dispose a no-op, so the latch is removed and exited only once.
        /// </summary>
        private bool _disposed;

        internal WaitContext(TsList<Latch<T>> waits, Latch<T> latch)
        {
            _waits = waits;
            _latch = latch;
        }

        public T Payload => _latch.Payload;

        /// <summary>
        /// True if current latch is waked by WakeFalse(xx) method.
        /// </summary>
        public bool FalseNotified => _latch.FalseNotified;

        public bool Wait(int millis) => _latch.wait(millis);

        public bool Wait(TimeSpan timeout) => _latch.wait(timeout);

        public void Dispose()
        {
            if (_disposed) return;
            // Removed before exit, so a wake after this point no longer reaches this latch.
            _waits.Remove(_latch);
            _latch.exit();
            _disposed = true;
        }
    }
}

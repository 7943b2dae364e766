/*
 * Builds a set from a TsMap whose keys are the items, each mapped to one shared placeholder
 * object, so membership and counts come straight from the map.
 */
using Dalravik.Concurrent;
using System.Collections;
using System.Collections.Generic;

namespace Dalravik.Concurrent {
    /// <summary>
    /// 线程安全的set，根据 TsMap<B, object> 实现
    /// </summary>
    public class TsSet<T> : IEnumerable<T> {
        /// <summary>
        /// Only one placeholder instance exists per set, and its value is never read.
        /// </summary>
        readonly object _holder = new object();
        readonly TsMap<T, object> _map = new TsMap<T, object>();
        public void AddOrUpdate(T item) => _map.AddOrUpdate(item, _holder);
        public bool TryAdd(T key) => _map.TryAdd(key, _holder);
        public bool Remove(T item) => _map.Remove(item);
        public bool ContainsKey(T item) => _map.ContainsKey(item);
        public int Count => _map.Count;
        public IEnumerator<T> GetEnumerator() => _map.Keys.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

/*
 * Wraps a List in one private lock. Every change and every Count read takes that lock, and
 * enumeration runs over an array copied under it, so callers may add or remove items while
 * iterating without affecting the loop.
 */
using Dalravik.LINQ;
using System.Collections.Generic;

namespace Dalravik.Concurrent {
    internal class TsList<T> : IEnumerable<T> {
        readonly List<T> _list = new List<T>();
        readonly object _lock = new object();
        public void Add(T item) {
            lock (_lock) {
                _list.Add(item);
            }
        }
        public bool Remove(T item) {
            lock (_lock) {
                // Removes only the first equal item and returns false if none is found.
                return _list.Remove(item);
            }
        }
        public void Clear() {
            lock (_lock) {
                _list.Clear();
            }
        }
        public int Count {
            get {
                lock (_lock) {
                    return _list.Count;
                }
            }
        }
        public bool IsEmpty => Count == 0;

        public IEnumerator<T> GetEnumerator() {
            T[] snapshot;
            lock (_lock) {
                snapshot = _list.ToArray();
            }
            return ((IEnumerable<T>)snapshot).GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}

/*
 * A thread-safe key/value map that passes every operation to a private ConcurrentDictionary. Its
 * indexers return default(T) for a missing key instead of throwing, and Add asserts on a duplicate
 * key. Enumeration, Keys and Values come straight from the dictionary, so they can run while other
 * threads change it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using static Dalravik.LINQ.AssertExt;

namespace Dalravik.Concurrent {

    public class TsMap<TKey, T> : IEnumerable<KeyValuePair<TKey, T>> {

        private readonly ConcurrentDictionary<TKey, T> _cd = new ConcurrentDictionary<TKey, T>();

        /// <summary>
        /// Under contention the factory may run more than once for the same key, but only one
        /// result is stored and returned to every caller.
        /// </summary>
        public T GetOrAdd(TKey key, Func<TKey, T> valueFactory) => _cd.GetOrAdd(key, valueFactory);

        public void Clear() => _cd.Clear();

        /// asserts when duplicate key
        public void Add(TKey key, T value) => assertTrue(TryAdd(key, value), "Duplicate key:'{0}'", key);

        /// Dictionary like
        public T AddOrUpdate(TKey key, T value) => this[key] = value;

        //=== ConcurrentDictionary

        /// <returns>false when duplicate key</returns>
        public bool TryAdd(TKey key, T value) => _cd.TryAdd(key, value);

        public T this[TKey key] {
            get => this[key, false];
            // Assignment adds or overwrites, so a duplicate key never fails here, unlike Add.
            set => _cd[key] = value;
        }

        public T this[TKey key, bool remove] {
            // With remove true, the entry is taken out and its value returned; a missing key gives
            // default(T) either way, so for TsMap<string,int> a missing key and a stored 0 both
            // read as 0, and TryGetValue is the way to tell them apart.
            get => remove ? (_cd.TryRemove(key, out var ret) ? ret : default(T)) : (TryGetValue(key, out var found) ? found : default(T));
        }

        /// Gets the value associated with the specified key.
        public bool TryGetValue(TKey key, out T value) => _cd.TryGetValue(key, out value);

        [Obsolete("GetOrAdd valueFactory 사용 권장")]
        public T GetOrAdd(TKey key, T value) => _cd.GetOrAdd(key, value);

        /// <returns>found</returns>
        public bool Remove(TKey key) => _cd.TryRemove(key, out _);

        public bool TryRemove(TKey key, out T value) => _cd.TryRemove(key, out value);

        /// <summary>값이 동일하면 바꾼다</summary>
        /// <returns>값이 바뀌었을 경우 true</returns>
        public bool TryUpdate(TKey key, T newValue, T oldValue) => _cd.TryUpdate(key, newValue, oldValue);

        /// containsKey
        public bool ContainsKey(TKey key) => _cd.ContainsKey(key);

        /// Returns a foreach enumerable
        public IEnumerable<TKey> Keys => _cd.Keys;

        /// Returns a foreach enumerable
        public IEnumerable<T> Values => _cd.Values;

        /// foreach
        public IEnumerator<KeyValuePair<TKey, T>> GetEnumerator() => _cd.GetEnumerator();

        /// foreach
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// A snapshot that other threads may change at once.
        /// </summary>
        public int Count => _cd.Count;

        public bool IsEmpty => _cd.IsEmpty;

    }

}

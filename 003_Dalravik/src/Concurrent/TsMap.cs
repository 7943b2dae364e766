using Dalravik.LINQ;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dalravik.Concurrent {
    /// <summary>
    /// (EN) Thread-safe key-value collection. (KR) 스레드 세이프한 key-value 컬렉션.
    /// </summary>
    /// <typeparam name="TKey">(EN) key type.\n(KR) key 형식.</typeparam>
    /// <typeparam name="T">(EN) value type.\n(KR) 값 형식.</typeparam>
    public class TsMap<TKey, T> : IEnumerable<KeyValuePair<TKey, T>>, IReadOnlyDictionary<TKey, T> {

        /// <summary>(EN) Retrieves existing value or adds a new value calculated by valueFactory.\n(KR) 이미 있는 값을 가져오거나, valueFactory가 계산한 새 값을 추가합니다.</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        /// <param name="valueFactory">(EN) key → value factory.\n(KR) key → 값 생성 func.</param>
        public T GetOrAdd(TKey key, Func<TKey, T> valueFactory) => _cd.GetOrAdd(key, valueFactory);

        /// <summary>(EN) Removes all keys and values.\n(KR) 모든 키와 값을 제거합니다.</summary>
        public void Clear() => _cd.Clear();

        /// <summary>(EN) Throws if same key exists.\n(KR) 동일 키가 존재하면 예외.</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        /// <param name="value">(EN) value.\n(KR) 값.</param>
        public void Add(TKey key, T value) => AssertExt.assertTrue(TryAdd(key, value), "Duplicate key:'{0}'", key);

        /// <summary>(EN) Adds or updates key/value (always replaces same key).\n(KR) 키/값을 추가 또는 업데이트 (동일 키는 항상 교체).</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        /// <param name="value">(EN) value.\n(KR) 값.</param>
        public T AddOrUpdate(TKey key, T value) => this[key] = value;

        /// <summary>(EN) Adds value if key is absent (no replacement).\n(KR) 키가 없으면 값 추가 (교체 없음).</summary>
        /// <param name="key">(EN) key to add.\n(KR) 추가할 key.</param>
        /// <param name="value">(EN) value to add.\n(KR) 추가할 값.</param>
        public bool TryAdd(TKey key, T value) => _cd.TryAdd(key, value);

        /// <summary>(EN) Thread-safe indexer. Same behavior as this[key, false].\n(KR) 스레드 세이프 인덱서. this[key, false]와 동일 동작.</summary>
        public T this[TKey key] {
            // Unlike Dictionary, a missing key gives default(T) instead of throwing.
            get => this[key, false];
            // The setter always overwrites an existing value.
            set => _cd[key] = value;
        }

        /// <summary>(EN) If remove=true removes key and returns value, otherwise only gets — returns default if key missing.\n(KR) remove=true면 키를 제거하며 값 반환, false면 가져오기만 — 키 없으면 default.</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        /// <param name="remove">(EN) true: remove after get; false: get only.\n(KR) true: 가져온 후 제거; false: 가져오기만.</param>
        public T this[TKey key, bool remove] {
            get {
                T o;
                // With remove true, the value is removed and returned in one atomic step; a
                // missing key gives default(T).
                return remove ? (_cd.TryRemove(key, out o) ? o : default(T)) : (TryGetValue(key, out o) ? o : default(T));
            }
        }

        /// <summary>(EN) Tries to get value; returns false if key missing.\n(KR) 값 가져오기 시도; 키 없으면 false 반환.</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        /// <param name="value">(EN) output value.\n(KR) 출력 값.</param>
        public bool TryGetValue(TKey key, out T value) => _cd.TryGetValue(key, out value);

        /// <summary>(EN) Gets existing value or adds given value (no factory).\n(KR) 이미 있으면 기존 값 반환, 없으면 given value 추가 (factory 없음).</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        /// <param name="value">(EN) value to add.\n(KR) 추가할 값.</param>
        [Obsolete("GetOrAdd valueFactory 사용 권장")]
        public T GetOrAdd(TKey key, T value) => _cd.GetOrAdd(key, value);

        /// <summary>(EN) Removes value for key.\n(KR) 특정 key에 대한 값을 제거합니다.</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        public bool Remove(TKey key) {
            T o;
            // The removed value is discarded; only success is reported.
            return _cd.TryRemove(key, out o);
        }

        /// <summary>(EN) Tries to remove and get value for key.\n(KR) key에 대한 값을 제거 & 가져오기를 시도합니다.</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        /// <param name="value">(EN) removed/output value.\n(KR) 제거/출력 값.</param>
        public bool TryRemove(TKey key, out T value) => _cd.TryRemove(key, out value);

        /// <summary>(EN) Tries to update to newValue only if the current value equals oldValue.\n(KR) 같은 값이 oldValue일 때에만 newValue로 업데이트를 시도합니다.</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        /// <param name="newValue">(EN) new value.\n(KR) 새 값.</param>
        /// <param name="oldValue">(EN) expected old value.\n(KR) 기대되는 기존 값.</param>
        public bool TryUpdate(TKey key, T newValue, T oldValue) => _cd.TryUpdate(key, newValue, oldValue);

        /// <summary>(EN) Checks if key exists.\n(KR) 키가 존재하는지 확인합니다.</summary>
        /// <param name="key">(EN) key.\n(KR) key.</param>
        public bool ContainsKey(TKey key) => _cd.ContainsKey(key);

        /// <summary>(EN) Collection of keys.\n(KR) 키들의 콜렉션.</summary>
        public IEnumerable<TKey> Keys => _cd.Keys;

        /// <summary>(EN) Collection of values.\n(KR) 값들의 콜렉션.</summary>
        public IEnumerable<T> Values => _cd.Values;

        /// <summary>
        /// All members delegate here, so each single call is atomic, but sequences of calls are
        /// not.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, T> _cd = new ConcurrentDictionary<TKey, T>();

        /// <summary>
        /// ConcurrentDictionary's enumerator does not throw on concurrent changes and may or may
        /// not reflect them.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, T>> GetEnumerator() => _cd.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Count locks the whole dictionary; prefer IsEmpty for emptiness checks.
        /// </summary>
        public int Count => _cd.Count;

        public bool IsEmpty => _cd.IsEmpty;

        /// <summary>
        /// Explicit implementations so IReadOnlyDictionary callers reach the same dictionary.
        /// </summary>
        bool IReadOnlyDictionary<TKey, T>.ContainsKey(TKey key) => _cd.ContainsKey(key);

        bool IReadOnlyDictionary<TKey, T>.TryGetValue(TKey key, out T value) => _cd.TryGetValue(key, out value);
    }
}

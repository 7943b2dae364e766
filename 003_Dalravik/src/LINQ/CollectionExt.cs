/*
 * Extension helpers over sequences and dictionaries: keyed dictionary builders, slicing and
 * chunking, joins, exclusion and ordering by a key list, grouping, and per-item actions. Most
 * return lazy LINQ queries or iterators whose work runs when the caller enumerates, so a source
 * read more than once (Count then Take or Skip, or sort's repeated Where) must give the same items
 * each time. Others, such as orderAsc, groupKey, groupList and joinFull's lookups, run at call
 * time. The helpers build on each other: chunk uses empty, overlap uses groupKey, groupMap uses
 * groupList and overlap, and contains uses sort.
 */
using Dalravik.Concurrent;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dalravik.LINQ
{
    public static class CollectionExt
    {
        public static Dictionary<string, TSource> toDictionaryIC<TSource>(this IEnumerable<TSource> source, Func<TSource, string> keySelector)
        {
            // Keys compare by ordinal rules ignoring case, so "ab" and "AB" collide, and
            // ToDictionary throws ArgumentException on such a duplicate.
            return source.ToDictionary(keySelector, StringComparer.OrdinalIgnoreCase);
        }

        [Obsolete("deprecated")]
        public static TsMap<TKey, TSource> toMap<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var result = new TsMap<TKey, TSource>();

            foreach (var item in source)
            {
                var key = keySelector(item);
                // The key is checked before each store, so a second item with the same key goes to
                // assertFalse with that key instead of quietly replacing the first.
                AssertExt.assertFalse(result.ContainsKey(key), "Duplicated key:{0}", key);
                result[key] = item;
            }

            return result;
        }

        public static IDictionary<TKey, T> copy<TKey, T>(this IDictionary<TKey, T> source)
        {
            // A new Dictionary with the same keys and values, using the default key comparer
            // rather than the source's.
            return new Dictionary<TKey, T>(source);
        }


        public static int findIdx<T>(this IEnumerable<T> source, Predicate<T> match)
        {
            // Materializes the whole sequence to use List.FindIndex, which returns -1 when nothing
            // matches.
            return source.ToList().FindIndex(match);
        }

        internal static IEnumerable<int> loop(this int source, int start = 0)
        {
            // The receiver is the count, not the end: 3.loop(5) yields 5, 6, 7.
            return Enumerable.Range(start, source);
        }

        public static IEnumerable<T> take1Less<T>(this IEnumerable<T> source)
        {
            // Counts first, then takes all but the last: 4 items yield the first 3, and an empty
            // source gives Take(-1), which yields nothing.
            return source.Take(source.Count() - 1);
        }

        public static IEnumerable<T> takeLast<T>(this IEnumerable<T> source, int count)
        {
            // Skips Count minus count items: 5 items with count 2 skip 3 and yield the last 2; a
            // count above the length gives a negative skip, which yields everything.
            return source.Skip(source.Count() - count);
        }

        public static IEnumerable<T> take1More<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            foreach (T item in source)
            {
                yield return item;

                // The item is yielded before the test, so the first failing item is included and
                // ends the loop: 1, 2, 5, 3 with x < 3 gives 1, 2, 5.
                if (predicate(item) == false) break;
            }
        }

        //-- Chunk https://stackoverflow.com/a/26118661
        public static IEnumerable<List<T>> chunk<T>(this IEnumerable<T> source, int count)
        {
            // A negative count makes this constructor throw when enumeration starts; a count of 0
            // never fills a chunk, so everything comes out as one list at the end.
            var yst = new List<T>(count);

            foreach (var item in source)
            {
                yst.Add(item);

                if (yst.Count == count)
                {
                    yield return yst;
                    // A fresh list after each yield keeps the list already handed out from
                    // changing. Seven items with count 3 give three, three, then the leftover one.
                    yst = new List<T>(count);
                }
            }

            // The tail is yielded only when it has items, so an empty source yields no lists.
            if (yst.empty() == false) yield return yst;
        }

        public static IEnumerable<List<T>> chunk<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            // Only the starting capacity; chunks may grow past it.
            var size = 128;
            var yst = new List<T>(size);

            foreach (var item in source)
            {
                yst.Add(item);

                // The matching item closes the current chunk as its last element: 1, 0, 2, 0, 3
                // split on x == 0 gives [1,0], [2,0], [3].
                if (predicate(item))
                {
                    yield return yst;
                    yst = new List<T>(size);
                }
            }

            if (yst.empty() == false) yield return yst;
        }

        internal static IEnumerable<T> takeTrue<T>(this IEnumerable<T> source, Func<T, bool> predicate, int count)
        {
            var _cnt = 0;

            foreach (T item in source)
            {
                if (predicate(item))
                {
                    yield return item;

                    // Only matching items are counted, and the loop stops right after the count-th
                    // match without reading further. A count of 0 or less still yields the first
                    // match, since the check follows the yield.
                    if (++_cnt >= count) break;
                }
            }
        }

        public static IEnumerable<T> takeWhile<T>(this IEnumerable<T> source, Func<T, double> selector, double maxTotal)
        {
            double total = 0;

            // Stops before the item that pushes the running total over maxTotal. For values 3, 4,
            // 5 with maxTotal 8, the totals are 3, 7, 12, so 3 and 4 are yielded.
            // An iterator, so each enumeration starts again from a total of 0.
            foreach (var item in source.TakeWhile(x => ((total += selector(x)) <= maxTotal)))
                yield return item;
        }

        public static string join<T>(this IEnumerable<T> source, string separator = ",")
        {
            // string.Join calls ToString on each item, and null items become empty strings.
            return string.Join(separator, source);
        }

        internal static IEnumerable<TResult> join<T, TInner, TKey, TResult>(this IEnumerable<T> outer, IEnumerable<TInner> inner, Func<T, TKey> outerSelector, Func<TInner, TKey> innerSelector, Func<T, TInner, TResult> resultSelector)
        {
            return System.Linq.Enumerable.Join(outer, inner, outerSelector, innerSelector, resultSelector);
        }

        internal static IEnumerable<TResult> joinGroup<T, TInner, TKey, TResult>(this IEnumerable<T> outer, IEnumerable<TInner> inner, Func<T, TKey> outerSelector, Func<TInner, TKey> innerSelector, Func<T, IEnumerable<TInner>, TResult> resultSelector)
        {
            return System.Linq.Enumerable.GroupJoin(outer, inner, outerSelector, innerSelector, resultSelector);
        }

        //-- Join 시 Left에 대한 결과만 나옴, full join은 T가 null 상태로 TInnder에 대한 것만 fetch
        internal static IEnumerable<TResult> joinFull<T, TInner, TKey, TResult>(this IEnumerable<T> outer, IEnumerable<TInner> inner, Func<T, TKey> outerSelector, Func<TInner, TKey> innerSelector, Func<T, TInner, TResult> resultSelector)
        {
            // ToLookup reads both sources now, at call time, so the key checks below need no
            // rescans.
            var lki = inner.ToLookup(innerSelector);
            var lko = outer.ToLookup(outerSelector);

            //-- 1. Left 기준 데이터 (Right 없으면 default)
            var left = outer
                .SelectMany(t =>
                {
                    IEnumerable<TInner> left_data = lki[outerSelector(t)];
                    // An outer item with no inner match is paired with default(TInner), so every
                    // outer item appears at least once.
                    if (left_data.Any() == false)
                        return new TInner[] { default(TInner) };
                    return left_data;
                }, resultSelector);

            //-- 2. Right만 존재하는 데이터
            var right = inner.Where(x => lko.Contains(innerSelector(x)) == false)
                             .Select(x => resultSelector(default(T), x));

            //-- 3. Left, Right
            return left.Concat(right);
        }


        [Obsolete("Use exclude")]
        public static IEnumerable<T> not<T, TComp>(this IEnumerable<T> source, Func<T, TComp> selector, IEnumerable<TComp> compare)
        {
            // Enumerable.Contains uses ICollection<T>.Contains when compare is a collection, such
            // as a HashSet; otherwise it scans compare for each source item.
            return source.Where(x => compare.Contains(selector(x)) == false);
        }

        public static IEnumerable<T> exclude<T, TComp>(this IEnumerable<T> source, Func<T, TComp> sourceSelector, IEnumerable<TComp> compare)
        {
            return source.Where(x => compare.Contains(sourceSelector(x)) == false);
        }

        [Obsolete("Use exclude - 함수 이름 변경")]
        public static IEnumerable<T> except<T, TComp>(this IEnumerable<T> source, Func<T, TComp> sourceSelector, IEnumerable<TComp> compare)
        {
            return exclude(source, sourceSelector, compare);
        }

        /// <summary>
        /// Select(selector) 했을 때 결과에서 중복이 발생한다면 true
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TSelector"></typeparam>
        /// <param name="source"></param>
        /// <param name="selector"></param>
        /// <returns></returns>
        public static bool overlap<T, TSelector>(this IEnumerable<T> source, Func<T, TSelector> selector)
        {
            // Compares the distinct key count with the item count: keys a, b, a give 2 keys for 3
            // items, so true. Source is enumerated twice.
            return groupKey(source, selector).Count != source.Count();
        }

        public static bool empty<T>(this IEnumerable<T> source)
        {
            // Null counts as empty; Count() walks the whole sequence unless it is a collection.
            return source == null || source.Count() == 0;
        }

        public static List<T> orderAsc<T, TSelector>(this IEnumerable<T> source, Func<T, TSelector> selector)
        {
            return source.OrderBy(selector).ToList();
        }

        public static List<T> orderDesc<T, TSelector>(this IEnumerable<T> source, Func<T, TSelector> selector)
        {
            return source.OrderByDescending(selector).ToList();
        }

        public static List<TKey> groupKey<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
        {
            return source.GroupBy(selector).Select(x => x.Key).ToList();
        }

        public static List<TKey> groupKey<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector, IEqualityComparer<TKey> comparer)
        {
            return source.GroupBy(selector, comparer).Select(x => x.Key).ToList();
        }

        public static Dictionary<TKey, List<T>> groupList<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            source.assertNotNull();

            return source.GroupBy(keySelector).ToDictionary(x => x.Key, x => x.ToList());
        }

        public static Dictionary<TKey1, Dictionary<TKey2, T>> groupMap<T, TKey1, TKey2>(this IEnumerable<T> source, Func<T, TKey1> key1, Func<T, TKey2> key2)
        {
            try
            {
                // The inner ToDictionary throws on a second item with the same key2 inside one
                // key1 group; the catch then finds the first such group and reports its key1
                // through assertTrue(false).
                return source.GroupBy(key1).ToDictionary(x => x.Key, x => x.ToDictionary(key2));
            }
            catch (Exception)
            {
                var tuple = source.groupList(key1).First(x => x.Value.overlap(key2));

                AssertExt.assertTrue(false, "Duplicate {0} values", tuple.Key);

                return null;
            }
        }

        public static IEnumerable<T> each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }

            // Returns the same source rather than a copy, so enumerating the result reads the
            // source again without running the action.
            return source;
        }

        public static IEnumerable<T> each<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            var idx = 0;

            foreach (var item in source)
            {
                action(item, idx++);
            }

            return source;
        }

        public static IEnumerable<T> contains<T, TComp>(this IEnumerable<T> source, Func<T, TComp> selector, IEnumerable<TComp> compare)
        {
            // Keeps items whose key is in compare, then puts the first match for each compare
            // value first, in compare's order, followed by the rest in source order.
            return source.Where(x => compare.Contains(selector(x))).sort(selector, compare);
        }

        public static IEnumerable<T> sort<T>(this IEnumerable<T> source) where T : IComparable
        {
            return source.OrderBy(x => x);
        }

        public static List<T> sort<T, TSelector>(this List<T> source, Func<T, TSelector> selector) where TSelector : IComparable
        {
            // Sorts the list in place and returns that same instance; List.Sort is unstable, so
            // items with equal keys may change order.
            source.Sort((x, y) => selector(x).CompareTo(selector(y)));
            return source;
        }

        //-- https://stackoverflow.com/a/73634

        public static IEnumerable<T> sort<T, TComp>(this IEnumerable<T> source, Func<T, TComp> selector, IEnumerable<TComp> compare)
        {
            // compare is materialized once so the params overload can scan it repeatedly.
            return sort(source, selector, compare.ToArray());
        }

        //-- https://stackoverflow.com/a/73634

        public static IEnumerable<T> sort<T, TComp>(this IEnumerable<T> source, Func<T, TComp> selector, params TComp[] compare)
        {
            // With no keys, null or empty, the source passes through unchanged.
            if (compare.empty())
            {
                foreach (var item in source)
                {
                    yield return item;
                }
            }
            else
            {
                var yds = new List<T>(16);

                foreach (var item in compare)
                {
                    // Only the first source item equal to each compare value moves forward, and
                    // source is scanned again for each value. Source a1, b1, a2 keyed by letter
                    // with compare b, a gives b1, a1, a2.
                    foreach (var found in source.Where(x => selector(x).Equals(item)).Take(1))
                    {
                        yds.Add(found);
                        yield return found;
                    }
                }

                var rest = source.ToList();
                // List.Remove drops the first equal element, so each moved item is taken out of
                // the remainder once and not yielded twice.
                foreach (var moved in yds) rest.Remove(moved);

                foreach (var item in rest)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// from ~ to 까지만 리턴, 순서대로 정렬된 리스트 가정
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TComp"></typeparam>
        /// <param name="source"></param>
        /// <param name="selector"></param>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        public static IEnumerable<T> take<T, TComp>(this IEnumerable<T> source, Func<T, TComp> selector, TComp from, TComp to)
        {
            // Starts at the first item whose key equals from and yields through the first item
            // whose key equals to, inclusive. If from never appears nothing is yielded; if to
            // never appears, everything from from onward is yielded.
            var sw = source.SkipWhile(x => selector(x).Equals(from) == false);

            foreach (var item in sw)
            {
                yield return item;

                if (selector(item).Equals(to)) break;
            }
        }

        public static bool nothing<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            // True for an empty source.
            return !source.Any(predicate);
        }

        public static IEnumerable<T> distinct<T, TSelector>(this IEnumerable<T> source, Func<T, TSelector> selector)
        {
            // Keeps the first item of each key, in order of first appearance: keys a, b, a yield
            // the first a item, then the b item.
            return source.GroupBy(x => selector(x)).Select(x => x.First());
        }
    }
}

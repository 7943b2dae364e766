using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Dalravik.SQL
{
    /// <summary>
    /// Writes through an NssQueryable (NativeSqlSupport.AsQueryable).
    /// </summary>
    public static class NssLinq
    {
        /// <summary>
        /// x =&gt; x.A == a &amp;&amp; x.B == b sets A and B on the rows of the source's Where filters;
        /// gives the rows found.
        /// </summary>
        public static int sqlUpdate<T>(this IQueryable<T> source, Expression<Func<T, bool>> set)
        {
            var provd = (NssQueryableProvider<T>)source.Provider;
            var nss = provd.Nss;
            var upd = new VisitorUpdate();
            upd.Visit(set.Body);
            var args = new List<ArgValue>();
            var sets = upd.Added.Select(kv =>
            {
                var a = new ArgValue(nss.Dialect, args.Count, kv.Value);
                args.Add(a);
                return $"`{kv.Key}` = {a.Name}";
            }).ToList();
            var where = provd.Filter(source.Expression, args, new List<OrderItem>(), out _);
            return nss.Execute($"UPDATE `{nss.GetCachedNssModel(typeof(T)).Table}` SET {string.Join(", ", sets)}{where}", args);
        }

        /// <summary>
        /// Inserts model as a row; its SeqNo column is left to the database.
        /// </summary>
        public static int sqlAdd<T>(this IQueryable<T> source, T model)
        {
            var nss = ((NssQueryableProvider<T>)source.Provider).Nss;
            var m = nss.GetCachedNssModel(typeof(T));
            var cols = NativeSqlSupport.Columns(typeof(T)).Where(p => !(m.HasSeqNo && p.Name == m.SeqNo)).ToList();
            var args = cols.Select((p, i) => new ArgValue(nss.Dialect, i, p.GetValue(model))).ToList();
            return nss.Execute($"INSERT INTO `{m.Table}` ({string.Join(", ", cols.Select(p => $"`{p.Name}`"))}) " +
                $"VALUES ({string.Join(", ", args.Select(a => a.Name))})", args);
        }
    }
}

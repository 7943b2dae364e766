using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Dalravik.LINQ;

namespace Dalravik.SQL
{
    /// <summary>
    /// Runs an NssQueryable's calls as one SELECT on the table of T's NssModel: Where, OrderBy,
    /// ThenBy (Descending) and Count.
    /// </summary>
    public class NssQueryableProvider<T> : IQueryProvider
    {
        internal NativeSqlSupport Nss { get; }

        /// <summary>
        /// source, the queryable of this provider, is the root of its expression.
        /// </summary>
        public NssQueryableProvider(NativeSqlSupport nss, NssQueryable<T> source) => Nss = nss;

        public IQueryable<TE> CreateQuery<TE>(Expression e) => new NssQueryable<TE>(Nss, e);

        public IQueryable CreateQuery(Expression e)
            => (IQueryable)Activator.CreateInstance(typeof(NssQueryable<>).MakeGenericType(e.getElementType()), Nss, e);

        public TResult Execute<TResult>(Expression e) => (TResult)Execute(e);

        /// <summary>
        /// The rows as a List&lt;T&gt;, or the count when the query ends in Count.
        /// </summary>
        public object Execute(Expression e)
        {
            var m = Nss.GetCachedNssModel(typeof(T));
            var args = new List<ArgValue>();
            var order = new List<OrderItem>();
            var where = Filter(e, args, order, out var end);
            if (end == Mtd.Count)
                return Nss.Run($"SELECT COUNT(*) FROM `{m.Table}`{where}", args, cmd => Convert.ToInt32(cmd.ExecuteScalar()));
            var cols = NativeSqlSupport.Columns(typeof(T));
            var sql = $"SELECT {string.Join(", ", cols.Select(p => $"`{p.Name}`"))} FROM `{m.Table}`{where}"
                + (order.empty() ? "" : " ORDER BY " + string.Join(", ", order.Select(o => o.SqlCmdOrder)));
            return Nss.Run(sql, args, cmd =>
            {
                var list = new List<T>();
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var o = Activator.CreateInstance<T>();
                        for (int i = 0; i < cols.Count; i++)
                            cols[i].SetValue(o, r.IsDBNull(i) ? null : cols[i].PropertyType.change(r.GetValue(i)));
                        list.Add(o);
                    }
                return list;
            });
        }

        /// <summary>
        /// Walks the calls from the root source: gives their Where filters as " WHERE …" (empty when
        /// none), fills order, and sets end to the call that ends the query (Count), else Unk.
        /// </summary>
        internal string Filter(Expression e, List<ArgValue> args, List<OrderItem> order, out Mtd end)
        {
            var calls = new List<MethodCallExpression>();
            for (; e is MethodCallExpression c; e = c.Arguments[0]) calls.Insert(0, c);
            end = Mtd.Unk;
            var wheres = new List<string>();
            foreach (var c in calls)
            {
                Enum.TryParse<Mtd>(c.Method.Name, out var mtd);
                switch (mtd)
                {
                    case Mtd.Where:
                        wheres.Add(Where(c.Arguments[1], args));
                        break;
                    case Mtd.Count:
                        if (c.Arguments.Count > 1) wheres.Add(Where(c.Arguments[1], args));
                        end = mtd;
                        break;
                    case Mtd.OrderBy:
                    case Mtd.OrderByDescending:
                        order.Clear();
                        goto case Mtd.ThenBy;
                    case Mtd.ThenBy:
                    case Mtd.ThenByDescending:
                        order.Add(new OrderItem { Column = c.Arguments[1].getMemberName(), IsAsc = mtd == Mtd.OrderBy || mtd == Mtd.ThenBy });
                        break;
                    default:
                        throw new NotSupportedException($"{c.Method.Name} on {typeof(T).Name}");
                }
            }
            return wheres.Count == 0 ? "" : " WHERE " + string.Join(" AND ", wheres.Select(w => $"({w})"));
        }

        string Where(Expression lambda, List<ArgValue> args)
        {
            var v = new VisitorWhere { Cmd = 200, Dialect = Nss.Dialect, Args = args };
            v.Visit(lambda);
            return v.Cmd;
        }
    }
}

/*
 * Implements a LINQ queryable over a NativeSqlSupport instance, and each instance builds its own
 * provider bound to itself. Enumerating passes the stored expression to that provider's Execute
 * and casts the result to IEnumerable<T>, so the query runs on every enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Dalravik.SQL
{
    public class NssQueryable<T> : IOrderedQueryable<T>
    {
        readonly NssQueryableProvider<T> provd;
        readonly Expression expression;
        public NssQueryable(NativeSqlSupport nss)
        {
            provd = new NssQueryableProvider<T>(nss, this);
            // A constant node that refers to this instance becomes the root of the query
            // expression tree.
            expression = Expression.Constant(this);
        }
        /// <summary>
        /// This constructor wraps an expression that has already been built, such as one with
        /// operators chained onto a root.
        /// </summary>
        public NssQueryable(NativeSqlSupport nss, Expression e)
        {
            provd = new NssQueryableProvider<T>(nss, this);
            expression = e;
        }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Provider.Execute(Expression)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator()  => GetEnumerator();
        public Type ElementType => typeof(T);
        public Expression Expression => expression;
        public IQueryProvider Provider => provd;
    }
}

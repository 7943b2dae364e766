/*
 * Accumulates LINQ predicates as MongoDB filters through chained Where calls; QueryAnd joins all
 * filters gathered so far into one AND filter, rebuilt on each read.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Dalravik.NoSQL
{
    public class MongoBuilder<T>
    {
        List<FilterDefinition<T>> filters = new List<FilterDefinition<T>>(8);
        
        public MongoBuilder<T> Where(Expression<Func<T, bool>> exp)
        {
            filters.Add(Builders<T>.Filter.Where(exp));
            return this;
        }

        public FilterDefinition<T> QueryAnd { get { return Builders<T>.Filter.And(filters); } }
    }
}

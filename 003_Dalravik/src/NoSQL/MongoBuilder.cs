using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Dalravik.NoSQL
{
    /// <summary>
    /// Collects conditions and combines them with AND.
    /// </summary>
    public class MongoBuilder<T>
    {
        List<IMongoQuery> ll = new List<IMongoQuery>(8);
        
        public MongoBuilder<T> Where(Expression<Func<T, bool>> exp)
        {
            ll.Add(Query<T>.Where(exp));
            // Returns itself so calls can be chained.
            return this;
        }

        /// <summary>
        /// Built again from every condition added so far on each access.
        /// </summary>
        public IMongoQuery QueryAnd { get { return Query.And(ll); } }
    }
}

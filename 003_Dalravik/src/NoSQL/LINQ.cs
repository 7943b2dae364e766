/*
 * Extension helpers that map model classes onto MongoDB collections and tune client settings. The
 * IfUnset methods overwrite a MongoClientSettings value only while it still holds the driver
 * default, so the first caller's choice sticks. getTable and createIndex read the MongoModel and
 * MongoIndex attributes by reflection, and collection names are cached per type. getBsonTime
 * builds an aggregation expression that renders a date as a local-time bucket string, and
 * getDateTime parses such strings back.
 */
using Dalravik;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using MongoDB;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalravik.NoSQL
{
    static class LINQ
    {
        /// <summary>
        /// Same layout as the $dateToString formats below, so bucket strings can be parsed back in
        /// getDateTime.
        /// </summary>
        const string FORMAT = "yyyyMMddHHmmss";

        /// <summary>
        /// Fresh settings used only as the reference for driver default values.
        /// </summary>
        static readonly MongoClientSettings _mongodef = new MongoClientSettings();

        static readonly TsMap<Type, string> _cachedColName = new TsMap<Type, string>();

        public static void readPreferIfUnset(this MongoClientSettings source, ReadPreference perfer)
        {
            // The preference is also replaced when it equals the default one, not just when it is
            // null.
            if (source.ReadPreference == null || source.ReadPreference.Equals(_mongodef.ReadPreference))
            {//第一次才调用，因为后续不需要调用
                source.ReadPreference = perfer;
            }
        }

        static void readConcernIfUnset(this MongoClientSettings source, ReadConcern rc)
        {
            // A null Level means the server's default read concern.
            if (source.ReadConcern == null || source.ReadConcern.Level == null)
            {//第一次才调用，因为后续不需要调用
                source.ReadConcern = rc;
            }
        }

        /// <summary>
        /// 单位:秒
        /// </summary>
        public static void writeTimeoutIfUnset(this MongoClientSettings source, int second)
        {
            if (source.WriteConcern.WTimeout == null)//第一次才调用，因为后续不需要调用
            {
                // With keeps the other write concern fields and adds only the timeout.
                source.WriteConcern = source.WriteConcern.With(wTimeout: TimeSpan.FromSeconds(second));
            }
        }

        public static void writeConcernIfUnset(this MongoClientSettings source, WriteConcern wc)
        {
            // The whole concern is replaced, so call this before writeTimeoutIfUnset; otherwise a
            // timeout added there is dropped while W is still unset.
            if (source.WriteConcern.IsServerDefault || source.WriteConcern.W == null)//第一次才调用，因为后续不需要调用
            {
                source.WriteConcern = wc;
            }
        }

        public static void maxPoolIfUnset(this MongoClientSettings source, int maxsize)
        {
            // Only a value still equal to the driver default counts as unset.
            if (source.MaxConnectionPoolSize == _mongodef.MaxConnectionPoolSize)//第一次才调用，因为后续不需要调用
            {
                source.MaxConnectionPoolSize = maxsize;
            }
        }

        public static void minPoolIfUnset(this MongoClientSettings source, int minsize)
        {
            if (source.MinConnectionPoolSize < 1)//第一次才调用，因为后续不需要调用
            {
                source.MinConnectionPoolSize = minsize;
            }
        }

        public static IMongoCollection<BsonDocument> getTable(this IMongoDatabase source, string name)
        {
            return source.getTable<BsonDocument>(name);
        }

        public static IMongoCollection<T> getTable<T>(this IMongoDatabase source, string name = "")
        {
            // An empty name falls back to the name derived from T.
            return source.GetCollection<T>(name.empty() ? getColName(typeof(T)) : name);
        }

        public static FilterDefinition<T> filterEqId<T>(this ObjectId id)
        {
            return Builders<T>.Filter.Eq("_id", id);
        }

        public static void createIndex<T>(this IMongoCollection<T> source)
        {
            IEnumerable<PropertyInfo> props = typeof(T).getCachedPubProps().Where(x => x.hasIndexAttr());
            props.each(prop =>
            {
                MongoIndex attr = prop.getAttrs<MongoIndex>().First();
                // With Compound "a, b" the keys are a and b, both ascending, combined into one
                // index; without Compound the index is on the property alone.
                var keys = (attr.Compound.empty() ? new[] { prop.Name } : attr.Compound.split(",").Select(x => x.Trim()).ToArray()).Select(x => Builders<T>.IndexKeys.Ascending(x));

                var model = new CreateIndexModel<T>(Builders<T>.IndexKeys.Combine(keys));
                source.Indexes.CreateOneAsync(model);
            });
        }

        public static bool hasIndexAttr(this PropertyInfo source)
        {
            return source.getAttrs<MongoIndex>().empty() == false;
        }

        internal static string getColName(this Type source)
        {
            // The result is kept per type; a MongoModel Name that is blank falls back to the
            // class's simple name.
            return _cachedColName.GetOrAdd(source, type =>
            {
                var model = source.getAttrs<MongoModel>().FirstOrDefault();
                if (model != null && model.Name.empty(true) == false)
                {
                    return model.Name.Trim();
                }

                return type.Name;
            });
        }

        public static ObjectId toObjectId(this string id)
        {
            // An unparsable string leaves t at the default ObjectId instead of throwing.
            ObjectId.TryParse(id, out ObjectId t);
            return t;
        }

        /// <summary>
        /// 如果为null 则返回0
        /// </summary>
        public static double getDouble(this BsonValue source)
        {
            if (source.IsBsonNull)
            {
                return 0;
            }

            if (source.IsDouble)
            {
                return source.AsDouble;
            }

            return source.ToDouble();
        }

        public static DateTime getDateTime(this BsonValue source, TimeUnit timeUnit)
        {
            if (timeUnit == TimeUnit.Month)
            {
                // Month buckets end in a 00 day, which is not a valid date, so only the yyyyMM
                // prefix is parsed.
                return DateTime.Now.parse(source.AsString.left(6), FORMAT.left(6));
            }
            return DateTime.Now.parse(source.AsString, FORMAT);
        }

        static readonly TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
        /// <summary>
        /// The hh format carries no sign, so it is added by hand; a zero offset yields "-00:00".
        /// The value is computed once, at type load.
        /// </summary>
        static readonly string diffUTC = offset > TimeSpan.Zero ? "+" + offset.ToString("hh\\:mm") : "-" + offset.ToString("hh\\:mm");

        public static BsonDocument getBsonTime(this TimeUnit timeUnit, string timeColumn)
        {
            // Rejects a zero-valued unit and Week, which the switch has no format for.
            timeUnit.intOf().assertNotEqual(0, "");
            timeUnit.assertNotEqual(TimeUnit.Week, "");
            // Each format zeroes the fields finer than the unit, so all documents in one bucket
            // get equal strings; for example, Minute keeps %M and writes 00 for seconds.
            var format = "%Y%m%d%H0000";
            switch (timeUnit)
            {
                case TimeUnit.Second:
                    format = "%Y%m%d%H%M%S";
                    break;
                case TimeUnit.Minute:
                    format = "%Y%m%d%H%M00";
                    break;
                case TimeUnit.Hour:
                    format = "%Y%m%d%H0000";
                    break;
                case TimeUnit.Day:
                    format = "%Y%m%d000000";
                    break;
                case TimeUnit.Month:
                    format = "%Y%m00000000";
                    break;
            }

            // The timezone argument makes buckets follow local time instead of UTC.
            return new BsonDocument("$dateToString", new BsonDocument()
            {
                {
                    "format",format
                },
                {
                    "date",  "$" + timeColumn
                },
                { "timezone", diffUTC }

            }
                  );
        }
    }
}

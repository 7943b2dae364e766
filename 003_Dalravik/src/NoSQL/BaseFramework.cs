/*
 * Extension helpers for a MongoDB layer: fill in client settings that were left at their defaults,
 * resolve collections from model types, build ascending indexes from property attributes, and
 * convert BSON values and time buckets. Collection names come from a MongoModel attribute or the
 * type name, and are cached per type. getBsonTime builds a $dateToString expression whose 14-digit
 * output matches FORMAT, so getDateTime can parse the grouped keys back. The attribute classes at
 * the end mark models, indexed properties and retention settings.
 */
using System;
using System.Linq;
using System.Reflection;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Dalravik.NoSQL
{
    internal static class LINQ
    {
        #region @Mongo常量設置
        private static readonly MongoClientSettings _mongodef = new MongoClientSettings();
        private static readonly TsMap<Type, string> _cachedColName = new TsMap<Type, string>();

        private const string FORMAT = "yyyyMMddHHmmss";

        /// <summary>
        /// A read preference counts as unset when it is null or equal to that of a freshly
        /// constructed settings object.
        /// </summary>
        public static void readPreferIfUnset(this MongoClientSettings source, ReadPreference perfer)
        {
            if (source.ReadPreference == null || source.ReadPreference.Equals(_mongodef.ReadPreference))
                source.ReadPreference = perfer;
        }

        private static void readConcernIfUnset(this MongoClientSettings source, ReadConcern rc)
        {
            if (source.ReadConcern == null ||
                !source.ReadConcern.Level.HasValue)
                source.ReadConcern = rc;
        }

        public static void writeTimeoutIfUnset(this MongoClientSettings source, int second)
        {
            if (!source.WriteConcern.WTimeout.HasValue)
                source.WriteConcern = source.WriteConcern.With(wTimeout: TimeSpan.FromSeconds(second));
        }

        public static void writeConcernIfUnset(this MongoClientSettings source, WriteConcern wc)
        {
            // The supplied concern replaces the current one when it is the server default or
            // carries no W value.
            if (source.WriteConcern.IsServerDefault || source.WriteConcern.W == null)
                source.WriteConcern = wc;
        }

        public static void maxPoolIfUnset(this MongoClientSettings source, int maxsize)
        {
            // "Unset" here means equal to the driver default, so an explicit value that matches
            // the default is also overwritten.
            if (source.MaxConnectionPoolSize == _mongodef.MaxConnectionPoolSize)
                source.MaxConnectionPoolSize = maxsize;
        }
        public static void minPoolIfUnset(this MongoClientSettings source, int minsize)
        {
            // Any minimum below 1 is treated as unset.
            if (source.MinConnectionPoolSize < 1)
                source.MinConnectionPoolSize = minsize;
        }

        public static IMongoCollection<BsonDocument> getTable(this IMongoDatabase source, string name)
        {
            return source.getTable<BsonDocument>(name);
        }

        public static IMongoCollection<T> getTable<T>(this IMongoDatabase source, string name = "")
        {
            // An empty name falls back to the collection name derived from T.
            var table = source.GetCollection<T>(name.empty() ? getColName(typeof(T)) : name);
            return table;
        }

        public static FilterDefinition<T> filterEqId<T>(this ObjectId id) => Builders<T>.Filter.Eq("_id", id);
        /// <summary>
        /// Creates one index for each public property marked with MongoIndex. Compound is read as
        /// comma-separated field names, so "A, B" yields a combined ascending index on A then B;
        /// without Compound, the index covers only the property itself.
        /// </summary>
        public static void createIndex<T>(this IMongoCollection<T> source)
        {
            typeof(T)
                .getCachedPubProps()
                .Where(x => x.hasIndexAttr())
                .each(prop =>
                {
                    var attr = prop.getAttrs<MongoIndex>(false).First();
                    var keys = attr.Compound.empty() ?
                                new[] { prop.Name } :
                                attr.Compound.split(",").Select(x => x.Trim()).ToArray();
                    var filter =
                        Builders<T>.IndexKeys.Combine(
                            keys
                                .Select(x => Builders<T>.IndexKeys.Ascending(x)));
                    var indexModel = new CreateIndexModel<T>(filter);
                    source.Indexes.CreateOneAsync(indexModel);
                });
        }

        public static bool hasIndexAttr(this PropertyInfo source)
        {
            return !source.getAttrs<MongoIndex>(false).empty();
        }
        #endregion

        #region @Mongo 模型衍生
        /// <summary>
        /// Looks up the name once per type through the shared cache. A MongoModel name such as "
        /// orders " is trimmed to "orders"; a missing or blank name falls back to the type's own
        /// name.
        /// </summary>
        static string getColName(this Type source)
        {
            return _cachedColName.GetOrAdd(source, _ =>
            {
                MongoModel model =
                    source
                        .getAttrs<MongoModel>(false)
                        .FirstOrDefault();

                return
                    model != null && !model.Name.empty(true) ?
                    model.Name.Trim() :
                    source.Name;
            });
        }

        public static ObjectId toObjectId(this string id)
        {
            // When parsing fails, v keeps its default ObjectId value, so invalid input returns
            // that default instead of throwing.
            ObjectId.TryParse(id, out ObjectId v);
            return v;
        }

        public static double getDouble(this BsonValue source)
        {
            if (source.IsBsonNull)
                return 0;

            if (source.IsDouble)
                return source.AsDouble;

            return source.ToDouble();
        }

        /// <summary>
        /// The offset is captured once at type initialization, from the local zone at that moment.
        /// </summary>
        static readonly TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
        /// <summary>
        /// Turns the offset into the "+hh:mm" form that $dateToString accepts; an eight-hour offset
        /// gives "+08:00".
        /// </summary>
        static readonly string diffUTC = offset > TimeSpan.Zero ? $@"+{offset.ToString(@"hh\:mm")}" : $@"-{offset.ToString(@"hh\:mm")}";
        /// <summary>
        /// For months, only the first six characters are parsed as "yyyyMM", because getBsonTime
        /// pads months with a "00" day that a full parse would reject.
        /// </summary>
        public static DateTime getDateTime(this BsonValue source, TimeUnit e)
        {
            if (e == TimeUnit.Month)
                return DateTime.Now.parse(source.AsString.left(6), FORMAT.left(6));
            return DateTime.Now.parse(source.AsString, FORMAT);
        }

        /// <summary>
        /// Returns a $dateToString stage that truncates timeColumn to the given unit. Week and
        /// zero-valued units are refused. Finer fields are zero-filled, so Minute keeps a 14-digit
        /// key with the seconds set to "00".
        /// </summary>
        public static BsonDocument getBsonTime(this TimeUnit timeUnit, string timeColumn)
        {
            timeUnit.intOf().assertNotEqual(0);
            timeUnit.assertNotEqual(TimeUnit.Week);

            // Hour format is the default for any unit the switch does not list.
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

            return new BsonDocument(
                "$dateToString", new BsonDocument
                {
                    { "format", format },
                    { "date", $"${timeColumn}" },
                    { "timezone", diffUTC }
                });
        }
        #endregion
    }

    /// <summary>
    /// 自定义 MongoModel
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Class)]
    public class MongoModel : Attribute
    {
        /// <summary>
        /// 集合 (Collection) 名稱
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// 自定义 Index 命名 Attribute
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public class MongoIndex : Attribute
    {
        /// <summary>
        /// 欄位 綜合索引
        /// </summary>
        public string Compound { get; set; }
    }

    /// <summary>
    /// 自定义 MongoClean
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public class MongoClean : Attribute
    {
        /// <summary>
        /// 需要备份天数
        /// 0 为不备份
        /// </summary>
        public int BackupDay { get; set; }
    }
}

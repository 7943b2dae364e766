/*
 * Groups MongoDB setup calls. Index.Create hands assembly names to the MongoProvider one at a
 * time, in the order given, or asks it to index a single model type. Settings.UseLocalTime changes
 * DateTime serialization for the whole process.
 */
using Dalravik.LINQ;
using Dalravik.NoSQL;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System;
using System.ComponentModel;
using Dalravik.Utils;

namespace Dalravik
{
    public static class MongoContext
    {
        public static _Index Index { get; } = new _Index();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Index
        {
            public void Create(MongoProvider provider, params string[] assemblyNames)
            {
                foreach (var assmName in assemblyNames)
                {
                    provider.CreateIndex(assmName);
                }
            }
            public void Create<T>(MongoProvider provider) where T : new()
            {
                provider.CreateIndex<T>();
            }
        }

        public static _Settings Settings { get; } = new _Settings();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            /// <summary>
            /// Registration is global and may be made only once per type, so call this before any
            /// DateTime is serialized.
            /// </summary>
            public void UseLocalTime()
                => BsonSerializer.RegisterSerializer(typeof(DateTime),
                    new DateTimeSerializer(DateTimeKind.Local));
        }
    }
}

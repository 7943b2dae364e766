/*
 * Gives MongoDB setup entry points through two singletons. Index creates indexes on a
 * MongoProvider, either per assembly name or per type, and Settings switches DateTime
 * serialization to local time.
 */
using System;
using System.ComponentModel;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using Dalravik.NoSQL;
using Dalravik.LINQ;
using Dalravik.Logging;

namespace Dalravik
{
    public static class MongoContext
    {
        /// <summary>Index相關的入口.</summary>
        public static _Index Index { get; } = new _Index();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Index
        {
            /// <summary>
            /// Each name is passed to CreateIndex in order, and an empty list creates nothing.
            /// </summary>
            public void Create(MongoProvider provider, params string[] assemblyNames)
            {
                foreach (string assembly in assemblyNames)
                    provider.CreateIndex(assembly);
            }
            public void Create<T>(MongoProvider provider) =>
                provider.CreateIndex<T>("");
        }

        /// <summary>Settings for Mongo.</summary>
        public static _Settings Settings { get; } = new _Settings();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            public void UseLocalTime()
            {
                // Registers a process-wide serializer, so every DateTime serialized afterwards is
                // handled as DateTimeKind.Local rather than the driver's default of UTC.
                BsonSerializer.RegisterSerializer(typeof(DateTime), new DateTimeSerializer(DateTimeKind.Local));
            }
        }
    }
}

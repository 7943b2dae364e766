/*
 * Attributes that name a model's collection and mark properties for indexing by the helpers in
 * LINQ.
 */
using Dalravik;
using System;

namespace Dalravik.NoSQL
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Class)]
    public class MongoModel : Attribute
    {
        public string Name { get; set; }
    }

    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public class MongoIndex : Attribute
    {
        /// <summary>
        /// Comma-separated field names for one compound ascending index; empty means index the
        /// property alone.
        /// </summary>
        public string Compound { get; set; }
    }

    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public class MongoClean : Attribute
    {
        /// <summary>
        /// 备份最近N天内的数据
        /// </summary>
        public int BackupDay { get; set; }
    }
}

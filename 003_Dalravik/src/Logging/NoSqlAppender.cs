/*
 * A log4net appender that writes each event as a NoSqlLog document into a MongoDB collection.
 * Append renders the message, splits long text into chunks, and pushes documents onto an in-memory
 * queue. A background thread started by ActivateOptions builds the indexes once, then drains the
 * queue about once a second with unawaited batch inserts. NoSqlLog defines the stored shape and
 * its indexes through attributes.
 */
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using Newtonsoft.Json;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Net;
using Dalravik.LINQ;
using Dalravik.Concurrent;
using Dalravik.NoSQL;
namespace Dalravik.Logging
{
    public class NoSqlAppender : AppenderSkeleton
    {
        private readonly MongoProvider _mgp = new MongoProvider();
        /// <summary>
        /// Maximum characters per stored document; longer messages are split into several documents
        /// by Append.
        /// </summary>
        public int ChunkSize { get; set; } = 5000; // x 2byte
        [Obsolete]
        public int BackupDay { get; set; } = 180;
        [Obsolete]
        public string IP { get; set; } = IPAddress.Loopback.ToString();
        [Obsolete]
        public int PortNo { get; set; } = 27017;
        public string TableName { get; set; } = "LogTrack";
        private readonly TsQueue<NoSqlLog> _qBatch = new TsQueue<NoSqlLog>(Int32.MaxValue);
        public NoSqlAppender()
        {
            Layout = Logger.CreateLayout("%m"); // message 만 들어옴
        }
        public NoSqlAppender(string appenderName) : this()
        {
            Name = appenderName;
        }

        [Obsolete("Use Url option compressors=zlib")]
        public bool ZipMode { get; set; }
        public string DBName
        {
            get => _mgp.Name;
            set => _mgp.Name = value;
        }
        public string Url { get; set; } // ["mongodb://host"]
        /// <summary>
        /// MongoClientSettings used for backward-compatibility
        /// </summary>
        public override void ActivateOptions() // properties setter 적용 이후 호출됨 (log4net standard call)
        {
            base.ActivateOptions();
            DBName.empty().assertFalse("NoSqlAppender DBName is null");
            TableName.empty().assertFalse("NoSqlAppender TableName is null");
            if (Url.empty())
            {
                Url = $"mongodb://{IP}:{PortNo}/";
            }
            var mr = MongoClientSettings.FromConnectionString(Url);
            mr.maxPoolIfUnset(2);
            mr.writeConcernIfUnset(WriteConcern.Unacknowledged);

            _mgp.InitWithSettings(mr);
            // start Batch thread
            ThreadContext.Default.start(BatchInsert);
        }
        private IMongoCollection<NoSqlLog> MgCol => _mgp.Table<NoSqlLog>(TableName);
        /// <summary>
        /// The text before the first space becomes Key0 when that index passes btw(1, 100). A
        /// leading space (index 0) or no space (-1) leaves the key empty. For example, "ORDER-17
        /// shipped" gives Key0 "ORDER-17".
        /// </summary>
        protected override void Append(LoggingEvent le)
        {
            var log = RenderLoggingEvent(le);
            var key = string.Empty;
            var ix = log.IndexOf(' ');
            if (ix.btw(1, 100))
            {
                key = log.left(ix);
            }
            // Each chunk gets the event time plus its sequence number in ticks: +0, +1, +2 for a
            // three-chunk message. Pieces then sort by AddTime in message order and share the same
            // Key0.
            if (log.Length > ChunkSize)
            {
                int seq = 0;
                foreach (var chk in log.chunks(ChunkSize))
                {
                    AddQueue(key, le, chk, le.TimeStamp.AddTicks(seq++));
                }
            }
            else
            {
                AddQueue(key, le, log, le.TimeStamp);
            }
        }

        private void AddQueue(string key, LoggingEvent le, string logvalue, DateTime logtime)
        {
            var nl = new NoSqlLog
            {
                Key0 = key,
                Level = le.Level.ToString(),
                Logger = le.LoggerName,
                Thread = le.ThreadName,
                AddTime = logtime,
                LogV = logvalue,
            };
            _qBatch.Enqueue(nl);
        }
        /// <summary>
        /// Endless worker. Each pass takes the count once and dequeues exactly that many, so events
        /// arriving during the pass wait for the next one. A failing pass is swallowed, and the
        /// loop pauses through 1000.wait() between passes.
        /// </summary>
        private void BatchInsert()
        {
            BuildIndex();
            while (true) // thread looping
            {
                try
                {
                    if (!_qBatch.IsEmpty)
                    {
                        int cnt = _qBatch.Count;
                        var lstNl = new List<NoSqlLog>(cnt);
                        for (int i = 0; i < cnt; i++)
                        {
                            lstNl.Add(_qBatch.Dequeue());
                        }
                        MgCol.InsertManyAsync(lstNl); // 일부러 async writing mode 시킴, x5 faster to ignore wait
                    }
                }
                catch (Exception) { }
                1000.wait();
            }
        }
        /// <summary>
        /// Runs once before inserts start. An index failure is ignored so logging can continue
        /// without indexes.
        /// </summary>
        private void BuildIndex()
        {
            try
            {
                MgCol.createIndex<NoSqlLog>(); // build all indexes
            }
            catch (Exception) { }
        }
    }

    [Serializable]
    [MongoModel(Name = "LogTrack")]
    public class NoSqlLog
    {
        [MongoIndex] // singleton index
        public DateTime AddTime { get; set; }
        [MongoIndex(Compound = "Level,AddTime")] // compound index
        public string Level { get; set; } = string.Empty;
        public string Thread { get; set; } = string.Empty;
        public string Logger { get; set; } = string.Empty;
        [MongoIndex(Compound = "Key0,AddTime")] // compound index
        public string Key0 { get; set; } = string.Empty;
        public string LogV { get; set; } = string.Empty;
        private string ugz;
        [Obsolete("deprecated Use compressors option LogV")]
        public string ZipV => ugz.empty() ? ugz = LogV.unzip() : ugz;
        public MongoDB.Bson.ObjectId Id { get; set; } // access read only property '.Id' on mongo.bson as a object identity
        /// <summary>
        /// A read-only view of Id as a string, empty until Mongo assigns an id. The empty setter
        /// lets serializers assign without effect.
        /// </summary>
        [MongoIndex]
        public string IdKey
        {
            get => Id != MongoDB.Bson.ObjectId.Empty ? Id.ToString() : string.Empty;
            set { }
        }
    }
}

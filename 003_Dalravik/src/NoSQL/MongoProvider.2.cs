/*
 * Wraps a MongoDB database behind generic model operations. Init or InitWithSettings creates
 * Client and Database, and every other member reaches collections through Table<T>, so one of them
 * must run first. The class covers CRUD by ObjectId, bulk upserts where an empty id means insert,
 * field renames and drops across a whole collection, and index creation and date-based purging
 * driven by attributes on model types listed from an assembly. It also runs $group aggregations
 * whose result elements are read back by position into MongoStats, so the pipeline builders and
 * the readers must keep the same field order.
 */
namespace Dalravik.NoSQL
{
	using Common;
	using Dalravik.LINQ;
	using log4net.Util;
	using Logging;
	using MongoDB.Bson;
	using MongoDB.Bson.Serialization;
	using MongoDB.Bson.Serialization.Attributes;
	using MongoDB.Bson.Serialization.Serializers;
	using MongoDB.Driver;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Net;
	using System.Runtime.CompilerServices;
	using System.Threading.Tasks;

	/// <summary>
	/// http://mongodb.github.io/mongo-csharp-driver/2.10/getting_started/quick_tour/
	/// </summary>
	public class MongoProvider
	{
		private static readonly Logger                                               logger           = Logger.GetLogger();
		/// <summary>
		/// ChgM uses this to pick the model's id property: the first public property typed
		/// ObjectId.
		/// </summary>
		private static readonly Type                                                 TYPE_ID          = typeof(ObjectId);
		public                  string                                               Url              { get; set; }
		public                  string                                               Name             { get; set; }
		public                  MongoClient                                          Client           { get; private set; }
		public                  IMongoDatabase                                       Database         { get; private set; }
		/// <summary>
		/// Matches every document; RenameColumn and DropColumn use it to touch the whole
		/// collection.
		/// </summary>
		private static                  FilterDefinition<T>                            EmptyFilter<T>() => Builders<T>.Filter.Empty;
		/// <summary>
		/// Used wherever a null predicate is passed, turning it into "all documents".
		/// </summary>
		private static                  Expression<Func<T, bool>>                      EmptyExp<T>()    => x => true;
		public                  IQueryable<T>                                        Queryable<T>(string collectionName = "")          => Table<T>(collectionName).AsQueryable();
		/// <summary>
		/// Each read asks the server again; nothing is cached.
		/// </summary>
		public List<string> DBNames    => Client.ListDatabaseNames().ToList();
		public List<string> TableNames => Database.ListCollectionNames().ToList();

		/// <summary>
		/// Name must already be set, because InitWithSettings opens the database by that name.
		/// </summary>
		public void Init()
		{
			// With no Url, the address comes from IP and PortNo, which default to loopback and
			// 27017.
			if (Url.empty())
				Url = $"mongodb://{IP}:{PortNo}/";
			InitWithSettings(MongoClientSettings.FromConnectionString(Url));
		}
		internal void InitWithSettings(MongoClientSettings mcs)
		{
			// The LINQ helpers get the settings before the client is built, so the pool, write
			// concern and compressors logged below are the values the client actually uses.
			LINQ.minPoolIfUnset(mcs, 1);
			LINQ.writeConcernIfUnset(mcs, WriteConcern.W1);
			LINQ.writeTimeoutIfUnset(mcs, 5);

			var pool  = $"pool[{mcs.MinConnectionPoolSize}/{mcs.MaxConnectionPoolSize}] ";
			var wc    = $"wc[{mcs.WriteConcern}] ";
			var comp  = $"comp[{mcs.Compressors.logOf(x => x.Type)}]";
			var other = pool + wc + comp;
			Client = new MongoClient(mcs);
			Database = Client.GetDatabase(Name);

			logger.Ictx($"Mongo init {Url}\n{Client.Cluster}\n{other}");
		}
		public IMongoCollection<T> Table<T>(string collectionName = "") => LINQ.getTable<T>(Database, collectionName);
		public void RenameCollection(string oldName, string newName)
		{
			Database.RenameCollection(oldName, newName);
		}
		/// <summary>
		/// Runs a $rename over every document of T's collection, so documents without the old field
		/// are left unchanged.
		/// </summary>
		public void RenameColumn<T>(string oldName, string newName)
		{
			var update = Builders<T>.Update.Rename(oldName, newName);
			Table<T>().UpdateMany(EmptyFilter<T>(), update);
			logger.W("RenameColumn '{0}' > '{1}'", oldName, newName);
		}
		public void DropColumn<T>(string column)
		{
			// Removes the field with $unset from every document in the collection.
			Table<T>().UpdateMany(EmptyFilter<T>(), Builders<T>.Update.Unset(column));
			logger.W("DropColumn '{0}'", column); 
		}
		/// <summary>
		/// UpdVisitor reads the expression and collects field/value pairs into Added, which are
		/// then written as $set updates.
		/// </summary>
		public void ChgK<T>(string id, Expression<Func<T, bool>> props)
		{
			var vst = new UpdVisitor();
			vst.Visit(props);
			ChgK<T>(id, vst.Added);
		}
		public void ChgK<T>(string id, Dictionary<string, object> props)
		{
			ChgK<T>(id, props.Select(x=>(x.Key, x.Value)).ToArray());
		}
		/// <summary>
		/// Each pair becomes one $set, and all of them go into a single update on the document
		/// whose _id equals the parsed id. Only the first match is changed.
		/// </summary>
		public void ChgK<T>(string id, params (string k, object v)[] props)
		{
			var build = Builders<T>.Update;
			var list = props.Select(x => build.Set(x.k, x.v));
			Table<T>().UpdateOne(LINQ.filterEqId<T>(id.toObjectId()), build.Combine(list));
		}
		/// <summary>
		/// Replaces the whole stored document that has the same ObjectId. First throws when T has
		/// no ObjectId property. Without upsert, a missing id writes nothing.
		/// </summary>
		public void ChgM<T>(T model)
		{
			var props = typeof(T).getCachedPubProps();
			var id    = props.First(x => x.PropertyType == TYPE_ID);
			var _id = (ObjectId) id.GetValue(model);
			Table<T>().ReplaceOne(LINQ.filterEqId<T>(_id), model);
		}
		/// <summary>
		/// A null predicate returns the whole collection.
		/// </summary>
		public List<T> ListM<T>(Expression<Func<T, bool>> where)
		{
			var qw = QuickWatch.StartNew();
			try
			{
				return Queryable<T>().Where(where ?? EmptyExp<T>()).ToList();
			}
			finally
			{
				// Runs in finally, so slow calls are logged even when the query throws. The
				// threshold is 100 ms, and the log shows elapsed time, type and predicate.
				if (qw.Millis > 100) logger.W("ListM {0} {1} {2}", qw, typeof(T), where);
			}
		}
		/// <summary>
		/// Duplicate names make ToDictionary throw before anything is inserted.
		/// </summary>
		public void AddM<T>(params (string, object)[] props)
		{
			AddM<T>(props.ToDictionary(x=>x.Item1, x=>x.Item2));
		}
		public void AddM<T>(Dictionary<string, object> props)
		{
			// Keys match property names without regard to case, so "username" sets UserName.
			// Unknown keys and read-only properties are skipped. Unset properties keep whatever
			// the new instance holds.
			var ins   = DalravikExt.newInstance(typeof(T));
			// Throws if T has two public properties whose names differ only by case.
			var cache = typeof(T).getCachedPubProps().ToDictionary(x => x.Name.ToLower());
			foreach (var x in props)
			{
				if (cache.TryGetValue(x.Key.ToLower(), out var pinfo))
				{
					if (pinfo.CanWrite) pinfo.setFastValue(ins, x.Value);
				}
			}
			AddM<T>((T)ins);
		}
		/// <summary>
		/// An empty ObjectId means the model is new and is inserted. Any other id replaces the
		/// document with that _id, or inserts it if none exists.
		/// </summary>
		public async Task UpsertAsync<T>(T model, Func<T, ObjectId> idSelector)
		{
			var id = idSelector(model);
			if (id == ObjectId.Empty)
			{
				await Table<T>().InsertOneAsync(model);
			}
			else
			{
				var filter = Builders<T>.Filter.Eq<ObjectId>("_id", id);
				var opt    = new ReplaceOptions { IsUpsert = true };
				await Table<T>().ReplaceOneAsync(filter, model, opt);
			}
		}
		/// <summary>
		/// Uses the same rule as UpsertAsync, but sends all models in one bulk write. Returns early
		/// on an empty input, so no empty batch is sent.
		/// </summary>
		public async Task UpsertManyAsync<T>(IEnumerable<T> models, Func<T, ObjectId> idSelector)
		{
			if (models.empty())
				return;
			var list  = new List<WriteModel<T>>();
			foreach (var model in models)
			{
				var id = idSelector(model);
				var isInsert = (id == ObjectId.Empty);
				if (isInsert)
				{
					list.Add(new InsertOneModel<T>(model));
				}
				else
				{
					var filter    = Builders<T>.Filter.Eq<ObjectId>("_id", id);
					list.Add(new ReplaceOneModel<T>(filter, model) {IsUpsert = true});
				}
			}
			// Unordered, so the server can apply the writes in any order and keeps going past a
			// failed one. The failure surfaces once the call completes.
			await Table<T>().BulkWriteAsync(list, new BulkWriteOptions() { IsOrdered = false/*차례대로 수행하지않는다.*/});
		}
		public void AddM<T>(T model)
		{
			Table<T>().InsertOne(model);
		}
		/// <summary>
		/// Skips the call when there is nothing to insert.
		/// </summary>
		public void AddBatchM<T>(IEnumerable<T> models)
		{
			if (!models.empty())
				Table<T>().InsertMany(models);
		}
		public void DelK<T>(string id)
		{
			DelK<T>(id.toObjectId());
		}
		public void DelK<T>(ObjectId id)
		{
			Table<T>().DeleteOne(LINQ.filterEqId<T>(id));
		}
		public T GetK<T>(string id) => GetK<T>(id.toObjectId());
		/// <summary>
		/// Returns default(T), null for reference types, when no document has that id.
		/// </summary>
		public T GetK<T>(ObjectId id) => Table<T>().Find(LINQ.filterEqId<T>(id)).FirstOrDefault();
		public void DelM<T>(Expression<Func<T, bool>> where)
		{
			Table<T>().DeleteMany(where ?? EmptyExp<T>());
		}
		public Task DeleteAsync<T>(Expression<Func<T, bool>> where, string collectionName = "")
		{
			return Table<T>(collectionName).DeleteManyAsync(where ?? EmptyExp<T>());
		}

		public string Stats
		{
			get
			{
				// The class map is registered once per process and ignores unknown fields, so
				// extra fields in the dbStats reply do not break deserialization.
				if (!BsonClassMap.IsClassMapRegistered(typeof(DatabaseStats))) // 기본 몇몇 property만 가지고는 값을 얻을 수 없다.
					BsonClassMap.RegisterClassMap<DatabaseStats>(x => { x.AutoMap(); x.SetIgnoreExtraElements(true); });
				var command = new BsonDocument { { "dbStats", 1 } };
				var result  = Database.RunCommand<BsonDocument>(command);
				var bsobj = BsonSerializer.Deserialize<DatabaseStats>(result);
				// Sizes are doubles divided by this integer, so {0:N0} rounds the quotient for
				// display.
				var MB = ByteUnit.Mega.intOf(1);
				var j = (Ztring)100;
				j.Add("Mongo {0:N0} objects ", bsobj.objects);
				j.Add("data-size({0:N0}mb) ", bsobj.dataSize / MB);
				j.Add("index({0:N0}mb) ", bsobj.indexSize / MB);
				j.Add("storage({0:N0}mb)", bsobj.storageSize / MB);
				return (string)j;
			}
		}
		public void CreateIndex<T>(string collectionName = "")
		{
			LINQ.createIndex<T>(Table<T>(collectionName));
		}
		/// <summary>
		/// Lists the Mongo model types of the named assembly and indexes each one.
		/// </summary>
		public void CreateIndex(string assmName)
		{
			NoSqlUtils.ListMongoModel(assmName).ForEach(x => CreateIndex(x));
		}
		/// <summary>
		/// Failures are logged and swallowed. Because the try wraps the whole type, an error on one
		/// property skips the rest of that type's indexes.
		/// </summary>
		private void CreateIndex(Type type)
		{
			try
			{
				var collection = LINQ.getTable(Database, type.getColName());
				type.getCachedPubProps().Where(x => LINQ.hasIndexAttr(x)).each(prop =>
				{
					var midx  = prop.getAttrs<MongoIndex>(false).First();
					// With Compound set, e.g. "a, b", the index is the compound key {a:1, b:1} in
					// the listed order. Without it, the index covers the property alone. All keys
					// are ascending.
					var names	= midx.Compound.empty() ? new[] { prop.Name } : midx.Compound.split(",").Select(x => x.Trim()).ToArray();
					var defs	= new BsonDocument();
					names.each(x => defs.Add(x, 1));
					collection.Indexes.CreateOneAsync(new CreateIndexModel<BsonDocument>(defs));
				});
			}
			catch (Exception ex)
			{
				logger.E(ex);
			}
		}
		public long Count<T>(Expression<Func<T, bool>> where) => Table<T>().CountDocuments(where ?? EmptyExp<T>());
		/// <summary>
		/// For each model type, every property marked MongoClean is purged. A positive BackupDay on
		/// the attribute overrides the default, so BackupDay 0 with the default gives 180 days.
		/// </summary>
		public void Clean(string assmName, int backupDay = 180)
		{
			NoSqlUtils.ListMongoModel(assmName).ForEach(type =>
			{
				try
				{
					type.getCachedPubProps()
						.Where(propinfo => propinfo.getAttrs<MongoClean>(false).empty().not())
						.each(propinfo =>
						{
							var attr = propinfo.getAttrs<MongoClean>(false).First();
							var day = (attr.BackupDay > 0) ? attr.BackupDay : backupDay;
							// Errors for one type are logged, and the other types are still
							// cleaned.
							Clean(type.getColName(), propinfo.Name, day);
						});
				}
				catch (Exception ex)
				{
					logger.E(ex);
				}
			});
		}
		/// <summary>
		/// Deletes documents whose field is earlier than local now minus backupDay days. With 30,
		/// anything older than 30 days is removed.
		/// </summary>
		public void Clean(string collection, string field, int backupDay)
		{
			var day   = DateTime.Now.AddDays(-backupDay);
			var filter= Builders<BsonDocument>.Filter.Lt(field, day);
			LINQ.getTable(Database, collection).DeleteManyAsync(filter);
			logger.Ictx($"Mongo clean {collection}/{field} {backupDay}day");
		}
		public void DropTable(string table)
		{
			logger.W($"Drop Collection {table}");
			Database.DropCollection(table);
		}
		private void DropDB(string dbName)
		{
			logger.Ictx(dbName);
			Client.DropDatabaseAsync(dbName);
		}

		/// <summary>
		/// The group _id is a document mapping each grouping member name to "$name", and the count
		/// comes from NewPipeCount. Each result has _id first and cnt second, hence list[0] and
		/// list[1].
		/// </summary>
		public List<MongoStats> AggtCount<T>(Expression<Func<T, bool>> where, params Expression<Func<T, object>>[] groups)
		{
			// At least one group is required, because Group is taken from the first group value.
			groups.empty().assertFalse("No groups");
			var idkv = groups.Select(x => x.getMemberName()).ToDictionary(x => x, x => "$" + x);
			var id   = new BsonDocument(idkv);
			return Table<T>().Aggregate().Match(where).Group(NewPipeCount(id)).ToList()
							 .Select(x =>
							 	 {
							 		 var list = x.ToList();
							 		 var mgs  = new MongoStats { Count = list[1].Value.AsInt32 };
							 		 for (int i = 0; i < groups.Length; i++)
							 			 mgs.Groups.Add(list[0].Value[i].ToString());
									 mgs.Group = mgs.Groups.First();
							 		 return mgs;
							 	 }
							 )
							 .ToList();
		}
		/// <summary>
		/// The _id starts with the truncated date key from MakeIdKvWithTimeUnit, so group i sits at
		/// position i + 1. Week periods are rejected.
		/// </summary>
		public List<MongoStats> AggtCount<T>(Expression<Func<T, bool>> where, TimeUnit period, Expression<Func<T, DateTime>> dateColumn, params Expression<Func<T, object>>[] groups)
		{
			period.assertNotEqual(TimeUnit.Week, "Not support " + period);
			var idkv = MakeIdKvWithTimeUnit(period, dateColumn.getMemberName(), groups);
			var id = new BsonDocument(idkv);
			return Table<T>().Aggregate().Match(where).Group(NewPipeCount(id)).
							 ToList().Select(x =>
							 {
								 var list = x.ToList();
								 var mgs  = new MongoStats { Time = LINQ.getDateTime(list[0].Value[0], period), Count = list[1].Value.AsInt32 };
								 for (int i = 0; i < groups.Length; i++)
									 mgs.Groups.Add(GetBsonValue(list[0], i + 1));
								 if (!mgs.Groups.empty())
									 mgs.Group = mgs.Groups.First();
								 return mgs;
							 }
							 ).ToList();
		}
		/// <summary>
		/// The date column goes first, and the readers rely on this. A group member with the same
		/// name as the date column makes Add throw.
		/// </summary>
		private Dictionary<string, object> MakeIdKvWithTimeUnit<T>(TimeUnit period, string dateColName, Expression<Func<T, object>>[] groups)
		{
			period.assertNotEqual(TimeUnit.Week, "Not support " + period);

			var kv = new Dictionary<string, object>() { { dateColName, LINQ.getBsonTime(period, dateColName) } };
			// 그룹 키컬럼이 group에 속할때
			groups.Select(x => x.getMemberName()).each(x => kv.Add(x, "$" + x));
			return kv;
		}
		/// <summary>
		/// If the element's text has no comma, the _id holds only the date key and there is no
		/// group value, so an empty string is returned.
		/// </summary>
		private string GetBsonValue(BsonElement be, int idx)
		{
			var list = be.ToString().split(",");
			var group = (list.Length > 1) ? be.Value[idx].ToString() : string.Empty;
			return group;
		}
		/// <summary>
		/// A constant _id puts all matched documents into one group. No match yields an empty
		/// MongoStats rather than null.
		/// </summary>
		public MongoStats AggtValue<T>(Expression<Func<T, bool>> where, Expression<Func<T, object>> valueColumn)
		{
			var id  = new BsonDocument { { "_id", "1" } };
			var reg = NewPipeValue(valueColumn.getMemberName(), id);
			return Table<T>().Aggregate().Match(where).Group(reg).
							 ToList().Select(x =>
							 	 {
							 		 var list = x.ToList();
							 		 // Positions 1 to 5 follow the order built in NewPipeValue:
							 		 // min, max, avg, sum, cnt.
							 		 var mgs  = new MongoStats
							 		 {
							 			 Min   = LINQ.getDouble(list[1].Value),
							 			 Max   = LINQ.getDouble(list[2].Value),
							 			 Avg   = LINQ.getDouble(list[3].Value),
							 			 Sum   = LINQ.getDouble(list[4].Value),
							 			 Count = list[5].Value.AsInt32,
							 		 };
							 		 return mgs;
							 	 }
							 ).FirstOrDefault() ?? new MongoStats();
		}
		public List<MongoStats> AggtValue<T>(Expression<Func<T, bool>> where, Expression<Func<T, object>> valueColumn, params Expression<Func<T, object>>[] groups)
		{
			var idkv = groups.Select(x => x.getMemberName()).ToDictionary(x => x, x => "$" + x);
			var id   = new BsonDocument(idkv);
			var reg  = NewPipeValue(valueColumn.getMemberName(), id);
			return Table<T>().Aggregate().Match(where).Group(reg).
							 ToList().Select(x =>
							 {
								 var list = x.ToList();
								 var mgs  = new MongoStats
								 {
									 Min   = LINQ.getDouble(list[1].Value),
									 Max   = LINQ.getDouble(list[2].Value),
									 Avg   = LINQ.getDouble(list[3].Value),
									 Sum   = LINQ.getDouble(list[4].Value),
									 Count = list[5].Value.AsInt32,
								 };
								 (list[0].Value.IsBsonDocument).assertTrue("Not BsonDocument");	// value에 대한 그룹
								 // AsString throws when a group value is not a string, e.g. a
								 // numeric or date group column.
								 mgs.Groups = list[0].Value.AsBsonDocument.Elements.Select(e=>e.Value.AsString).ToList();
								 if (!mgs.Groups.empty())
									 mgs.Group  = mgs.Groups.First();
								 return mgs;
							 }
							 ).ToList();
		}
		/// <summary>
		/// This combines the time bucketing of the period AggtCount with the statistics of
		/// NewPipeValue. The date is at _id position 0 and the groups follow it.
		/// </summary>
		public List<MongoStats> AggtValue<T>(Expression<Func<T, bool>> where
											 , Expression<Func<T, object>> valueColumn
											 , TimeUnit period
											 , Expression<Func<T, DateTime>> dateColumn
											 , params Expression<Func<T, object>>[] groups)
		{
			period.assertNotEqual(TimeUnit.Week, "Not support " + period);
			var idkv = MakeIdKvWithTimeUnit(period, dateColumn.getMemberName(), groups);
			var id = new BsonDocument(idkv);
			var reg  = NewPipeValue(valueColumn.getMemberName(), id);
			return Table<T>().Aggregate().Match(where).Group(reg).
							 ToList().Select(x =>
							 	 {
							 		 var list = x.ToList();
							 		 var mgs  = new MongoStats
							 		 {
							 			 Time  = LINQ.getDateTime(list[0].Value[0], period),
							 			 Min   = LINQ.getDouble(list[1].Value),
							 			 Max   = LINQ.getDouble(list[2].Value),
							 			 Avg   = LINQ.getDouble(list[3].Value),
							 			 Sum   = LINQ.getDouble(list[4].Value),
							 			 Count = list[5].Value.AsInt32,
							 		 };
							 		 for (int i = 0; i < groups.Length; i++)
							 			 mgs.Groups.Add(GetBsonValue(list[0], i + 1));
							 		 if (!mgs.Groups.empty())
							 			 mgs.Group = mgs.Groups.First();
							 		 return mgs;
							 	 }
							 ).ToList();
		}
		
		/// <summary>
		/// Used as a $group stage. cnt adds 1 per document, which counts the group.
		/// </summary>
		private BsonDocument NewPipeCount(BsonDocument id)
		{
			return new BsonDocument { { "_id", id }, { "cnt", new BsonDocument("$sum", 1) } };
		}
		/// <summary>
		/// Keep this field order. Every AggtValue overload reads min, max, avg, sum and cnt by
		/// position.
		/// </summary>
		private BsonDocument NewPipeValue(string valueColumn, BsonDocument id)
		{
			var colname = "$" + valueColumn;
			return new BsonDocument
			{
				{ "_id", id },
				{ "min", new BsonDocument("$min", colname) },
				{ "max", new BsonDocument("$max", colname) },
				{ "avg", new BsonDocument("$avg", colname) },
				{ "sum", new BsonDocument("$sum", colname) },
				{ "cnt", new BsonDocument("$sum", 1) },
			};
		}
		/// <summary>
		/// Property names match the dbStats reply fields, so AutoMap binds them without attributes.
		/// </summary>
		private class DatabaseStats
		{
			public string db          { get; set; }
			public int    collections { get; set; }
			public int    views       { get; set; }
			public long   objects     { get; set; }
			public double avgObjSize  { get; set; }
			public double dataSize    { get; set; }
			public double storageSize { get; set; }
			public int    indexes     { get; set; }
			public double indexSize   { get; set; }
			public double totalSize   { get; set; }
			public long   scaleFactor { get; set; }
			public double fsUsedSize  { get; set; }
			public double fsTotalSize { get; set; }
			public double ok          { get; set; }
		}

		// @formatter:off
		[Obsolete("deprecated")]
		public bool Connected { get => true; }
		[Obsolete]
		public int PoolSize { get; set; } = 10;
		/// <summary>
		/// Still read by Init when Url is empty.
		/// </summary>
		[Obsolete]
		public string IP   { get; set; } = IPAddress.Loopback.ToString();
		[Obsolete]
		public int PortNo { get; set; }  = 27017;
		// @formatter:on
	}

	
}

/*
 * Wraps the MongoDB driver for one database. Init builds a MongoClient from Url, or from IP and
 * PortNo when Url is empty, and stores Client and Database; every other member reads these, so
 * Init must run first. Typed members get a collection through Table<T>, then insert, replace,
 * update, delete, count or query documents by ObjectId or by LINQ predicate. Other helpers rename
 * or unset fields across a collection, create indexes from MongoIndex attributes, and delete old
 * documents from MongoClean attributes. The Aggt methods build one $group stage and map each
 * result row into MongoStats by element position.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security.Principal;
using System.Net;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Dalravik.LINQ;
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Dalravik.Common;
using Dalravik.Logging;

namespace Dalravik.NoSQL
{
	public class MongoProvider
	{
		private static readonly Logger logger = Logger.GetLogger();

		/// <summary>
		/// ChgM compares against this type to find the id: the first public property whose type is
		/// ObjectId.
		/// </summary>
		private static readonly Type TYPE_ID = typeof(ObjectId);

		public string Url { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Use Database instead of Client.GetDatabase
		/// </summary>
		public MongoClient Client { get; private set; }

		public IMongoDatabase Database { get; private set; }

		#region common method

		/// <summary>
		/// Matches every document, so RenameColumn and DropColumn update the whole collection.
		/// </summary>
		static FilterDefinition<T> EmptyFilter<T>() => Builders<T>.Filter.Empty;

		/// <summary>
		/// Always-true predicate used in place of a null where, so a null predicate means every
		/// document in ListM, DelM, DeleteAsync and Count.
		/// </summary>
		static Expression<Func<T, bool>> EmptyExp<T>() => x => true;

		/// <summary>
		/// queryable do not need to dispose
		/// </summary>
		public IQueryable<T> Queryable<T>(string collectionName = "")
		{
			return Table<T>(collectionName).AsQueryable();
		}

		/// <summary>
		/// Both lists are fetched from the server on each read and need Client or Database set by
		/// Init.
		/// </summary>
		public List<string> DBNames => Client.ListDatabaseNames().ToList();

		public List<string> TableNames => Database.ListCollectionNames().ToList();
		#endregion

		/// <summary>
		/// ensure Url set, and <see cref="Init()" />
		/// </summary>
		public void Init()
		{
			if (Url.empty())
			{
				Url = string.Format("mongodb://{0}:{1}/", IP, PortNo);
			}
			InitWithSettings(MongoClientSettings.FromConnectionString(Url));
		}

		internal void InitWithSettings(MongoClientSettings mcs)
		{
			// Defaults of 1, W1 and 5 are given to the IfUnset helpers before the client is built,
			// because the client takes its settings at construction.
			mcs.minPoolIfUnset(1);
			mcs.writeConcernIfUnset(WriteConcern.W1);
			mcs.writeTimeoutIfUnset(5);

			// The compressor types are joined with commas only for the log line below.
			var comps =
				mcs.Compressors.logOf(x => x.Type, ",");

			var opts = $"pool[{mcs.MinConnectionPoolSize}/{mcs.MaxConnectionPoolSize}] " +
				$"wc[{mcs.WriteConcern}] comp[{comps}]";

			// Each Init call replaces Client and Database, and Database is opened under Name.
			Client = new MongoClient(mcs);
			Database = Client.GetDatabase(Name);
			logger.Ictx($"Mongo init {Url}\n{Client.Cluster}\n{opts}");
		}

		/// <summary>
		/// Get the table (Collection in mongo term) by T typed object,
		/// Order by more log more read
		/// when debug MongoD locally, way2 MongoCollection is null because local Uri not exist.
		/// </summary>
		/// <param name="collectionName">自动用<code>typeof(T).Name</code>作为名字</param>
		/// <returns>as writable collection</returns>
		public IMongoCollection<T> Table<T>(string collectionName = "")
		{
			return Database.getTable<T>(collectionName);
		}

		public void RenameCollection(string oldName, string newName)
		{
			Database.RenameCollection(oldName, newName);
		}

		public void RenameColumn<T>(string oldName, string newName)
		{
			// Applies $rename to every document in T's collection, then logs a warning.
			var upd = Builders<T>.Update.Rename(oldName, newName);
			Table<T>().UpdateMany(EmptyFilter<T>(), upd);
			logger.W("RenameColumn '{0}' > '{1}'", oldName, newName);
		}

		public void DropColumn<T>(string column)
		{
			Table<T>().UpdateMany(EmptyFilter<T>(), Builders<T>.Update.Unset(column));
			logger.W("DropColumn '{0}'", column);
		}

		public void ChgK<T>(string id, Expression<Func<T, bool>> props)
		{
			// SQL.VisitorUpdate walks the expression, and its Added result is passed on as the
			// column values to set.
			var v = new SQL.VisitorUpdate();
			v.Visit(props);
			ChgK<T>(id, v.Added);
		}

		public void ChgK<T>(string id, Dictionary<string, object> props)
		{
			ChgK<T>(id, props.Select(x => (x.Key, x.Value)).ToArray());
		}

		public void ChgK<T>(string id, params (string column, object value)[] props)
		{
			var build = Builders<T>.Update;
			// One $set per pair, combined into a single update that UpdateOne applies to the first
			// document whose id matches the converted string id.
			var defs = props.Select(x => build.Set(x.column, x.value));
			Table<T>().UpdateOne(LINQ.filterEqId<T>(id.toObjectId()),
				build.Combine(defs));
		}

		public void ChgM<T>(T model)
		{
			// First throws InvalidOperationException when T has no public ObjectId property. That
			// property's value selects the document that the whole model replaces.
			var id = (ObjectId)Dalravik.LINQ.ReflectionExt.getCachedPubProps(typeof(T))
				.First(x => x.PropertyType == TYPE_ID)
				.GetValue(model);
			Table<T>().ReplaceOne(LINQ.filterEqId<T>(id), model);
		}

		/// <summary>
		/// linq query in mongo
		/// </summary>
		/// <returns>
		/// You can…
		/// use collection mongo features like linq.
		/// no need to relate to DatabaseExt.XXX</returns>
		public List<T> ListM<T>(Expression<Func<T, bool>> where)
		{
			// The try block runs ToList, so the timing covers the server round trip and
			// materialization. The finally block logs a warning above 100 ms even when the query
			// throws.
			var w = QuickWatch.StartNew();
			try
			{
				return Queryable<T>().Where(where ?? EmptyExp<T>()).ToList();
			}
			finally
			{
				if (w.Millis > 100)
				{
					logger.W("ListM slow {0} {1} {2}", w, typeof(T), where);
				}
			}
		}

		public void AddM<T>(params (string column, object value)[] props)
		{
			// ToDictionary throws ArgumentException when two pairs share a column name.
			AddM<T>(props.ToDictionary(x => x.column, x => x.value));
		}

		public void AddM<T>(Dictionary<string, object> props)
		{
			object o = DalravikExt.newInstance(typeof(T));
			var pv = Dalravik.LINQ.ReflectionExt.getCachedPropMapIC(typeof(T));
			// Keys with no matching writable property are skipped without error, so those values
			// never reach the inserted document.
			foreach (var kv in props)
			{
				if (pv.TryGetValue(kv.Key, out var pr) && pr.CanWrite)
				{
					pr.setCompiledValue(o, kv.Value);
				}
			}
			AddM((T)o);
		}

		public async Task UpsertAsync<T>(T model, Func<T, ObjectId> idSelector)
		{
			var id = idSelector(model);
			// ObjectId.Empty marks a new model, which is inserted. Any other id replaces the
			// document with that _id, or inserts it if none exists.
			if (id == ObjectId.Empty)
			{
				await Table<T>().InsertOneAsync(model);
			}
			else
			{
				var filter = Builders<T>.Filter.Eq("_id", id);
				var options = new ReplaceOptions() { IsUpsert = true };
				await Table<T>().ReplaceOneAsync(filter, model, options);
			}
		}

		/// <summary>
		/// 替换插入新大批量记录 Linq Mongo库中大批量数据多线程并发性能优化 
		/// </summary>
		public async Task UpsertManyAsync<T>(IEnumerable<T> models, Func<T, ObjectId> idSelector)
		{
			// Returns early on an empty sequence, so no bulk write is sent with zero requests.
			if (models.empty())
			{
				return;
			}
			var tasks = new List<WriteModel<T>>();
			// Each model becomes either an insert or an upsert-replace keyed on _id, using the
			// same rule as UpsertAsync.
			foreach (var model in models)
			{
				var id = idSelector(model);
				if (id == ObjectId.Empty)
				{
					tasks.Add(new InsertOneModel<T>(model));
				}
				else
				{
					var filter = Builders<T>.Filter.Eq("_id", id);
					tasks.Add(new ReplaceOneModel<T>(filter, model) { IsUpsert = true });
				}
			}
			// Unordered, so the server may apply the writes in any order and go on past a failed
			// one.
			await Table<T>().BulkWriteAsync(tasks, new() { IsOrdered = false });
		}

		public void AddM<T>(T model)
		{
			Table<T>().InsertOne(model);
		}

		public void AddBatchM<T>(IEnumerable<T> models)
		{
			// Skips the InsertMany call when there is nothing to insert.
			if (!models.empty())
			{
				Table<T>().InsertMany(models);
			}
		}

		public void DelK<T>(string id)
		{
			DelK<T>(id.toObjectId());
		}

		public void DelK<T>(ObjectId id)
		{
			Table<T>().DeleteOne(LINQ.filterEqId<T>(id));
		}

		public T GetK<T>(string id)
		{
			return GetK<T>(id.toObjectId());
		}

		public T GetK<T>(ObjectId id)
		{
			// Returns default(T), which is null for reference types, when no document has this id.
			return Table<T>().Find(LINQ.filterEqId<T>(id)).FirstOrDefault();
		}

		public void DelM<T>(Expression<Func<T, bool>> where)
		{
			// A null where deletes every document in the collection.
			Table<T>().DeleteMany(where ?? EmptyExp<T>());
		}

		public Task DeleteAsync<T>(Expression<Func<T, bool>> where, string collectionName = "")
		{
			// Returns the driver's task, so the delete is only known to be finished once the
			// caller awaits it.
			return Table<T>(collectionName).DeleteManyAsync(where ?? EmptyExp<T>());
		}

		public string Stats
		{
			get
			{
				// The class map is registered on the first read, with extra elements ignored, so
				// reply fields without a matching property do not fail deserialization.
				if (!BsonClassMap.IsClassMapRegistered(typeof(DatabaseStats)))
				{
					BsonClassMap.RegisterClassMap<DatabaseStats>(x =>
					{
						x.AutoMap();
						x.SetIgnoreExtraElements(true);
					});
				}
				// Runs the dbStats command against Database and deserializes the reply into
				// DatabaseStats.
				var q = new BsonDocument { { "dbStats", 1 } };
				var v = BsonSerializer.Deserialize<DatabaseStats>(Database.RunCommand<BsonDocument>(q));
				// Each size is divided by m and formatted with N0, so the mb figures are whole
				// numbers.
				var m = ByteUnit.Mega.intOf(1);
				var z = (Ztring)100;
				z.Add("Mongo {0:N0} objects ", v.objects);
				z.Add("data-size({0:N0}mb) ", v.dataSize / m);
				z.Add("index({0:N0}mb) ", v.indexSize / m);
				z.Add("storage({0:N0}mb)", v.storageSize / m);
				return (string)z;
			}
		}

		/// <summary>
		/// Create index by object
		/// </summary>
		public void CreateIndex<T>(string collectionName = "")
		{
			// Delegates to the collection's createIndex extension for T.
			Table<T>(collectionName).createIndex<T>();
		}

		/// <summary>
		/// Create index by assm
		/// </summary>
		public void CreateIndex(string assmName)
		{
			// Each type from ListMongoModel is handled by the private overload, which catches and
			// logs its own errors, so one failing type does not stop the rest.
			NoSqlUtils.ListMongoModel(assmName).ForEach(x => CreateIndex(x));
		}

		private void CreateIndex(Type type)
		{
			try
			{
				// The collection is the one Table<T>() uses: MongoModel's Name, else the type's name.
				var collection = Database.getTable(type.getColName());
				// For each property with an index attribute, its first MongoIndex decides the
				// fields. With Compound "UserId, Time" the trimmed parts give one index { UserId:
				// 1, Time: 1 }. Without Compound the index is on the property name alone. All keys
				// are ascending.
				type.getCachedPubProps().Where(x => LINQ.hasIndexAttr(x)).each(
					 prop =>
					 {
						 var idx = prop.getAttrs<MongoIndex>().First();
						 string[] fs;
						 if (!idx.Compound.empty())
						 {
							 fs = idx.Compound.split(",").Select(x => x.Trim()).ToArray();
						 }
						 else
						 {
							 fs = new[] { prop.Name };
						 }
						 BsonDocument defs = new();
						 fs.each(x => defs.Add(x, 1));
						 // Index creation is started without waiting for it, so this method can
						 // return before the index exists.
						 collection.Indexes.CreateOneAsync(new CreateIndexModel<BsonDocument>(defs));
					 }
				);
			}
			catch (Exception e)
			{
				logger.E(e);
			}
		}

		public long Count<T>(Expression<Func<T, bool>> where)
		{
			// A null where counts every document.
			return Table<T>().CountDocuments(where ?? EmptyExp<T>());
		}

		/// <summary>
		/// clean all mongo collection
		/// </summary>
		/// <param name="assmName"></param>
		/// <param name="backupDay"></param>
		public void Clean(string assmName, int backupDay = 180)
		{
			// Every property carrying MongoClean gets its own age-based delete on the type's
			// collection. An exception for one type is logged, and the loop moves on to the next
			// type.
			NoSqlUtils.ListMongoModel(assmName).ForEach(type =>
			{
				try
				{
					type.getCachedPubProps().Where(
						propinfo => !propinfo.getAttrs<MongoClean>().empty()
					).each(
						propinfo =>
						{
							var clean = propinfo.getAttrs<MongoClean>().First();
							// A BackupDay of 0 or less falls back to the parameter, so BackupDay 0
							// gives 180 days by default and BackupDay 30 gives 30.
							var daycnt = clean.BackupDay <= 0 ? backupDay : clean.BackupDay;
							Clean(type.getColName(), propinfo.Name, daycnt);
						}
						);
				}
				catch (Exception e)
				{
					logger.E(e);
				}
			});
		}

		/// <summary>
		/// Task observation of type 'AggregateException'
		/// </summary>
		/// <param name="collection"></param>
		/// <param name="field"></param>
		/// <param name="backupDay"></param>
		public void Clean(string collection, string field, int backupDay)
		{
			// Uses local time. With backupDay 180, documents whose field is earlier than now minus
			// 180 days are deleted.
			var date = DateTime.Now.AddDays(-1 * backupDay);
			var filter = Builders<BsonDocument>.Filter.Lt(field, date);
			// The delete task is not awaited, so the log line below is written before the delete
			// finishes.
			var task = Database.getTable(collection).DeleteManyAsync(filter);
			logger.Ictx($"Mongo clean {collection}/{field} {backupDay}day");
		}

		public void DropTable(string table)
		{
			logger.W("Drop Collection {0}", table);
			Database.DropCollection(table);
		}

		private void DropDB(string dbName)
		{
			logger.Ictx(dbName);
			Client.DropDatabaseAsync(dbName);
		}

		public List<MongoStats> AggtCount<T>(Expression<Func<T, bool>> where, params Expression<Func<T, object>>[] groups)
		{
			// At least one group is required. Groups x => x.City and x => x.Kind give _id { City:
			// "$City", Kind: "$Kind" }.
			groups.empty().assertFalse("No groups");

			BsonDocument id = new(groups.Select(x => x.getMemberName()).ToDictionary(x => x, x => "$" + x));
			var pipe = NewPipeCount(id);
			var mgst = Table<T>().Aggregate().Match(where).Group<BsonDocument>(pipe).ToList();

			return mgst.Select(x =>
			{
				// Each row holds _id at position 0 and cnt at position 1. The group values are
				// read from _id in the order of groups.
				var b = x.ToList();
				var mstat = new MongoStats()
				{
					Count = b[1].Value.AsInt32
				};

				for (int i = 0; i < groups.Length; i++)
				{
					mstat.Groups.Add(b[0].Value[i].ToString());
				}
				mstat.Group = mstat.Groups.First();
				return mstat;
			}).ToList();
		}

		public List<MongoStats> AggtCount<T>(Expression<Func<T, bool>> where, TimeUnit period, Expression<Func<T, DateTime>> dateColumn, params Expression<Func<T, object>>[] groups)
		{
			// Week buckets are rejected. The _id holds the time bucket first, so group values
			// start at index 1.
			period.assertNotEqual(TimeUnit.Week, "Not support " + period);

			BsonDocument id = new(MakeIdKvWithTimeUnit(period, dateColumn.getMemberName(), groups));
			var pipe = NewPipeCount(id);
			var mgst = Table<T>().Aggregate().Match(where).Group<BsonDocument>(pipe).ToList();
			return mgst.Select(x =>
			{
				var b = x.ToList();
				var mstat = new MongoStats
				{
					Time = b[0].Value[0].getDateTime(period),
					Count = b[1].Value.AsInt32
				};
				for (int i = 0; i < groups.Length; i++)
				{
					mstat.Groups.Add(GetBsonValue(b[0], i + 1));
				}
				if (!mstat.Groups.empty())
				{
					mstat.Group = mstat.Groups.First();
				}

				return mstat;
			}).ToList();
		}

		private Dictionary<string, object> MakeIdKvWithTimeUnit<T>(TimeUnit period, string dateColName, params Expression<Func<T, object>>[] groups)
		{
			period.assertNotEqual(TimeUnit.Week, "Not support " + period);

			// The date column is the first key, holding the getBsonTime expression for the period.
			// Adding a group with the same name as the date column throws ArgumentException.
			Dictionary<string, object> kv = new() { { dateColName, period.getBsonTime(dateColName) } };
			groups.Select(x => x.getMemberName()).each(x => kv.Add(x, "$" + x));
			return kv;
		}

		private String GetBsonValue(BsonElement be, int idx)
		{
			// If the element's string form has no comma, an empty string is returned in place of
			// an indexed value.
			if (be.ToString().split(",").Length <= 1)
			{
				return String.Empty;
			}
			else
			{
				return be.Value[idx].ToString();
			}


		}

		public MongoStats AggtValue<T>(Expression<Func<T, bool>> where, Expression<Func<T, object>> valueColumn)
		{
			// A constant _id puts every matching document into one group. With no match there is
			// no row, and an empty MongoStats is returned.
			BsonDocument id = new()
				{{"_id", "1"}};
			var pipe = NewPipeValue(valueColumn.getMemberName(), id);
			var mgst = Table<T>().Aggregate().Match(where).Group<BsonDocument>(pipe).ToList();
			var mcst = mgst.Select(x =>
			{
				var b = x.ToList();
				// Positions 1 to 5 follow the order that NewPipeValue builds: min, max, avg, sum,
				// cnt.
				return new MongoStats
				{
					Min = b[1].Value.getDouble(),
					Max = b[2].Value.getDouble(),
					Avg = b[3].Value.getDouble(),
					Sum = b[4].Value.getDouble(),
					Count = b[5].Value.AsInt32
				};
			}).FirstOrDefault();
			return mcst ?? new MongoStats();
		}

		public List<MongoStats> AggtValue<T>(Expression<Func<T, bool>> where, Expression<Func<T, object>> valueColumn, params Expression<Func<T, object>>[] groups)
		{
			BsonDocument id = new(groups.Select(x => x.getMemberName()).ToDictionary(x => x, x => "$" + x));
			var pipe = NewPipeValue(valueColumn.getMemberName(), id);
			var mgst = Table<T>().Aggregate().Match(where).Group<BsonDocument>(pipe).ToList();
			return mgst.Select(x =>
			{
				var b = x.ToList();
				var v = new MongoStats
				{
					Min = b[1].Value.getDouble(),
					Max = b[2].Value.getDouble(),
					Avg = b[3].Value.getDouble(),
					Sum = b[4].Value.getDouble(),
					Count = b[5].Value.AsInt32
				};
				b[0].Value.IsBsonDocument.assertTrue("Not BsonDocument");
				// AsString throws InvalidCastException when a group value is not a BSON string.
				v.Groups = b[0].Value.AsBsonDocument.Elements.Select(e => e.Value.AsString).ToList();
				if (!v.Groups.empty())
				{
					v.Group = v.Groups.First();
				}

				return v;
			}).ToList();
		}

		public List<MongoStats> AggtValue<T>(Expression<Func<T, bool>> where, Expression<Func<T, object>> valueColumn, TimeUnit period, Expression<Func<T, DateTime>> dateColumn, params Expression<Func<T, object>>[] groups)
		{
			period.assertNotEqual(TimeUnit.Week, "Not support " + period);
			BsonDocument id = new(MakeIdKvWithTimeUnit(period, dateColumn.getMemberName(), groups));
			var pipe = NewPipeValue(valueColumn.getMemberName(), id);
			var mgst = Table<T>().Aggregate().Match(where).Group<BsonDocument>(pipe).ToList();
			return mgst.Select(x =>
			{
				var b = x.ToList();
				var v = new MongoStats
				{
					Time = b[0].Value[0].getDateTime(period),
					Min = b[1].Value.getDouble(),
					Max = b[2].Value.getDouble(),
					Avg = b[3].Value.getDouble(),
					Sum = b[4].Value.getDouble(),
					Count = b[5].Value.AsInt32
				};
				for (int i = 0; i < groups.Length; i++)
				{
					v.Groups.Add(GetBsonValue(b[0], i + 1));
				}
				if (!v.Groups.empty())
				{
					v.Group = v.Groups.First();
				}

				return v;
			}).ToList();
		}

		#region ** MongoDB Aggregation **

		private BsonDocument NewPipeCount(BsonDocument id)
		{

			// Body of a $group stage in which cnt adds 1 for each document in the group.
			return new BsonDocument {
				{ "_id", id  },
				{ "cnt", new BsonDocument("$sum", 1) }
			};
		}

		private BsonDocument NewPipeValue(String valueColumn, BsonDocument id)
		{
			var col = "$" + valueColumn;
			// The element order is fixed: callers read min, max, avg, sum and cnt by position 1 to
			// 5, so reordering these would mismatch every Aggt result.
			return new BsonDocument {
				{ "_id", id  },
				{ "min", new BsonDocument("$min", col) },
				{ "max", new BsonDocument("$max", col) },
				{ "avg", new BsonDocument("$avg", col) },
				{ "sum", new BsonDocument("$sum", col) },
				{ "cnt", new BsonDocument("$sum", 1)  }
			};
		}

		#endregion

		[Obsolete("deprecated")]
		public bool Connected => true;

		[Obsolete]
		public int PoolSize { get; set; } = 10;

		[Obsolete]
		public string IP { get; set; } = IPAddress.Loopback.ToString();

		[Obsolete]
		public int PortNo { get; set; } = 27017;

		/// <summary>
		/// Target for the dbStats reply. AutoMap matches properties to reply fields by name, and
		/// Stats reads objects, dataSize, indexSize and storageSize.
		/// </summary>
		class DatabaseStats
		{
			public string db { get; set; }
			public int collections { get; set; }
			public int views { get; set; }
			public long objects { get; set; }
			public double avgObjSize { get; set; }
			/// <summary>
			/// number of bytes used to store user-data (e.g. documents) in the uncompressed form
			/// </summary>
			public double dataSize { get; set; }
			/// <summary>
			/// number of bytes allocated to collections for document storage (this excludes the size of indexes)
			/// </summary>
			public double storageSize { get; set; }
			public int indexes { get; set; }
			public double indexSize { get; set; }
			public double totalSize { get; set; }
			/// <summary>
			/// The scaleFactor field affects the interpretation of the values in the storageSize, avgObjSize, dataSize, indexSize, fsUsedSize, fsTotalSize, totalSize fields in the output.
			/// </summary>
			public long scaleFactor { get; set; }
			public double fsUsedSize { get; set; }
			public double fsTotalSize { get; set; }
			public double ok { get; set; }
		}
	}
}

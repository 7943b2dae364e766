/*
 * Typed data-access wrapper for one model type T that forwards adds, changes, counts, queries,
 * lookups and deletes to the injected MongoProvider. Provider must be set before
 * AfterPropertiesSet runs, because that call creates the indexes for T. String ids are converted
 * to ObjectId before a lookup or delete. Copy builds a new T from any object by reflection.
 */
using Dalravik.LINQ;
using Dalravik.Logging;
using MongoDB.Bson;
using Spring.Objects.Factory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Dalravik.NoSQL;

public class MongoTemplate<T> : IInitializingObject {

  protected static Logger logger = Logger.GetLogger();
  public MongoProvider Provider { get; set; }
  public virtual void AfterPropertiesSet() {
    Provider.CreateIndex<T>();
  }
  public void AddM(params (string, object)[] props) { Provider.AddM<T>(props); }
  public void AddM(Dictionary<string, object> props) {
    Provider.AddM<T>(props);
  }
  public virtual void AddM(T model) {
    Provider.AddM(model);
  }
  public virtual void ChgM(T model) { Provider.ChgM(model); }
  public void ChgK(string id, params (string, object)[] props) {
    Provider.ChgK<T>(id, props);
  }
  public void ChgK(string id, Dictionary<string, object> props) {
    Provider.ChgK<T>(id, props);
  }
  public void ChgK(string id, Expression<Func<T, bool>> props) {
    Provider.ChgK<T>(id, props);
  }
  public virtual void AddM(IEnumerable<T> models) {
    Provider.AddBatchM(models);
  }
  public long Count(Expression<Func<T, bool>> where) {
    return Provider.Count(where);
  }
  public virtual List<T> ListM(Expression<Func<T, bool>> where) {
    return Provider.ListM(where);
  }
  public IQueryable<T> Queryable {
    get {
      return Provider.Queryable<T>();
    }
  }
  public T this[string id] {
    get {
      // Converts with toObjectId and goes through the virtual ObjectId indexer, so overrides of
      // that indexer also apply here.
      return this[id.toObjectId()];
    }
  }
  public virtual T this[ObjectId id] {
    get {
      return Provider.GetK<T>(id);
    }
  }
  public virtual void DelM(Expression<Func<T, bool>> where) { Provider.DelM(where); }
  public void DelK(string objid) {
    // ObjectId.Parse throws on a string that is not a valid ObjectId.
    DelK(ObjectId.Parse(objid));
  }
  public virtual void DelK(ObjectId objid) { Provider.DelK<T>(objid); }
  private readonly Type _myType = typeof(T);
  [Obsolete("Use ICopy interface 확장함수")]
  public T Copy(Object src) {
    src.assertNotNull($"MongoTemplate Copy src null");
    var srcProps = ReflectionExt
      .getCachedPubProps(src.GetType())
      .Where(x => x.CanRead)
      .ToDictionary(x => x.Name);
    var dst = _myType.newInstance();
    // Copies only writable properties that are not ObjectId-typed and whose name and exact type
    // match a readable source property; all others keep the values newInstance gave them.
    dst.GetType().getCachedPubProps().Where(x => x.CanWrite)
       .Where(x => x.PropertyType != TYPE_ID)
       .Where(x => srcProps.ContainsKey(x.Name))
       .Where(x => x.PropertyType == srcProps[x.Name].PropertyType)
       .each(x => x.setCompiledValue(dst, srcProps[x.Name].getCompiledValue(src)));
    return (T)dst;
  }
  private static readonly Type TYPE_ID = typeof(ObjectId);
}

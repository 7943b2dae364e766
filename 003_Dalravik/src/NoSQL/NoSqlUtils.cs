using Dalravik.LINQ;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalravik.NoSQL;

/// <summary>
/// Registers a process-wide DateTime serializer. Call it once at startup, since a second
/// registration for DateTime throws.
/// </summary>
public static class NoSqlUtils {
  /// <summary>
  /// MongoDB timezone 선언
  /// </summary>
  public static void MongoTimezone() {
    // GMT 에서 오면 Local Kind를 강제로 적용해줌
    BsonSerializer.RegisterSerializer(typeof(DateTime),
         new DateTimeSerializer(DateTimeKind.Local));
  }
  /// <summary>
  /// 외부 Assembly에서, MongoModel attribute 있는 클래스 검색
  /// </summary>
  public static List<Type> ListMongoModel(String assmName) {
    // Assembly.Load throws when the assembly cannot be found.
    return Assembly
             .Load(assmName)
             .GetTypes()
             .Where(x => !x.getAttrs<MongoModel>().empty())
             .ToList();
  }
}

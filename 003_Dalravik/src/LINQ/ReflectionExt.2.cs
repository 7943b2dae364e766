/*
 * Reflection helpers. They invoke delegates and log any failure, look up and call methods by name
 * on IMethod objects, copy same-named properties between types, measure inheritance depth and
 * filter attributes. Method lookups are cached per type, trimmed name and argument-type list. Lock
 * objects for locked calls and public property lists are cached the same way, all in static maps
 * shared across threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dalravik.Concurrent;
using Dalravik.Logging;

namespace Dalravik.LINQ;

public static class ReflectionExt
{
    static readonly Logger logger = Logger.GetLogger();

    static readonly BindingFlags _flagP_S = BindOpts.Private.with(BindOpts.Static).toBinding();
    static readonly BindingFlags _flagPSI = BindOpts.Private.with(BindOpts.Static).with(BindOpts.IgnoreCase).toBinding();

    /// <summary>
    /// The key's third part joins the argument types' full names with commas, using "[null]" for
    /// null arguments, so calls with the same runtime types reuse one lookup.
    /// </summary>
    static readonly TsMap<(Type, string, string), MethodInfo> _mapMethod = new TsMap<(Type, string, string), MethodInfo>();
    /// <summary>
    /// Static methods get one lock shared by every caller, and instance methods one lock per target
    /// and method pair. Nothing here removes these entries, which is why the count is logged above
    /// 10000.
    /// </summary>
    static readonly TsMap<MethodInfo, object> _mapLockStatic = new TsMap<MethodInfo, object>();
    static readonly TsMap<(object, MethodInfo), object> _mapLockNonStatic = new TsMap<(object, MethodInfo), object>();
    static readonly TsMap<Type, List<PropertyInfo>> _mapPubPropList = new TsMap<Type, List<PropertyInfo>>();

    public static void call(this Delegate action, params object[] args)
    {
        try
        {
            // A null delegate is skipped. Exceptions from the invoked code are logged and not
            // rethrown.
            action?.DynamicInvoke(args);
        }
        catch (Exception ex)
        {
            logger.E(ex);
        }
    }
    public static object call(this IMethod source, string method, params object[] args) => CallMethodNameCore(source, false, FindMethod(source.GetType(), method, args), args);
    public static object callWithLock(this IMethod source, string method, params object[] args) => CallMethodNameCore(source, true, FindMethod(source.GetType(), method, args), args);
    internal static object CallMethodNameCore(object target, bool withLock, MethodInfo method, params object[] args)
    {
        try
        {
            // A null argument array becomes one null argument, matching FindMethod's substitution
            // so that lookup and invoke agree.
            if (args == null) args = new object[1];
            Type type = target?.GetType() ?? method.DeclaringType.GetType();
            // method is null when FindMethodCore found no candidate.
            AssertExt.assertNotNull(method, $"Method find fail {type.FullName} method:{method} args:{args.logOf(",")}");
            if (withLock)
            {
                var lckObj = method.IsStatic ?
                    _mapLockStatic.GetOrAdd(method, _ => new object()) :
                    _mapLockNonStatic.GetOrAdd((target, method), _ => new object());
                if (_mapLockNonStatic.Count + _mapLockStatic.Count > 10000) logger.E($"RunWithLock Too many lock count={_mapLockStatic.Count}/{_mapLockNonStatic.Count}");
                lock (lckObj)
                {
                    return method.Invoke(target, args);
                }
            }
            else return method.Invoke(target, args);
        }
        catch (Exception e)
        {
            logger.E(e);
            e.throwOriginStack();
            throw;
        }
    }

    internal static MethodInfo FindMethod(Type type, string methodName, object[] args)
    {
        if (args == null) args = new object[1];
        string mtdName = methodName.Trim();
        Type[] argTypes = args.Select(x => x?.GetType()).ToArray();
        var key = (type, mtdName, argTypes.Select(x => x?.FullName ?? "[null]").join(","));
        return _mapMethod.GetOrAdd(key, _ => FindMethodCore(type, mtdName, argTypes));
    }
    /// <summary>
    /// Three passes, each returning the first hit. The first needs the exact parameter types, which
    /// a null argument never matches. The second needs equal counts and every argument assignable,
    /// so m(object) accepts a string. The third takes any same-named method with the same count and
    /// logs a warning.
    /// </summary>
    static MethodInfo FindMethodCore(Type type, string methodName, Type[] argTypes)
    {
        // check correct parameter length and types
        var match = type.GetMethods(_flagP_S).FirstOrDefault(mi =>
           mi.Name.eqic(methodName) &&
          mi.GetParameters().Select(pmi => pmi.ParameterType).SequenceEqual(argTypes)
       );
        if (match != null) return match;

        // check correct parameter length
        var compatibleMatch = type.GetMethods(_flagP_S).FirstOrDefault(mi =>
            mi.Name.eqic(methodName) &&
            mi.GetParameters().Length == argTypes.Length &&
            mi.GetParameters().Select((pmi, i) => IsCompatibleType(pmi, argTypes[i])).All(x => x)
        );
        if (compatibleMatch != null) return compatibleMatch;

        // fallback
        var result = type.GetMethods(_flagP_S).FirstOrDefault(mi =>
             mi.Name.eqic(methodName) &&
             mi.GetParameters().Length == argTypes.Length
         );
        if (result != null) logger.Wctx("Fallback " + type.FullName + "'s method:" + methodName + " args:" + argTypes.logOf(","));

        return result;
    }
    static bool IsCompatibleType(ParameterInfo pmi, Type type)
    {
        // A null argument fits a reference type or a Nullable: int? accepts it and int does not.
        if (type == null)
            return !pmi.ParameterType.IsValueType || Nullable.GetUnderlyingType(pmi.ParameterType) != null;

        return pmi.ParameterType.IsAssignableFrom(type);
    }

    /// <summary>
    /// GetMethod throws AmbiguousMatchException when several overloads share the name.
    /// </summary>
    public static bool hasMethod(this IMethod source, string method) => source.GetType().GetMethod(method, _flagPSI) != null;
    /// <summary>
    /// Copy same named and type properties
    /// </summary>
    /// <typeparam name="T">Target type to copy</typeparam>
    public static T copy<T>(this ICopy source) where T : new()
    {
        AssertExt.assertNotNull(source, $"{typeof(T)} is null");
        var srcps = source.GetType().getCachedPubProps().Where(x => x.CanRead).ToDictionary(x => x.Name);
        var dst = new T();
        // Only writable target properties whose name matches a readable source property with the
        // exact same type are copied, so an int source and a long target are skipped.
        dst.GetType().getCachedPubProps()
            .Where(dp => dp.CanWrite) // write
            .Where(dp => srcps.TryGetValue(dp.Name, out var srp) && dp.PropertyType == srp.PropertyType)
            .each(dp => dp.setFastValue(dst, srcps[dp.Name].getFastValue(source)));
        return dst;
    }

    /// <summary>
    /// 類別的繼承深度. B:A 的情況下, B 為 0, A 為 1
    /// </summary>
    public static int getInhDepth(this PropertyInfo source)
    {
        var ty = source.ReflectedType;
        var dt = source.DeclaringType;
        var depth = 0;
        // This relies on DeclaringType being an ancestor of ReflectedType, as it is for properties
        // returned by GetProperties.
        while (ty != dt) // from target type(inherited) to method declared type
        {
            depth++;
            ty = ty.BaseType;
        }
        return depth;
    }

    /// <summary>
    /// The cached list is copied on each return, so callers can modify it without altering the
    /// cache.
    /// </summary>
    internal static List<PropertyInfo> getCachedPubProps(this Type source) => _mapPubPropList.GetOrAdd(source, k => k.getOrderedProps(BindOpts.Public).ToList()).ToList();
    /// <summary>
    /// Descending depth puts base-class properties first. OrderByDescending is stable, so
    /// properties at the same depth keep reflection order.
    /// </summary>
    internal static IEnumerable<PropertyInfo> getOrderedProps(this Type source, BindOpts bind) => source.GetProperties(bind.toBinding()).OrderByDescending(x => x.getInhDepth());

    public static IEnumerable<T> getAttrs<T>(this PropertyInfo source, bool inherit = false) => source.GetCustomAttributes(inherit).OfType<T>();
    public static IEnumerable<T> getAttrs<T>(this Type source, bool inherit = false) => source.GetCustomAttributes(inherit).OfType<T>();
}

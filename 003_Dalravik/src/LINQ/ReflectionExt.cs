/*
 * Invokes delegates, and methods called by name, through reflection with errors logged, and builds
 * cached property lists ordered by inheritance depth for copying between objects. A named call
 * goes through FindMethod, which picks a MethodInfo from the runtime types of the arguments and
 * caches it by name and types. It then goes through CallMethodNameCore, which invokes that method
 * directly or under a lock object kept per target and method. The method cache, lock maps and
 * property caches are static and shared by every caller.
 */
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalravik.LINQ {
    /// Reflection 系の共通処理群
    public static class ReflectionExt {
        /// logger
        private static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// Does nothing for a null delegate; exceptions, which DynamicInvoke wraps in
        /// TargetInvocationException, are logged and not rethrown.
        /// </summary>
        public static void call(this Delegate action, params object[] args) {
            try {
                action?.DynamicInvoke(args);
            } catch(Exception ex) {
                logger.E(ex);
            }
        }
        internal static void call<T>(this Action<T> action, T arg) {
            try {
                action?.Invoke(arg);
            } catch(Exception ex) {
                logger.E(ex);
            }
        }

        // 名前処理が混在してきたので一元化
        private static readonly BindingFlags _flagP_S = BindOpts.Private.with(BindOpts.Static).toBinding();
        /// <summary>
        /// Unlike _flagP_S, this adds IgnoreCase and is used only by hasMethod; FindMethodCore
        /// compares names with eqic itself.
        /// </summary>
        private static readonly BindingFlags _flagPSI = BindOpts.Private.with(BindOpts.Static).with(BindOpts.IgnoreCase).toBinding();
        public static object call(this IMethod source, string method, params object[] args)
            => CallMethodNameCore(source, false, FindMethod(source.GetType(), method, args), args);
        public static object callWithLock(this IMethod source, string method, params object[] args)
            => CallMethodNameCore(source, true, FindMethod(source.GetType(), method, args), args);
        /// <summary>
        /// Exceptions are logged and then thrown again, unlike in the delegate overloads above,
        /// which swallow them.
        /// </summary>
        internal static object CallMethodNameCore(object target, bool withLock, MethodInfo method, params object[] args) {
            try {
                // A null array becomes one null argument, in the same way that FindMethod turns a
                // null array into {null}.
                if (args == null) args = new object[1];
                Type type = target?.GetType() ?? method.DeclaringType.GetType();

                AssertExt.assertNotNull(method, $"Method find fail {type.FullName} method:{method} args:{args.logOf(",")}");
                if (!withLock) return method.Invoke(target, args);

                object semaphore;
                // Instance methods lock per target and method, so calls on different objects run
                // in parallel while calls on one object wait for each other; a static method has
                // one lock for all callers.
                if(!method.IsStatic) semaphore = _mapLockNonStatic.GetOrAdd((target, method), _ => new object());
                else semaphore = _mapLockStatic.GetOrAdd((method), _ => new object());

                // Nothing in this class removes lock entries, so the maps grow with each new
                // target; above 10000 entries in total, every locked call logs an error.
                if (_mapLockNonStatic.Count + _mapLockStatic.Count > 10000) logger.E($"RunWithLock Too many lock count={_mapLockStatic.Count}/{_mapLockNonStatic.Count}");
                lock (semaphore) return method.Invoke(target, args);
            } catch(Exception ex){
                logger.E(ex);
                // If throwOriginStack returns, the throw below rethrows the caught exception.
                ExceptionExt.throwOriginStack(ex);
                throw;
            }
        }

        /// <summary>
        /// Keyed by type, trimmed method name and the comma-joined full names of the argument
        /// types.
        /// </summary>
        static readonly TsMap<(Type type, string methodName, string argType), MethodInfo> _mapMethod = new();
        static readonly TsMap<MethodInfo, object> _mapLockStatic = new();
        static readonly TsMap<(object t, MethodInfo mtd), object> _mapLockNonStatic = new();
        /// 説明: FindMethod
        internal static MethodInfo FindMethod(Type type, string methodName, object[] args) {
            if (args == null) args = new object[] { null };
            string mtdName = methodName.Trim();
            // Types come from the argument values, so a null argument has no type and is keyed as
            // [null]; for example, args ("x", null) give the key text System.String,[null].
            Type[] argTypes = args.Select(x => x?.GetType()).ToArray();
            return _mapMethod.GetOrAdd((type, mtdName, argTypes.Select(x => x?.FullName ?? "[null]").join(",")), _ => FindMethodCore(type, mtdName, argTypes));
        }
        /// 説明: FindMethodCore
        private static MethodInfo FindMethodCore(Type type, string methodName, Type[] argTypes) {
            // type.GetMethod() だとSpringによってなにかメソッドが消えていて null になることがある。
            MethodInfo exact = type.GetMethods(_flagP_S).FirstOrDefault(mi => {
                // The first pass needs parameter types identical to the argument types; a null
                // argument never matches here, because no parameter type is null.
                return mi.Name.eqic(methodName) && mi.GetParameters().Select(pmi => pmi.ParameterType)
                    .SequenceEqual(argTypes);
            });
            if (exact != null) return exact;

            // The second pass accepts parameters assignable from each argument type, and null for
            // reference or Nullable parameters; for example, a string argument fits an object or
            // IComparable parameter.
            MethodInfo interfaceResolved = type.GetMethods(_flagP_S).FirstOrDefault(mi => {
                if (!mi.Name.eqic(methodName) || mi.GetParameters().Length != argTypes.Length) return false;
                return mi.GetParameters().Select((pmi, i) => IsCompatibleType(pmi, argTypes[i])).All(x => x);
            });
            if (interfaceResolved != null) return interfaceResolved;

            // The last pass checks only the name and the parameter count, so the invoke can still
            // fail on a type mismatch; a warning is logged when this pass is used.
            MethodInfo compatible = type.GetMethods(_flagP_S).FirstOrDefault(mi => {
                return mi.Name.eqic(methodName) && mi.GetParameters().Length == argTypes.Length;
            });

            if (compatible != null) logger.Wctx($"Fallback {type.FullName}'s method:{methodName} args:{argTypes.logOf(",")}");

            // Null when none of the three passes finds a method.
            return compatible;
        }
        private static bool IsCompatibleType(ParameterInfo pmi, Type type){
            // Null can go to any reference parameter or to Nullable<T>, but not to a plain value
            // type such as int.
            if (type == null) return !pmi.ParameterType.IsValueType || Nullable.GetUnderlyingType(pmi.ParameterType) != null;

            // null以外はちゃんと見合った型があるべき。
            return pmi.ParameterType.IsAssignableFrom(type);
        }
        /// <summary>
        /// Instance and static methods, public or not, with the name matched ignoring case. GetMethod throws
        /// AmbiguousMatchException when several overloads share the name.
        /// </summary>
        public static bool hasMethod(this IMethod source, string method) => source.GetType().GetMethod(method, _flagPSI) != null;

        /// 説明: copy
        public static T copy<T>(this ICopy source) where T : new() {
            // A null source fails here, before any property is read.
            AssertExt.assertNotNull(source, $"{typeof(T)} is null");
            Dictionary<string, PropertyInfo> srcps = source.GetType().getCachedPubProps()
                .Where(x => x.CanRead).ToDictionary(x => x.Name);
            T dst = new T();
            // Only readable source properties and writable destination properties with the same
            // name and an identical type are copied; for example, an int Id goes to an int Id but
            // not to a long Id, and unmatched properties keep the values set by new T().
            dst.GetType().getCachedPubProps().Where(dp => dp.CanWrite)
                .Where(dp => srcps.TryGetValue(dp.Name, out var sp) && dp.PropertyType == sp.PropertyType)
                .each(dp => dp.setCompiledValue(dst, srcps[dp.Name].getCompiledValue(source)));
            return dst;
        }
        public static int getInhDepth(this PropertyInfo source) {
            Type tp1 = source.ReflectedType;
            Type tp2 = source.DeclaringType;
            int depth = 0;
            // Walks the base types from the reflected type up to the declaring type; a property
            // declared on Base and reflected through Derived : Base gives 1.
            while (tp1 != tp2) { tp1 = tp1.BaseType; depth++; }
            return depth;
        }
        /// プロパティ順序を保証する処理があると処理が冗長になりがちなので、
        /// 常に order-by depth なリストを返す。
        static readonly TsMap<Type, List<PropertyInfo>> _mapPubPropList = new ();
        /// <summary>
        /// The trailing ToList gives each caller its own list, so changes to it leave the cached
        /// list untouched.
        /// </summary>
        internal static List<PropertyInfo> getCachedPubProps(this Type source)
            => _mapPubPropList.GetOrAdd(source, k => k.getOrderedProps(BindOpts.Public).ToList()).ToList();//copy

        /// 大文字小文字を区別しないプロパティ辞書。
        /// 辞書のインデクサではキーが存在しない場合はKeyNotFoundExceptionを発生させる。
        static readonly TsMap<Type, Dictionary<string, PropertyInfo>> _mapPropMapIC = new ();
        /// <summary>
        /// Unlike getCachedPubProps, this returns the cached dictionary itself, which all callers
        /// share.
        /// </summary>
        internal static Dictionary<string, PropertyInfo> getCachedPropMapIC(this Type source)
            => _mapPropMapIC.GetOrAdd(source, k => k.getOrderedProps(BindOpts.Public).toDictionaryIC(x => x.Name));

        /// 派生度で出力順も保証
        internal static IEnumerable<PropertyInfo> getOrderedProps(this Type source, BindOpts bind)
            => source.GetProperties(bind.toBinding()).OrderByDescending(x => x.getInhDepth());

        /// <summary>
        /// inherit defaults to false, so attributes inherited through the type hierarchy are left
        /// out unless requested.
        /// </summary>
        public static IEnumerable<T> getAttrs<T>(this PropertyInfo source, bool inherit = false) => source.GetCustomAttributes(inherit).OfType<T>();
        public static IEnumerable<T> getAttrs<T>(this Type source, bool inherit = false) => source.GetCustomAttributes(inherit).OfType<T>();
    }
}

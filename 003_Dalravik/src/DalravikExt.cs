/*
 * Extension helpers that build compiled expression-tree delegates for construction and property
 * access, convert values between types, and move primitive values to and from byte arrays with
 * BitConverter. newInstance, getCompiledValue and setCompiledValue compile a delegate on first use
 * for a given Type or PropertyInfo and reuse it from a static map afterwards, so only the first
 * call per key pays the compile cost. change unwraps Nullable and handles enum targets before
 * Convert.ChangeType, and rethrows failures through wrapException. Every byte reader starts at
 * index 0 and uses the machine's byte order.
 */
using Dalravik.Concurrent;
using Dalravik.GUI;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Linq.Expressions;

namespace Dalravik
{
    static class DalravikExt
    {
        /// <summary>
        /// Combines flags with a bitwise OR; toBinding is a plain cast, so it relies on BindOpts
        /// values matching BindingFlags bits numerically.
        /// </summary>
        public static BindOpts with(this BindOpts source, BindOpts add) => source | add;
        public static BindingFlags toBinding(this BindOpts source) => (BindingFlags)source;

        private static readonly Logger logger = Logger.GetLogger();
        static readonly TsMap<Type, Func<object>> _mapTypeNew = new TsMap<Type, Func<object>>();

        /// <summary>
        /// Compiles a boxed "new T()" once per type; Expression.New needs a parameterless
        /// constructor (value types always have one), otherwise the first call for that type throws
        /// while building the expression.
        /// </summary>
        public static object newInstance(this Type source) => _mapTypeNew.GetOrAdd(source, k => Expression.Lambda<Func<object>>(Expression.Convert(Expression.New(k), typeof(object))).Compile())();
        private static Func<T> compiledNew<T>(this Type source) => Expression.Lambda<Func<T>>(Expression.New(source)).Compile();

        private static readonly TsMap<PropertyInfo, Action<object, object>> _mapSetter = new TsMap<PropertyInfo, Action<object, object>>();

        /// <summary>
        /// For static properties the target is ignored; the value must be castable to the property
        /// type or the delegate's conversion throws.
        /// </summary>
        public static void setCompiledValue(this PropertyInfo source, object target, object value)
        {
            var setter = _mapSetter.GetOrAdd(source, MakeSetter);
            setter(target, value);
        }

        private static Action<object, object> MakeSetter(PropertyInfo pi)
        {
            // Non-public setters are accepted as well, so properties with a private set can be
            // written; the assertions below reject read-only and indexed properties before any
            // delegate is built.
            var mSet = pi.GetSetMethod(true);
            AssertExt.assertTrue(pi.CanWrite, $"Property '{pi.Name}' is not writable");
            AssertExt.assertNotNull(mSet, $"Property '{pi.Name}' setter is null");
            AssertExt.assertEqual(pi.GetIndexParameters().Length, 0, $"Indexer property {pi.Name} not support");

            // Static setters use reflection because the compiled body below casts and calls on an
            // instance.
            if (mSet.IsStatic) return (_, v) => pi.SetValue(null, v);
            var paramObj = Expression.Parameter(typeof(object), "instance");
            var convObj = Expression.Convert(paramObj, pi.DeclaringType);

            var paramVal = Expression.Parameter(typeof(object), "value");
            var convVal = Expression.Convert(paramVal, pi.PropertyType);
            // The compiled body is ((DeclaringType)instance).set_Prop((PropertyType)value); a null
            // value for a value-type property fails at that cast.
            return Expression.Lambda<Action<object, object>>(Expression.Call(convObj, mSet, convVal), paramObj, paramVal).Compile();
        }

        private static readonly TsMap<PropertyInfo, Func<object, object>> _mapGetter = new TsMap<PropertyInfo, Func<object, object>>();

        public static object getCompiledValue(this PropertyInfo source, object target)
        {
            var getter = _mapGetter.GetOrAdd(source, MakeGetter);
            return getter(target);
        }
        /// <summary>
        /// Type objects kept once so the is* checks compare exact types; int? therefore does not
        /// pass isInt.
        /// </summary>
        static readonly Type T_DECIMAL = typeof(decimal);
        static readonly Type T_STRING = typeof(string);
        static readonly Type T_INT = typeof(int);
        static readonly Type T_LONG = typeof(long);
        static readonly Type T_BOOL = typeof(bool);
        static readonly Type T_FLOAT = typeof(float);
        static readonly Type T_DOUBLE = typeof(double);
        static readonly Type T_BYTEARR = typeof(byte[]);
        static readonly Type T_DATETIME = typeof(DateTime);
        static readonly Type T_TIMESPAN = typeof(TimeSpan);

        private static Func<object, object> MakeGetter(PropertyInfo pi)
        {
            AssertExt.assertTrue(pi.CanRead, $"Property '{pi.Name}' is not readable");
            AssertExt.assertEqual(pi.GetIndexParameters().Length, 0, $"Indexer property {pi.Name} not support");
            // Non-public getters are included; static ones go through reflection with a null
            // target, instance ones get a compiled delegate.
            var mGet = pi.GetGetMethod(true);
            if (mGet.IsStatic) return _ => pi.GetValue(null);
            // The debug line reports how many getters are already cached before this one is added.
            if (logger.IsDE) logger.Dctx($"Property cache ({_mapGetter.Count}) {pi.DeclaringType?.FullName} {pi.Name}");
            var paramObj = Expression.Parameter(typeof(object), "instance");
            // Body is (object)((DeclaringType)instance).Prop, which boxes value-type results.
            return Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Property(Expression.Convert(paramObj, pi.DeclaringType), pi), typeof(object)), paramObj).Compile();
        }

        public static MemoryBuffer toMemBuf(this byte[] bs) => new MemoryBuffer(bs);

        public static Type getNullableType(this Type type) => Nullable.GetUnderlyingType(type);

        public static bool isNullable(this Type type) => type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));

        /// <summary>
        /// Example: change(typeof(int?), "5") unwraps to int and returns 5, and
        /// change(typeof(int?), null) returns null. For a non-nullable target, null goes to
        /// Convert.ChangeType, which returns null for reference types and throws for value types;
        /// any exception is rethrown with the target type and value appended.
        /// </summary>
        public static object change(this Type source, object value)
        {
            try
            {
                var t = Nullable.GetUnderlyingType(source) ?? source;
                if (value == null)
                    return isNullable(source) ? null : Convert.ChangeType(value, t);
                if (t.IsEnum)
                {
                    // An enum value is first reduced to its own underlying number, so it maps onto
                    // the target enum by value; strings go through EnumExt.enumTypeOf, and other
                    // numbers go straight to Enum.ToObject.
                    if (value.GetType().IsEnum)
                        return Enum.ToObject(t, Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())));
                    if (value is string s)
                        return EnumExt.enumTypeOf(t, s);
                    return Enum.ToObject(t, value);
                }
                return Convert.ChangeType(value, t);
            }
            catch (Exception e)
            {
                throw e.wrapException($"[Convert.ChangeType] Type={source.Name}, ValueType={value?.GetType().Name}, Value={value}");
            }
        }

        /// <summary>
        /// AssertException passes through unchanged; any other exception is recreated as the same
        /// type, with the extra text appended to its message and the original as the inner
        /// exception, which needs a public (string, Exception) constructor or Activator throws.
        /// </summary>
        public static Exception wrapException(this Exception source, string additional)
        {
            if (source is AssertException) return source;
            return (Exception)Activator.CreateInstance(source.GetType(), source.Message + additional, source);
        }

        public static List<Exception> allExceptions(this AggregateException source) => source.Flatten().InnerExceptions.ToList();

        /// <summary>
        /// A default UUID yields a hyphenated Guid string, any other value a 32-digit one without
        /// hyphens ("N" format); the UUID value is not otherwise used.
        /// </summary>
        public static string make(this UUID source) => source == default(UUID) ? Guid.NewGuid().ToString() : Guid.NewGuid().ToString("N");

        /// <summary>
        /// Turns positive seconds into milliseconds, e.g. 1.5f becomes 1500; zero and negative
        /// values go to intOf unscaled.
        /// </summary>
        public static int millis(this float source) => source > 0f ? source.multi(1000).intOf() : source.intOf();

        /// <summary>
        /// ascInflOf and ascDeflOf mirror each other: one renders bytes with HexaUtils.ToFF and
        /// encodes that text with the given charset code, the other decodes with the code and
        /// parses back with HexaUtils.FromFF.
        /// </summary>
        public static byte[] ascInflOf(this byte[] source, int code = (int)Charset.ASCII) => xFF(source).bytesOf(code);

        public static byte[] ascDeflOf(this byte[] source, int code = (int)Charset.ASCII) => HexaUtils.FromFF(source.asciiOf(code));

        public static string xFF(this byte[] source) => HexaUtils.ToFF(source);

        /// <summary>
        /// The array must hold at least the value's size (2, 4 or 8 bytes) or BitConverter throws;
        /// unsigned 16- and 32-bit reads are widened to int and long so they stay non-negative.
        /// </summary>
        public static int shortOf(this byte[] source) => BitConverter.ToInt16(source, 0);
        public static int ushortOf(this byte[] source) => BitConverter.ToUInt16(source, 0);
        public static int intOf(this byte[] source) => BitConverter.ToInt32(source, 0);
        public static long uintOf(this byte[] source) => BitConverter.ToUInt32(source, 0);
        public static long longOf(this byte[] source) => BitConverter.ToInt64(source, 0);
        public static ulong ulongOf(this byte[] source) => BitConverter.ToUInt64(source, 0);

        public static float floatOf(this byte[] source) => BitConverter.ToSingle(source, 0);
        public static double doubleOf(this byte[] source) => BitConverter.ToDouble(source, 0);

        public static byte[] bsOf(this short source) => BitConverter.GetBytes(source);
        public static byte[] bsOf(this ushort source) => BitConverter.GetBytes(source);
        public static byte[] bsOf(this int source) => BitConverter.GetBytes(source);
        public static byte[] bsOf(this uint source) => BitConverter.GetBytes(source);
        public static byte[] bsOf(this long source) => BitConverter.GetBytes(source);
        public static byte[] bsOf(this ulong source) => BitConverter.GetBytes(source);
        public static byte[] bsOf(this float source) => BitConverter.GetBytes(source);
        public static byte[] bsOf(this double source) => BitConverter.GetBytes(source);

        public static bool lessThan(this int source, int i) => source < i;

        /// <summary>
        /// Swaps each adjacent byte pair in place and returns the same array, e.g. {1,2,3,4}
        /// becomes {2,1,4,3}; the length must be even, since an odd length makes the last
        /// Array.Reverse reach past the end and throw.
        /// </summary>
        public static byte[] middle(this byte[] source)
        {
            for (var i = 0; i < source.Length; i += 2) Array.Reverse(source, i, 2);
            return source;
        }

        /// <summary>
        /// Replaces every zero byte with an ASCII space (32) in place and returns the same array.
        /// </summary>
        public static byte[] space(this byte[] source)
        {
            for (var i = 0; i < source.Length; i++)
                if (source[i] == 0) source[i] = 32;
            return source;
        }

        /// <summary>
        /// In the default unchecked context these casts keep only the low 16 bits, e.g. 70000
        /// becomes 4464.
        /// </summary>
        public static short shortOf(this int source) => (short)source;
        public static ushort ushortOf(this int source) => (ushort)source;

        public static TypeCode getCode(this Type source) => Type.GetTypeCode(source);

        public static bool isTimeSpan(this Type source) => source.Equals(T_TIMESPAN);
        public static bool isByteArray(this Type source) => source.Equals(T_BYTEARR);
        public static bool isDouble(this Type source) => source.Equals(T_DOUBLE);
        public static bool isFloat(this Type source) => source.Equals(T_FLOAT);
        public static bool isLong(this Type source) => source.Equals(T_LONG);
        public static bool isInt(this Type source) => source.Equals(T_INT);
        public static bool isString(this Type source) => source.Equals(T_STRING);
        public static bool isDecimal(this Type source) => source.Equals(T_DECIMAL);
        public static bool isDateTime(this Type source) => source.Equals(T_DATETIME);
        public static bool isBoolean(this Type source) => source.Equals(T_BOOL);
        /// <summary>
        /// Nullable is unwrapped first; the TypeCode range from SByte to Decimal covers the
        /// integral types, Single, Double and Decimal, and leaves out Boolean, Char and DateTime.
        /// </summary>
        public static bool isNumber(this Type source)
        {
            source = Nullable.GetUnderlyingType(source) ?? source;
            return Type.GetTypeCode(source).intOf().btw((int)TypeCode.SByte, (int)TypeCode.Decimal);
        }

        public static float multi(this float source, int multiple) => source * multiple;
        public static int divide(this int source, int div) => source / div;
        public static long divide(this long source, int div) => source / div;
        public static int modulo(this int source, int div) => source % div;
        /// <summary>
        /// Compares the remainder with zero rather than one, so negatives work: -3 % 2 is -1, which
        /// still counts as odd.
        /// </summary>
        public static bool odd(this int source) => source.modulo(2) != 0;

        /// <summary>
        /// Returns 0 for empty, non-numeric, negative or overflowing text; " 42 " gives 42.
        /// </summary>
        public static uint uintOf(this string source)
        {
            if (source.empty(false)) return 0;
            if (UInt32.TryParse(source.Trim(), out var lu)) return lu;
            return 0;
        }
    }
}

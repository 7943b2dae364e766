/*
 * Extension methods for reflection, conversion, byte-array and type checks used across Dalravik.
 * Instance creation and property get/set compile an expression-tree delegate the first time a type
 * or PropertyInfo is seen, keep it in a static TsMap, and run that delegate on later calls. The
 * other members are one-step helpers over BitConverter, Convert, Nullable and Guid, plus small
 * arithmetic wrappers. They hold no state. Some chain together: millis uses multi and intOf,
 * isNumber uses btw, and ascInflOf and ascDeflOf pair the HexaUtils text form with a code-page
 * conversion.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;

namespace Dalravik
{
    /// <summary>
    /// Component : DalravikExt
    ///   Purpose : all extension methods
    /// </summary>
    internal static class DalravikExt
    {
        private static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// Holds one compiled parameterless-constructor delegate per Type. newInstance fills it on
        /// the first request for that type.
        /// </summary>
        private static readonly TsMap<Type, Func<Object>> _mapTypeNew = new TsMap<Type, Func<Object>>();

        #region ========== ENUM ==========
        /// <summary>
        /// Combines flags with bitwise OR, so with(A).with(A) gives the same result as with(A).
        /// </summary>
        public static BindOpts with(this BindOpts source, BindOpts add)
        {
            return source | add;
        }

        /// <summary>
        /// A plain numeric cast, so each BindOpts member only means the BindingFlags member that
        /// has the same underlying value.
        /// </summary>
        public static BindingFlags toBinding(this BindOpts source)
        {
            return (BindingFlags)source;
        }
        #endregion

        #region ========== Object ==========
        public static Object newInstance(this Type source)
        {
            // The delegate wraps Expression.New and boxes the result to Object, so value types
            // come back boxed. A type with no parameterless constructor makes Expression.New
            // throw.
            return _mapTypeNew.GetOrAdd(source, k => Expression.Lambda<Func<Object>>(Expression.Convert(Expression.New(k), typeof(Object))).Compile()).Invoke();
        }

        private static Func<T> compiledNew<T>(this Type source)
        {
            NewExpression test = Expression.New(source);
            var lambda = Expression.Lambda<Func<T>>(test);
            return lambda.Compile();
        }

        /// <summary>
        /// The first call for a PropertyInfo builds its setter through MakeSetter and stores it in
        /// _mapSetter. Later calls for the same PropertyInfo skip the expression compile.
        /// </summary>
        public static void setFastValue(this PropertyInfo source, Object target, Object value)
        {
            Action<Object, Object> action = _mapSetter.GetOrAdd(source, key => MakeSetter(key));
            action.Invoke(target, value);
        }

        private static Action<Object, Object> MakeSetter(PropertyInfo pi)
        {
            // A property with no setter, or whose setter cannot be fetched, fails these asserts
            // before any delegate is built.
            pi.CanWrite.assertTrue("Property '" + pi.Name + "' is not writable");
            MethodInfo smethod = pi.GetSetMethod(true);
            smethod.assertNotNull("Property '" + pi.Name + "' is null");

            // Static properties do not get a compiled delegate. They use reflection with a null
            // target, so the target argument is ignored.
            if (smethod.IsStatic || pi.GetIndexParameters().Length > 0)
                return (o, v) => pi.SetValue(null, v);

            // The compiled lambda is (object instance, object value) =>
            // ((DeclaringType)instance).set_X((PropertyType)value). Because of these casts, a
            // mismatched target or value type fails at call time, not at build time.
            ParameterExpression instance = Expression.Parameter(typeof(Object), "instance");
            UnaryExpression instanceCast = Expression.Convert(instance, pi.DeclaringType);
            ParameterExpression value = Expression.Parameter(typeof(Object), "value");
            UnaryExpression valueCast = Expression.Convert(value, pi.PropertyType);
            MethodCallExpression expression = Expression.Call(instanceCast, smethod, valueCast);
            return Expression.Lambda<Action<Object, Object>>(expression, instance, value).Compile();
        }

        /// <summary>
        /// Same caching pattern as setFastValue, with delegates built by MakeGetter and kept in
        /// _mapGetter.
        /// </summary>
        public static Object getFastValue(this PropertyInfo source, Object target)
        {
            Func<Object, Object> action = _mapGetter.GetOrAdd(source, key => MakeGetter(key));
            return action.Invoke(target);
        }

        /// <summary>
        /// One setter delegate per PropertyInfo, shared by every later setFastValue call.
        /// </summary>
        private static readonly TsMap<PropertyInfo, Action<Object, Object>> _mapSetter = new TsMap<PropertyInfo, Action<Object, Object>>();
        private static readonly TsMap<PropertyInfo, Func<Object, Object>> _mapGetter = new TsMap<PropertyInfo, Func<Object, Object>>();

        private static Func<Object, Object> MakeGetter(PropertyInfo pi)
        {
            pi.CanRead.assertTrue("Property '" + pi.Name + "' is not readable");
            // Indexed properties are rejected here, because the compiled getter below takes no
            // index arguments.
            pi.GetIndexParameters().Length.assertEqual(0, "Indexer property " + pi.Name + " not support");

            MethodInfo getMethod = pi.GetGetMethod(true);
            // Static getters use reflection and ignore the target, the same way static setters do
            // in MakeSetter.
            if (getMethod.IsStatic)
                return o => pi.GetValue(null);

            // Runs only when the first read of a property misses the cache. The logged count is
            // the number of getters built so far.
            if (logger.IsDE) logger.Dctx($"Property cache ({_mapGetter.Count}) {pi.DeclaringType?.FullName} {pi.Name}");

            ParameterExpression instance = Expression.Parameter(typeof(Object), "instance");
            UnaryExpression instanceCast = Expression.Convert(instance, pi.DeclaringType);
            MemberExpression propertyAccess = Expression.Property(instanceCast, pi);
            UnaryExpression propertyCast = Expression.Convert(propertyAccess, typeof(Object));
            // The property value is boxed to Object, so callers always receive Object, and value
            // types come back boxed.
            return Expression.Lambda<Func<Object, Object>>(propertyCast, instance).Compile();
        }
        #endregion


        #region ========== Byte[] ==========
        public static MemoryBuffer toMemBuf(this byte[] bs)
        {
            return new MemoryBuffer(bs);
        }
        #endregion

            #region ========== Type ==========
        public static Type getNullableType(this Type type)
        {
            return Nullable.GetUnderlyingType(type);
        }

        public static bool isNullable(this Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
        }

        /// <summary>
        /// Converts with Convert.ChangeType. On failure the exception is rethrown with the target
        /// type, the value's type and the value appended to its message.
        /// </summary>
        public static Object change(this Type source, Object value)
        {
            try
            {
                return Convert.ChangeType(value, source);
            }
            catch (Exception e)
            {
                throw e.wrapException($"[Convert.ChangeType] Type={source.Name}, ValueType={value?.GetType().Name}, Value={value}");
            }
        }

        public static Exception wrapException(this Exception source, String additional)
        {
            // AssertException passes through unchanged, so assertion messages are not extended.
            if (source is AssertException)
                return source;

            // Builds a new exception of the same runtime type through its (string, Exception)
            // constructor, keeping the original as the inner exception.
            return (Exception)Activator.CreateInstance(source.GetType(), source.Message + additional, source);
        }
        #endregion

        #region ========== AggregateException ==========
        /// <summary>
        /// Flatten unwraps nested AggregateExceptions, so the list holds only leaf exceptions.
        /// </summary>
        public static System.Collections.Generic.List<Exception> allExceptions(this AggregateException source)
        {
            return source.Flatten().InnerExceptions.ToList();
        }

        #endregion

        #region ========== UUID ==========
        public static String make(this UUID source)
        {
            // UUID.N0 gives the hyphenated 36-character form, and any other value gives the
            // 32-digit "N" form without hyphens.
            return source == UUID.N0 ? Guid.NewGuid().ToString() : Guid.NewGuid().ToString("N");
        }
        #endregion

        #region ========== Int32 ==========
        public static int millis(this Single source)
        {
            // Positive seconds are scaled to milliseconds: 1.5f becomes 1500 through multi(1000)
            // and then intOf. Zero and negative values go to intOf without scaling.
            return source > 0 ? source.multi(1000).intOf() : source.intOf();
        }

        /// <summary>
        /// Turns the bytes into text with HexaUtils.ToFF, then encodes that text with code page
        /// 20127 (US-ASCII) by default. ascDeflOf reverses this step.
        /// </summary>
        public static byte[] ascInflOf(this byte[] source, int code = 20127)
        {
            return source.xFF().bytesOf(code);
        }

        /// <summary>
        /// Reverses ascInflOf: decodes the bytes with the given code page, then parses the text
        /// back with HexaUtils.FromFF.
        /// </summary>
        public static byte[] ascDeflOf(this byte[] source, int code = 20127)
        {
            return HexaUtils.FromFF(source.asciiOf(code));
        }

        public static String xFF(this byte[] source)
        {
            return HexaUtils.ToFF(source);
        }

        /// <summary>
        /// Each reader starts at offset 0 and uses the machine's byte order. Arrays shorter than
        /// the value's size make BitConverter throw.
        /// </summary>
        public static int shortOf(this byte[] source) { return BitConverter.ToInt16(source, 0); }
        public static int ushortOf(this byte[] source) { return BitConverter.ToUInt16(source, 0); }
        public static int intOf(this byte[] source) { return BitConverter.ToInt32(source, 0); }
        /// <summary>
        /// The unsigned 32-bit value is widened to Int64, so values above Int32.MaxValue stay
        /// positive.
        /// </summary>
        public static Int64 uintOf(this byte[] source) { return BitConverter.ToUInt32(source, 0); }
        public static Int64 longOf(this byte[] source) { return BitConverter.ToInt64(source, 0); }
        public static UInt64 ulongOf(this byte[] source) { return BitConverter.ToUInt64(source, 0); }
        public static Single floatOf(this byte[] source) { return BitConverter.ToSingle(source, 0); }
        public static Double doubleOf(this byte[] source) { return BitConverter.ToDouble(source, 0); }

        /// <summary>
        /// Each overload returns a new array in the machine's byte order. The readers above decode
        /// these arrays back.
        /// </summary>
        public static Byte[] bsOf(this Int16 source) { return BitConverter.GetBytes(source); }
        public static Byte[] bsOf(this UInt16 source) { return BitConverter.GetBytes(source); }
        public static Byte[] bsOf(this Int32 source) { return BitConverter.GetBytes(source); }
        public static Byte[] bsOf(this UInt32 source) { return BitConverter.GetBytes(source); }
        public static Byte[] bsOf(this Int64 source) { return BitConverter.GetBytes(source); }
        public static Byte[] bsOf(this UInt64 source) { return BitConverter.GetBytes(source); }
        public static Byte[] bsOf(this Single source) { return BitConverter.GetBytes(source); }
        public static Byte[] bsOf(this Double source) { return BitConverter.GetBytes(source); }

        /// <summary>
        /// The comparison is strict: 5.lessThan(5) is false.
        /// </summary>
        public static bool lessThan(this int source, int i)
        {
            return source < i;
        }

        /// <summary>
        /// Swaps each byte pair in place and returns the same array, so {1,2,3,4} becomes
        /// {2,1,4,3}. The loop steps by two, so it expects an even length.
        /// </summary>
        public static byte[] middle(this byte[] source)
        {
            for (int i = 0; i < source.Length; i += 2)
                Array.Reverse(source, i, 2);
            return source;
        }

        /// <summary>
        /// Rewrites zero bytes as 0x20 in place and returns the same array instance.
        /// </summary>
        public static byte[] space(this byte[] source)
        {
            for (int i = 0; i < source.Length; i++)
                if (source[i] == 0)
                    source[i] = 0x20;

            return source;
        }

        /// <summary>
        /// A truncating cast that keeps the low 16 bits: in an unchecked context, 70000 becomes
        /// 4464.
        /// </summary>
        public static Int16 shortOf(this Int32 source)
        {
            return (Int16)source;
        }

        /// <summary>
        /// Keeps the low 16 bits, so -1 becomes 65535.
        /// </summary>
        public static UInt16 ushortOf(this Int32 source)
        {
            return (UInt16)source;
        }
        #endregion

        #region ========== TypeCode ==========
        /// <summary>
        /// Cached Type objects for the is* checks below. Each check is an exact match, so int? is
        /// not isInt.
        /// </summary>
        private static readonly Type T_STRING = typeof(String);
        private static readonly Type T_INT = typeof(Int32);
        private static readonly Type T_LONG = typeof(Int64);
        private static readonly Type T_BOOL = typeof(Boolean);
        private static readonly Type T_FLOAT = typeof(Single);
        private static readonly Type T_DOUBLE = typeof(Double);
        private static readonly Type T_BYTEARR = typeof(Byte[]);
        private static readonly Type T_DATETIME = typeof(DateTime);
        private static readonly Type T_TIMESPAN = typeof(TimeSpan);

        public static TypeCode getCode(this Type source)
        {
            return Type.GetTypeCode(source);
        }

        public static bool isTimeSpan(this Type source)
        {
            return source.Equals(T_TIMESPAN);
        }

        public static bool isByteArray(this Type source)
        {
            return source.Equals(T_BYTEARR);
        }

        public static bool isDouble(this Type source)
        {
            return source.Equals(T_DOUBLE);
        }

        public static bool isFloat(this Type source)
        {
            return source.Equals(T_FLOAT);
        }

        public static bool isLong(this Type source)
        {
            return source.Equals(T_LONG);
        }

        public static bool isInt(this Type source)
        {
            return source.Equals(T_INT);
        }

        public static bool isString(this Type source)
        {
            return source.Equals(T_STRING);
        }

        public static bool isDateTime(this Type source)
        {
            return source.Equals(T_DATETIME);
        }

        public static bool isBoolean(this Type source)
        {
            return source.Equals(T_BOOL);
        }

        /// <summary>
        /// Nullable wrappers are unwrapped first, so int? counts as a number.
        /// </summary>
        public static bool isNumber(this Type source)
        {
            source = Nullable.GetUnderlyingType(source) ?? source;
            TypeCode tc = Type.GetTypeCode(source);
            // In the TypeCode ordering, SByte through Decimal covers the integer, floating-point
            // and Decimal codes, so Boolean, Char, String and DateTime fall outside.
            return tc.intOf().btw(TypeCode.SByte.intOf(), TypeCode.Decimal.intOf());
        }
        #endregion


        #region ========== Single ==========
        public static Single multi(this float source, int multiple)
        {
            return source * (float)multiple;
        }
        #endregion

        #region ========== Int32 ==========
        /// <summary>
        /// Integer division truncates toward zero: -7.divide(2) is -3. A zero divisor throws
        /// DivideByZeroException.
        /// </summary>
        public static Int32 divide(this Int32 source, Int32 div)
        {
            return source / div;
        }


        public static Int64 divide(this Int64 source, Int32 div)
        {
            return source / div;
        }

        /// <summary>
        /// The result takes the sign of the dividend: -7.modulo(2) is -1.
        /// </summary>
        public static Int32 modulo(this Int32 source, Int32 div)
        {
            return source % div;
        }

        /// <summary>
        /// Tests for a non-zero remainder rather than for 1, so negative odd numbers such as -3
        /// still count as odd.
        /// </summary>
        public static bool odd(this Int32 source)
        {
            return source.modulo(2) != 0;
        }
        #endregion

        #region ========== UInt32 ==========
        public static uint uintOf(this String source)
        {
            uint num;
            // Empty input and unparsable text both yield 0. Surrounding whitespace is trimmed
            // first, so " 42 " gives 42, while "-1" gives 0.
            return source.empty() ? 0 : (uint)(UInt32.TryParse(source.Trim(), out num) ? num : 0);
        }
        #endregion

    }
}

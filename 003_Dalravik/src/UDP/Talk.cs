/*
 * Wraps one decoded value in Talk, keeping the raw object in Origin and a type code in Code that
 * is set inside the assembly. The typed getters and implicit conversions use that code to cast or
 * convert the same object, falling back to an empty string, 0, false or an empty collection when
 * the code does not match. Code must be set together with Origin: casts such as (int)Origin unbox
 * and need Origin to be exactly that type.
 */
using Dalravik.LINQ;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Dalravik.Utils;

namespace Dalravik.UDP
{
    public class Talk
    {
        #region 内部类型代码

        /// <summary>
        /// Type codes stored in Code; the getters below read them to choose how Origin is read.
        /// </summary>
        internal const int CODE_STRING = 0x10;
        internal const int CODE_INT = 0x11;
        internal const int CODE_BOOL = 0x12;
        internal const int CODE_FLOAT = 0x13;
        internal const int CODE_BYTE_ARR = 0x14;
        internal const int CODE_LONG = 0x15;
        internal const int CODE_DOUBLE = 0x16;
        internal const int CODE_ENUM = 0x20;
        internal const int CODE_SZ = 0x80;

        #endregion

        #region 值类型

        public static implicit operator string(Talk talk) { return talk.StrV; }

        public static implicit operator bool(Talk talk) { return talk.BoolV; }

        public static implicit operator int(Talk talk) { return talk.IntV; }

        public static implicit operator float(Talk talk) { return talk.FloatV; }

        /// <summary>
        /// The as cast yields null when Origin is not a byte array; it does not check Code.
        /// </summary>
        public static implicit operator byte[](Talk talk) { return talk.Origin as byte[]; }
        #endregion

        public object Origin { get; internal set; }

        /// <summary>
        /// Only Talk reads the code; IsEnum is the only public view of it.
        /// </summary>
        internal int Code { private get; set; }

        /// <summary>
        /// Holds the integer of an enum value, while Origin holds its string form; IntV returns
        /// this for CODE_ENUM.
        /// </summary>
        internal int EnumIntV { get; set; }

        public bool IsEnum => Code == CODE_ENUM;

        /// <summary>
        /// A mismatch returns a new empty list, so items added to it are not stored. When Origin is
        /// a List&lt;int&gt;, the same instance is returned and changes reach Origin.
        /// </summary>
        public List<int> IntList
        {
            get
            {
                if (!TypeIntList) { return new List<int>(); }
                return (List<int>)Origin;
            }
        }

        public List<string> StrList
        {
            get
            {
                if (!TypeStrList) { return new List<string>(); }
                return (List<string>)Origin;
            }
        }

        public Dictionary<string, string> StrKeyV
        {
            get
            {
                if (!TypeStrKeyV) { return new Dictionary<string, string>(); }
                return (Dictionary<string, string>)Origin;
            }
        }

        public Dictionary<int, string> IntKeyV
        {
            get
            {
                if (!TypeIntKeyV) { return new Dictionary<int, string>(); }
                return (Dictionary<int, string>)Origin;
            }
        }

        public string StrV
        {
            get
            {
                // Numeric and bool codes go through Origin.ToString(); any code not listed here,
                // such as CODE_BYTE_ARR or CODE_SZ, gives an empty string.
                switch (Code)
                {
                    case CODE_STRING: return (string)Origin;
                    case CODE_INT:
                    case CODE_BOOL:
                    case CODE_FLOAT:
                    case CODE_LONG:
                    case CODE_DOUBLE: return Origin.ToString();
                    case CODE_ENUM: return (string)Origin;
                }

                return string.Empty;
            }
        }

        internal T JsonCast<T>()
            where T : IJsonModel, new() => new T().fromJsonString(StrV);

        public int IntV
        {
            get
            {
                switch (Code)
                {
                    case CODE_INT: return (int)Origin;
                    case CODE_ENUM: return EnumIntV;
                    // A string code is converted through StrV's text, so Origin must be a string.
                    case CODE_STRING: return StrV.intOf();
                    case CODE_BOOL: return BoolV ? 1 : 0;
                }

                return 0;
            }
        }

        /// <summary>
        /// Private, so only the implicit float conversion reaches it; long and double codes fall
        /// through to 0.
        /// </summary>
        float FloatV
        {
            get
            {
                switch (Code)
                {
                    case CODE_FLOAT: return (float)Origin;
                    // For CODE_INT, IntV unboxes Origin as int, and the result is then widened to
                    // float.
                    case CODE_INT: return Convert.ToSingle(IntV);
                    case CODE_STRING: return StrV.floatOf();
                }

                return 0;
            }
        }

        public bool BoolV
        {
            get
            {
                switch (Code)
                {
                    // For an int code, StrV first turns Origin into text, for example 1 becomes
                    // "1", and that text is parsed with boolOf.
                    case CODE_STRING:
                    case CODE_INT:
                        return StrV.boolOf();
                    case CODE_BOOL: return (bool)Origin;
                }

                return false;
            }
        }

        bool TypeIntList => Origin is List<int>;
        bool TypeStrList => Origin is List<string>;
        bool TypeStrKeyV => Origin is Dictionary<string, string>;
        bool TypeIntKeyV => Origin is Dictionary<int, string>;

        public override string ToString()
        {
            // Unlike StrV, this ignores Code and formats whatever Origin holds.
            if (Origin != null) { return Origin.ToString(); }
            return string.Empty;
        }
    }
}

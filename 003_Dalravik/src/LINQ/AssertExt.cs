using System.Collections.Generic;
using Dalravik.Utils;

namespace Dalravik.LINQ
{
    /// <summary>
    /// Checks that throw AssertException when they fail. The message is string.Format(fmt, args),
    /// or fmt as it is when there are no args.
    /// </summary>
    public static class AssertExt
    {
        internal static AssertException Failure(string fmt, object[] args)
            => new AssertException(args == null || args.Length == 0 ? fmt : string.Format(fmt, args));

        public static void assertTrue(this bool source, string fmt = "", params object[] args)
        {
            if (!source) throw Failure(fmt, args);
        }

        public static void assertFalse(this bool source, string fmt = "", params object[] args)
        {
            if (source) throw Failure(fmt, args);
        }

        public static void assertNotNull(this object source, string fmt = "", params object[] args)
        {
            if (source == null) throw Failure(fmt, args);
        }

        public static void assertNull(this object source, string fmt = "", params object[] args)
        {
            if (source != null) throw Failure(fmt, args);
        }

        public static void assertEqual<T>(this T actual, T expected, string fmt = "", params object[] args)
        {
            if (!EqualityComparer<T>.Default.Equals(actual, expected))
                throw Failure($"{fmt} (expected {expected}, actual {actual})", args);
        }

        public static void assertNotEqual<T>(this T actual, T unexpected, string fmt = "", params object[] args)
        {
            if (EqualityComparer<T>.Default.Equals(actual, unexpected)) throw Failure(fmt, args);
        }

        // "using static Dalravik.LINQ.AssertExt" brings in no extension method as a bare call, so
        // these plain forms serve the bare calls assertTrue(...), assertFalse(...), assertNotEqual(...).
        public static void assertTrue(object condition, string fmt = "", params object[] args) => assertTrue((bool)condition, fmt, args);

        public static void assertFalse(object condition, string fmt = "", params object[] args) => assertFalse((bool)condition, fmt, args);

        public static void assertNotEqual(object actual, object unexpected, string fmt = "", params object[] args)
            => assertFalse(Equals(actual, unexpected), fmt, args);
    }
}

/*
 * Static checks that hand each condition and message to the assertTrue, assertFalse, assertNotNull
 * or assertNull extensions, so static and extension callers share one failure path.
 */
using System;
using Dalravik.LINQ;

namespace Dalravik.Utils
{
    /// <summary>
    /// The thrown failure of AssertExt and Assert.
    /// </summary>
    public class AssertException : Exception
    {
        public AssertException(string message) : base(message) { }
    }

    /// <summary>
    /// Static form of the AssertExt checks; a failure throws AssertException.
    /// </summary>
    public static class Assert
    {
        public static void IsTrue(bool condition, string fmt = "", params object[] args) => condition.assertTrue(fmt, args);

        public static void IsFalse(bool condition, string fmt = "", params object[] args) => condition.assertFalse(fmt, args);

        public static void NotNull(object obj, string fmt = "", params object[] args) => obj.assertNotNull(fmt, args);

        public static void IsNull(object obj, string fmt = "", params object[] args) => obj.assertNull(fmt, args);

        /// <summary>
        /// Compares with object.Equals, so two nulls are equal and a boxed 3 differs from 3L; the
        /// message gains both values, e.g. " (expected 3, actual 4)".
        /// </summary>
        public static void AreEqual(object expected, object actual, string fmt = "", params object[] args)
            => Equals(expected, actual).assertTrue($"{fmt} (expected {expected}, actual {actual})", args);

        public static void AreNotEqual(object notExpected, object actual, string fmt = "", params object[] args)
            => Equals(notExpected, actual).assertFalse(fmt, args);

        /// <summary>
        /// Always throws the exception that AssertExt.Failure builds from the same format and
        /// arguments.
        /// </summary>
        public static void Fail(string fmt, params object[] args) => throw AssertExt.Failure(fmt, args);
    }
}

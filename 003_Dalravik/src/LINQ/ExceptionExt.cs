/*
 * Rethrows the inner exception, or the exception itself, keeping its original stack trace.
 */
using System.Runtime.ExceptionServices;

namespace Dalravik.LINQ {

    internal static class ExceptionExt {

        public static void throwOriginStack(this System.Exception e) 
            => ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
    }
}

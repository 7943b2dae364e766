/*
 * Rethrows the inner exception, or the exception itself if it has none, keeping its original stack
 * trace.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Dalravik.LINQ
{
	internal static class ExceptionExt
	{
		public static void throwOriginStack(this Exception e)
		{
			var target = e.InnerException ?? e;
			ExceptionDispatchInfo.Capture(target).Throw();
		}
	}
}

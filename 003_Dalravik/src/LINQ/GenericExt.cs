/*
 * Creates an instance of List<source> for a Type known only at runtime.
 */
using System;
using System.Collections.Generic;

namespace Dalravik.LINQ {

    public static class GenericExt {

        public static object makeList(this Type source)
            => typeof(List<>).MakeGenericType(source).newInstance();
    }
}

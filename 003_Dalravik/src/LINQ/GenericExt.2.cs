/*
 * Creates an empty List<T> for a runtime Type, returned as object through reflection.
 */
using System;
using System.Collections.Generic;

namespace Dalravik.LINQ;

public static class GenericExt
{
    public static object makeList(this Type source)
    {
        var gtd = typeof(List<>);
        var tytyG = gtd.MakeGenericType(source);
        return tytyG.newInstance();
    }
}

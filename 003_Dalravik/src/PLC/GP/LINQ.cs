/*
 * Extension methods that downcast an object or Device to a GP model type with the as operator, so
 * each returns null instead of throwing when the source is null or of another type.
 */
using Dalravik.PLC.Model;
using System;
using System.Linq.Expressions;

namespace Dalravik.PLC.GP
{
    internal static class LINQ
    {
        public static GpGroup grp(this Object source)
        {
            return (source as GpGroup);
        }
        public static GpWordBlock wd(this Object source)
        {
            return (source as GpWordBlock);
        }
        public static GpBitBlock bit(this Object source)
        {
            return (source as GpBitBlock);
        }
        /// <summary>
        /// Unlike the other three, this one extends only Device, not any object.
        /// </summary>
        public static GpDevice mem(this Device source)
        {
            return (source as GpDevice);
        }
    }
}

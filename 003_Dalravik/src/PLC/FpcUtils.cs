/*
 * Builds the local current time as six little-endian ushort fields: year, month, day, hour, minute
 * and second.
 */
using System;
using System.Linq;

using Dalravik.Utils;
using Dalravik.PLC;

namespace Dalravik.PLC;

static class FpcUtils {
    public static MemoryBuffer CurrTimeLe {
        get {
            // Twelve from the int conversion matches the six two-byte fields appended below.
            MemoryBuffer mb = 12;
            mb.AppendLeUshort(DateTime.Now.Year);
            mb.AppendLeUshort(DateTime.Now.Month);
            mb.AppendLeUshort(DateTime.Now.Day);
            mb.AppendLeUshort(DateTime.Now.Hour);
            mb.AppendLeUshort(DateTime.Now.Minute);
            mb.AppendLeUshort(DateTime.Now.Second);
            return mb;
        }
    }
}

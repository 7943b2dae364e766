using System;
using System.Linq;

using Dalravik.Utils;
using Dalravik.PLC;

namespace Dalravik.PLC;

static class LINQ {
    /// <summary>
    /// 双倍对齐，如 0100 => [01][00], 567 -> [5][6][7][f], 用于写BCD起始点
    /// </summary>
    public static MemoryBuffer makeBCD(this MemoryBuffer org) { 

        // Each source byte gives two entries, high nibble first. For example, bytes 0x56 0x7F give
        // 05 06 07 0F.
        var len = org.Length*2;
        var mb = new MemoryBuffer(len);
        while(mb.Length < len) {
            var bb = org.ReadByte();
            mb.Append(bb >> 4);
            mb.Append(bb & 0x0F);
        }
        return mb;
    }
}
static class FpcUtils {
    public static MemoryBuffer CurrTimeLe {
        get {
            // Twelve bytes hold six 2-byte little-endian fields, year first and second last.
            MemoryBuffer mb = (MemoryBuffer)12;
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

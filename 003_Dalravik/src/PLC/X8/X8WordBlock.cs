/*
 * Formats an X8 word block as one line: data table, address, point count, name and current value.
 */
using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.X8 {
    [Serializable]
    public class X8WordBlock : WordBlock {
        public override string ToString() {
            // Example: "[W][N100.05] [02] name [value]", with UNK as the table when there is no
            // group.
            return StringExt.format("[W][{0}.{1:d2}] [{2:d2}] {3,-20} [{4}]",
                Group == null ? "UNK" : ((X8Group) Group).DataTable, Address, Point, Name, Value);
        }
    }
}

/*
 * Formats an X8 bit block as one line built from its data table, address, bit index, name and
 * on/off state.
 */
using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.X8 {
    [Serializable]
    public class X8BitBlock : BitBlock {
        public override string ToString() {
            // Example: "[B][N100.05.03] name [OFF] /R". The /R suffix appears only when auto-off
            // is set and the bit is off, and UNK replaces the table when there is no group.
            return StringExt.format("[B][{0}.{1:d2}.{2:d2}] {3,-20} [{4}]{5}",
                Group == null ? "UNK" : ((X8Group) Group).DataTable, Address, BitIndex, Name,
                IsBitOn ? "ON" : "OFF",
                (IsAutoOff && !IsBitOn) ? " /R" : string.Empty);
        }
    }
}

/*
 * Gives the X8 bit and word blocks their log text: a type tag, then the group's DataTable (or
 * "UNK" with no group), the address, and for bits the bit index.
 */
using System;

using Dalravik.LINQ;

namespace Dalravik.PLC.X8 {

  [Serializable]
  public class X8BitBlock : Model.BitBlock {
    public override string ToString() =>
      "[B]".a($"[{(base.Group==null? "UNK" : ((X8Group) base.Group).DataTable)}.{base.Address:d2}.{base.BitIndex:d2}]")
      .a($" {base.Name,-20}")
      .a($" [{(base.IsBitOn ? "ON" : "OFF")}]")
      .a($"{(base.IsAutoOff && !base.IsBitOn ? " /R" : string.Empty)}")
      .ToString()
      ;
  }

  [Serializable]
  public class X8WordBlock : Model.WordBlock {
    public override string ToString() =>
      "[W]".a($"[{(base.Group == null ? "UNK" : ((X8Group) base.Group).DataTable)}.{base.Address:d2}]") 
      .a($" [{base.Point:d2}]")
      .a($" {base.Name,-20}")
      .a($" [{base.Value}]")
      .ToString()
      ;
  }
}

/*
 * Holds one address range for a PLC read: a start Address, a Point count and a flag that switches
 * ToString between decimal and hex. Clone is a MemberwiseClone, so a copy shares the same Chunk
 * list instance.
 */
using System;

using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.PLC.Model {
  /// <summary>
  /// S7 X8 등 복수의 PLC(Model)에서 공힁 사용 가능한 주소 정보 Type
  /// </summary>
  [Serializable]
  internal class Peken {
    public int Address { get; set; }

    public int Point { get; set; } = 0;

    public bool HexAddrType { get; set; } = false;

    #region property and method -

    public System.Collections.Generic.List<Block> Chunk { get; set; } = null;
    public Peken Clone() => this.MemberwiseClone() as Peken;

    /// <summary>
    /// End of the range used only by ToString. For example, Address 10 with Point 5 prints "Peken
    /// Addr=0010-0015 Point=005", or "0x000A-0x000F" when HexAddrType is set.
    /// </summary>
    private int ToAddrPoint => this.Address + this.Point;

    public override string ToString() {
      var addr = this.HexAddrType ? $"0x{this.Address:X4}" : $"{this.Address:d4}";
      var to = this.HexAddrType ? $"0x{(this.ToAddrPoint):X4}" : $"{this.ToAddrPoint:d4}";
      return $"Peken Addr={addr}-{to} Point={this.Point:d3}";
    }
    #endregion
  }
}

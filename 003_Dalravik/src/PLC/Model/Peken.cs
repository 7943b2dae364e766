/*
 * Describes one contiguous address range, starting at Address and covering Point points, together
 * with the blocks in it. It also formats that range for display.
 */
using System;
using System.Collections.Generic;

namespace Dalravik.PLC.Model
{
    // link 가능한 블럭 조각을 의미 함
    [Serializable]
    class Peken
    {
        public int Address { get; set; }
        public int Point { get; set; }
        public bool HexAddrType { get; set; }
        public List<Block> Chunk { get; set; }

        public Peken Clone()
        {
            // Shallow copy: the clone shares the same Chunk list instance.
            return MemberwiseClone() as Peken;
        }

        /// <summary>
        /// Exclusive end of the range, for example Address 16 with Point 8 gives 24.
        /// </summary>
        private int ToAddrPoint => this.Address + this.Point;

        public override string ToString()
        {
            // Hex mode gives four uppercase hex digits with a 0x prefix, otherwise four decimal
            // digits; Address 16 prints as 0x0010 or 0016.
            string toFmtAddr = HexAddrType ? $"0x{Address:X4}" : Address.ToString("d4");
            string toFmtAddr2 = HexAddrType ? $"0x{ToAddrPoint:X4}" : ToAddrPoint.ToString("d4");

            return $"Peken Addr={toFmtAddr}-{toFmtAddr2} Point={Point:d3}";
        }
    }
}

/*
 * A word block whose device starts as W. Its text shows the address, the point count as two
 * digits, the name padded to 20 characters, the value and LogKind.
 */
using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.SLMP
{
    [Serializable]
    public class SlmpWordBlock : WordBlock
    {
        public SlmpWordBlock()
        {
            Device = SlmpDevice.W;
        }
        #region Override with Identical
        public override string ToString()
        {
            return "[{0}] [{1:d2}] {2,-20} [{3}] {4}".format(
                DspAddr, Point, Name, Value, LogKind());
        }

        /// <summary>
        /// W at 255 shows as Wx00FF, and D at 255 as D0255.
        /// </summary>
        public override string DspAddr
        {
            get
            {
                bool hex = Device.HexAddrType;
                string ad = hex ? Address.ToString("X4") : Address.ToString("D4");
                return "{0}{1}{2}".format(Device, hex ? "x" : "", ad);
            }
        }
        #endregion
    }
}

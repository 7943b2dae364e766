/*
 * Adds SLMP network and station numbers to groups, forces a group's device to be an SlmpDevice,
 * and makes groups create SLMP word and bit blocks. SlmpWordBlock defaults to device W and shows
 * hex or decimal addresses depending on the device.
 */
using System;
using System.Runtime.CompilerServices;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.SLMP
{
    [global::System.Serializable]
    public class SlmpGroup : Group
    {
        public int NetNo { get; set; }

        public int StNo { get; set; }

        public override Device Device
        {
            set
            {
                // A non-SLMP device fails the assert; IsBit is copied from the device before the
                // base setter runs.
                SlmpDevice d = value as SlmpDevice;
                Assert.NotNull(d, "Use SLMP Device");
                IsBit = d.IsBit;
                base.Device = value;
            }
        }

        public override int SplitGapPointSize
        {
            get
            {
                // Bit groups use a fixed split gap of 2048 points; word groups keep the base
                // value.
                if (base.IsBit)
                    return 2048;
                else
                    return base.SplitGapPointSize;
            }
        }

        protected override WordBlock NewWordInstance => new SlmpWordBlock();

        protected override BitBlock NewBitInstance => new SlmpBitBlock();

        public override string ToString()
        {
            return $"{base.ToString()} net={NetNo} st={StNo}";
        }
    }

    [global::System.Serializable]
    public class SlmpWordBlock : WordBlock
    {
        public SlmpWordBlock()
        {
            Device = SlmpDevice.W;
        }

        public override string ToString()
        {
            return $"[{DspAddr}] [{Point:d2}] {Name,-20} [{Value}] {LogKind()}";
        }

        public override string DspAddr
        {
            get
            {
                bool h = Device.HexAddrType;
                string s = h ? $"{Address:X4}" : $"{Address:D4}";
                return $"{Device}{(h ? "x" : "")}{s}";
            }
        }
    }
}

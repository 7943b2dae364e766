/*
 * A group restricted to SLMP devices. Setting Device takes IsBit from the device, bit groups use a
 * split gap of 2048 points, and new blocks are the SLMP block types. NetNo and StNo give the
 * network and station that CclManager uses for reads and writes.
 */
using System;

using Dalravik.PLC.Model;
using Dalravik.Utils;
using Dalravik.PLC;
using Dalravik.LINQ;

namespace Dalravik.PLC.SLMP
{
    [Serializable]
    public class SlmpGroup : Group
    {
        public int NetNo { get; set; }
        public int StNo { get; set; }

        public override Device Device
        {
            set
            {
                SlmpDevice dv = value as SlmpDevice;
                Assert.NotNull(dv, "Use SLMP Device");
                IsBit = dv.IsBit;
                base.Device = value;
            }
        }
        public override int SplitGapPointSize => IsBit ? 2048 : base.SplitGapPointSize;

        protected override WordBlock NewWordInstance => new SlmpWordBlock();

        protected override BitBlock NewBitInstance => new SlmpBitBlock();

        public override string ToString() => "{0} net={1} st={2}".format(base.ToString(), NetNo, StNo);
    }
}

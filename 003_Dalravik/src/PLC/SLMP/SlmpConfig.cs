using System;
using Dalravik.Utils;
using Dalravik.LINQ;
using System.Net.Sockets;

namespace Dalravik.PLC.SLMP
{
    [Serializable]
    public class SlmpConfig : FpcConfig
    {
        public SlmpConfig()
        {
            Id = "?";
            Port = 8001;
            IpAddress = "127.0.0.1";
        }

        public int RollingCount { get; set; } = 1;

        [Obsolete("Use SlmgGroup NetNo")]
        public int NetNo { get; set; } = 0;

        public int IoNo { get; set; } = 1023;
        public int PcNo { get; set; } = 255;
        public int AliveTime { get; set; } = 16;

        [Obsolete("Use SlmgGroup StNo")]
        public int StNo { get; set; } = 0;
        /// <summary>
        /// Prints IoNo and PcNo in lowercase hex, so the defaults read IO(0x3ff)PC(0xff)R(1) before
        /// the base text.
        /// </summary>
        public override string ToString()
        {
            return "SLMP IO(0x{0:x})PC(0x{1:x2})R({2}) {3}".format(
                IoNo, PcNo, RollingCount, base.ToString());
        }
    }
}

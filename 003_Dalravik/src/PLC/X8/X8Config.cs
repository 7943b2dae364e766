/*
 * X8 connection settings. The id defaults to "X8", both node numbers to 254 and the port to 50000,
 * and ToString wraps the base description with the node pair.
 */
using System;
using Dalravik.LINQ;

namespace Dalravik.PLC.X8 {
    [Serializable]
    public class X8Config : FpcConfig {
        public X8Config() {
            Id = "X8";
            SrcNodeNo = DestNodeNo = 254;
            Port = 50000;
        }

        /// <summary>
        /// Written as the source node field of every outgoing frame header.
        /// </summary>
        public int SrcNodeNo { get; set; }
        /// <summary>
        /// Written as the destination node field of every outgoing frame header.
        /// </summary>
        public int DestNodeNo { get; set; }

        public override string ToString() {
            return StringExt.format("X8 ({0}) NODE[{1}->{2}]", base.ToString(), SrcNodeNo, DestNodeNo);
        }
    }
}

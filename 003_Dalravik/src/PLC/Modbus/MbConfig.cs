/*
 * Holds Modbus TCP settings, defaulting to unit 1 and the standard Modbus port 502.
 */
using System;
using Dalravik.LINQ;

namespace Dalravik.PLC.Modbus
{
    [Serializable]
    public class MbConfig : FpcConfig
    {
        public int UnitNo { get; set; } = 1;

        public MbConfig()
        {
            Port = 502;
            Id = "Modbus";
        }

        /// <summary>
        /// When set, MbManager reads each word block with its own request.
        /// </summary>
        public bool ReadEachWord { get; set; }

        public int CommPort { get; set; }
        
        public override string ToString()
        {
            return "[{0}] UnitNo({1}) {2}/{3} COM:{4} {5}ms".format(
                Id, UnitNo, IpAddress, Port, CommPort, MonitorInterval);
        }
    }
}

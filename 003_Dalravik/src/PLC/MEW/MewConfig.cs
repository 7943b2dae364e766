/*
 * Holds ET-LAN settings for MewManager: the PC and PLC station numbers plus the base connection
 * fields, defaulting to PC 2, PLC 1 and port 4097.
 */
using Dalravik.LINQ;
using System;

namespace Dalravik.PLC.MEW
{
    [Serializable]
    public class MewConfig:FpcConfig
    {
        public MewConfig()
        {
            StNoMy = 2; // PC station no
            StNoPLC = 1;
            Id = "MEW";
            Port = 4097;
        }

        public int StNoMy { get; set; }
        public int StNoPLC { get; set; }

        public override string ToString()
        {
            var dt = "PC:{0}->PLC:{1}".format(StNoMy, StNoPLC);
            return "{0} {1} {2}".format("ET-LAN", base.ToString(), dt);
        }
    }
}

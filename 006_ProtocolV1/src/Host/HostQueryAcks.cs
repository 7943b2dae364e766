/*
 * Replies for the alarm, command and vehicle query routes, each adding lists to the common ack.
 * The lists reuse the event payload types and start empty rather than null.
 */
using System.Collections.Generic;
using Protocol.V1.Event;

namespace Protocol.V1.Host
{
    public class QueryAlarmsAck : BaseProtoAck
    {
        //OnQueryAlarms
        public List<AlarmChanged> AlarmListAlive { get; set; } = new List<AlarmChanged>();
        public List<AlarmChanged> AlarmListAll { get; set; } = new List<AlarmChanged>();
  }

    public class QueryCmdsAck : BaseProtoAck
    {
        //OnQueryCmds
        public List<CmdStateChanged> CmdList { get; set; } = new List<CmdStateChanged>();
    }

    public class QueryVehiclesAck : BaseProtoAck
    {
        //OnQueryVehicles
        public List<VehicleStateChanged> VehicleList { get; set; } = new List<VehicleStateChanged>();
    }
}

/*
 * Acknowledgement types for host requests; all inherit code, message and timestamp, and only
 * HostCmdAck adds data.
 */
using System.Collections.Generic;

namespace Protocol.V1.Host
{
    public class HostCmdAck : BaseProtoAck
    {
        public Dictionary<string, string> CpAck = new Dictionary<string, string>();
    }
    public class HostCarrierAck : BaseProtoAck
    {

    }
    public class HostAlarmAck : BaseProtoAck
    {

    }
   
}

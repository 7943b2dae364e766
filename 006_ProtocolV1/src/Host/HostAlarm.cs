/*
 * Host alarm request: a command type plus an integer alarm list.
 */
using System.Collections.Generic;

namespace Protocol.V1.Host
{
    public class HostAlarm
    {
        public int CmdType { get; set; }
        public List<int> AlarmList { get; set; } = new List<int>();
    }
}

/*
 * Command status record sent as an event and returned in command queries; State uses the integer
 * codes noted beside it, UpdateDest starts null unlike the other strings, and UpdatePriority
 * defaults to zero.
 */
using System;
using System.Collections.Generic;

namespace Protocol.V1.Event
{
    public class CmdStateChanged
    {
        public int State { get; set; } //Queue = 1, Transferring = 2 Complete = 3 Aborted(中斷的) = 4  AbortFailue = 5, Exception = 6, Withdrawn(已撤回) = 7
        public string CommandID { get; set; } = string.Empty;
        public string VehicleID { get; set; } = string.Empty;
        public int ResultCode { get; set; }
        public string FailureReason { get; set; } = string.Empty;
        public string UpdateDest { get; set; }
        public int UpdatePriority { get; set; }
    }
}

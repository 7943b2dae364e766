/*
 * Manual-mode command event payload; CommandType is a bare integer with no codes defined here, and
 * every string field starts empty rather than null.
 */
namespace Protocol.V1.Event
{
    public class ManualCmdChanged
    {
        public int CommandType { get; set; }
        public string CommandID { get; set; } = string.Empty;
        public string VehicleID { get; set; } = string.Empty;
        public string CarrierID { get; set; } = string.Empty;
        public string SourcePortID { get; set; } = string.Empty;
        public string DestPortID { get; set; } = string.Empty;
    }
}

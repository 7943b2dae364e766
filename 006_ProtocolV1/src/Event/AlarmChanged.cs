/*
 * Alarm record used as an event payload and in alarm queries; strings default to empty except
 * VehicleID, which starts null.
 */
namespace Protocol.V1.Event
{
    public class AlarmChanged
    {
        public bool State { get; set; } //新增()/解除(false)
        public string VehicleID { get; set; }
        public string CommandID { get; set; } = string.Empty;
        public int AlarmID { get; set; }
        public int AlarmCode { get; set; }
        public string AlarmText { get; set; } = string.Empty;
    }
}

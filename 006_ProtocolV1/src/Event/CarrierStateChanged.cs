/*
 * Carrier status event; Stage starts as a fresh VehicleStageChanged rather than null, while
 * CarrierID starts null.
 */
namespace Protocol.V1.Event
{
    public class CarrierStateChanged
    {
        public int State { get; set; } //在儲位內 / 搬送中 / 已被移除
        public string CarrierID { get; set; }
        public string VehicleID { get; set; } = string.Empty;
        public VehicleStageChanged Stage { get; set; } = new VehicleStageChanged(); //车子即时阶段
    }
}

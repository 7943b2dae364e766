/*
 * Vehicle status snapshot sent as an event and returned in vehicle queries; battery readings are
 * doubles, and State and Status are two distinct integer code sets documented beside them.
 */
using System.Collections.Generic;

namespace Protocol.V1.Event
{
    public class VehicleStateChanged
    {
        public string VehicleID { get; set; } = string.Empty;
        public double BatteryTemp { get; set; }
        public double BatteryPercent { get; set; }
        public double BatteryVoltage { get; set; }
        public int State { get; set; } //下貨回站中 = 1, 從控制盒取得搬送資訊 = 2, 搬送中 = 3, 在站上 = 4,
        public int Status { get; set; } //搬送離站中 = 1, 移動中 = 2, 在站上 = 3, 已到達站點內等待手動操作 = 4, 已到達站上 =5, 不在站上 =6, 到站上等待中 =7,
        public string CommandID { get; set; } = string.Empty;
        public string WayPoint { get; set; } = string.Empty;
        public List<string> TransferPorts { get; set; } = new List<string>();

        /// <summary>
        /// Both lists start empty, so a freshly built instance never has them null.
        /// </summary>
        public List<VehicleStageChanged> StageList { get; set; } = new List<VehicleStageChanged>();
    }
}

namespace Protocol.V1 {
    /// <summary>
    /// Base of every reply. AckCode starts at 0, which matches no listed code, so a reply whose
    /// code was never set is neither Success nor a known failure. CreateAt is local time, taken
    /// when the reply object is built.
    /// </summary>
    public class BaseProtoAck {
        /// <summary>
        /// 回覆封包時間
        /// </summary>
        public System.DateTime CreateAt {get;set;} = System.DateTime.Now;
        /// <summary>
        /// 回覆碼
        /// Success = 1, 
        /// BadRequest = -100, 
        /// CommandIDDuplicated = -200, 
        /// SourcePortOccupied = -201,
        /// DestPortOccupied = -202, 
        /// CarrierIDDuplicated = -203, 
        /// CarrierNotExist = -204,
        /// CarrierOnVehicle = -205,
        /// CarrierNotOnThePort = -206,
        /// PreAlignmentFailed = -300, 
        /// PreAlignmentTimeout = -306, 
        /// PortForbidden = -400,
        /// PortTypeMismatch = -401,
        /// PortNotExist = -404,
        /// PortIsBusy = -405,
        /// PortIsNotPrepared = -407,
        /// PortIsDisconnected = -408,
        /// VehicleNotExist = -501,
        /// VehicleIsBusy = -503,
        /// VehicleIsEmergency = -504,
        /// VehicleIsAbnormal = -505,
        /// VehicleIsOffline = -506,
        /// TscIsOffline = -999
        /// </summary>
        public int AckCode {get;set;}
        /// <summary>
        /// 回覆結果描述
        /// </summary>
        public string AckMessage {get;set;} = string.Empty;
    }
}

namespace Protocol.V1.Event
{
    public class VehicleStageChanged
    {
        public int State { get; set; } // 1.指派送出 2.指派受理 3.搬送中 4.移動中(5.Cycle33.取貨中 6.放貨中) 11.確認完成 12.取貨完成 13.放貨完成
        public string VehicleID { get; set; } = string.Empty;
        public string StageID { get; set; } = string.Empty;
        /// <summary>
        /// Starts as "ALL", unlike the empty-string defaults of the other fields.
        /// </summary>
        public string StageType { get; set; } = "ALL";
        

    }
}

/*
 * Host carrier request carrying a command type, the existing ID and a replacement ID.
 */
namespace Protocol.V1.Host
{
    public class HostCarrier
    {
        public int CmdType { get; set; }
        public string CarrierID { get; set; } = string.Empty;
        public string NewCarrierID { get; set; } = string.Empty;
    }
}

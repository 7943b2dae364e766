/*
 * Host command request posted to host/cmd; every numeric option defaults to zero and every string
 * to empty. From and To hold the port names the command moves between.
 */
namespace Protocol.V1.Host
{
    public class HostCmd
    {
        public int CmdType { get; set; }
        public string CommandID { get; set; } = string.Empty;
        public string CarrierID { get; set; } = string.Empty;
        public int Priority { get; set; }
        public int Replace { get; set; }
        public int ExpectedDuration { get; set; }
        public int NoBlockingTime { get; set; }
        public int WaitTimeOut { get; set; }
        public string From { get; set; } = string.Empty; // If CommandType == TransferCommand, move FromPortName
        public string To { get; set; } = string.Empty;
        public int Mismatch { get; set; }
    }
}

namespace Dalravik.TCP
{
    /// <summary>
    /// How TcpConnector.Connect reaches its peer: dial Ip (Active) or listen, on PortNo, with up to
    /// RetryCnt tries spread over RollCnt ports from PortNo on.
    /// </summary>
    public class TcpComm
    {
        public bool Active { get; set; } = true;
        public string Ip { get; set; } = "127.0.0.1";
        public int PortNo { get; set; }
        public int RetryCnt { get; set; } = 3;
        public int RollCnt { get; set; } = 1;

        /// <summary>
        /// Connect timeout in seconds.
        /// </summary>
        public int T5 { get; set; } = 10;

        /// <summary>
        /// Receive timeout in seconds.
        /// </summary>
        public int T6 { get; set; } = 30;
    }
}

namespace Protocol.V1.Host
{
    public class HostTscControl
    {
        /// <summary>
        /// These numbers differ from TscStateChanged.State, where 2 means partly idle.
        /// </summary>
        public int State { get; set; } //1.閒置  2.暫停 3.運轉中 4.Tookover
    }
}

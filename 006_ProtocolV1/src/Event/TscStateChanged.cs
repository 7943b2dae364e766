namespace Protocol.V1.Event
{
    public class TscStateChanged
    {
        /// <summary>
        /// Not HostTscControl's numbering; here 3 means paused, not running.
        /// </summary>
        public int State { get; set; } //1.閒置  2.部分閒置 3.暫停 4.暫停中
    }
}

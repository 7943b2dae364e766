using System;
using Dalravik.SQL;

namespace Dalravik.MODEL
{
    /// <summary>
    /// Open PushSSE streams per host.
    /// </summary>
    [NssModel(Table = "WebCounter", Key = nameof(MachineName))]
    public class WebCounter
    {
        public string MachineName { get; set; }
        public int ConnectionCount { get; set; }
        public DateTime ChgTime { get; set; }
    }
}

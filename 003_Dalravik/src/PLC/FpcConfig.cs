using System;

using Dalravik.Logging;
using Dalravik.Utils;
using Dalravik.LINQ;
using System.Net;

namespace Dalravik.PLC;

public class FpcConfig : PFConfig {
    /// <summary>
    /// MonitorInterval is in milliseconds, so the default of 300 gives an IdleTime of 0.3 seconds.
    /// </summary>
    internal TimeSpan IdleTime => TimeSpan.FromMilliseconds(MonitorInterval);
    public string Id { get; set; } = "PLC";
    public int MonitorInterval { get; set; } = 300;
    public string IpAddress { get; set; } = IPAddress.Loopback.ToString();
    public int Port { get; set; }

    public override string ToString() => $"[{Id}] {IpAddress}/{Port} {MonitorInterval}ms";
}

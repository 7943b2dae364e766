/*
 * Holds the settings for one HSMS link: the address, the port, the device ID and the T3, T5, T6
 * and link timers in seconds. It also derives the address to listen on and the TimeSpan values
 * from them.
 */
using Foco = Dalravik.Foco;
using EnumExt = Dalravik.LINQ.EnumExt;

using System;
using System.Linq;

using System.Net;

using Dalravik.LINQ;


namespace Dalravik.HSMS;


/// <summary>
/// Foco 型别的 HSMS 相关参数
/// </summary>
[Serializable]
public class HsmsConfig : Foco {
    /// <summary>
    /// True when IpAddress fails the empty(false) check or equals the exact text of the loopback or
    /// any address; PassiveIP then uses IPAddress.Any.
    /// </summary>
    private bool IsIpLoopbackOrAny => IpAddress.empty(false) || IpAddress.Equals(IPAddress.Loopback.ToString()) || IpAddress.Equals(IPAddress.Any.ToString());

    public string ID { get; set; } = "HSMS";
    public string IpAddress { get; set; } = IPAddress.Loopback.ToString();

    /// <summary>
    /// 远端-被动端 且 设备-主动端，无需填写，选默认值即可。
    /// </summary>
    internal IPAddress PassiveIP => IsIpLoopbackOrAny ? IPAddress.Any : (IPAddress.TryParse(IpAddress, out var pip) ? pip : IPAddress.Any);
    public int Port { get; set; } = 5000;

    public int T3 { get; set; } = 45;
    public int T5 { get; set; } = 10;
    public int T6 { get; set; } = 30;
    public int TLink { get; set; } = 90;

    public int DeviceID { get; set; } = 0;
    public bool HideLogLink { get; set; }
    internal TimeSpan SpanT5 => TimeSpan.FromSeconds(T5);
    /// <summary>
    /// A TLink of zero or less gives a one-hour link span, so TLink 0 yields 01:00:00 rather than
    /// zero.
    /// </summary>
    internal TimeSpan SpanLink => TLink > 0 ? TimeSpan.FromSeconds(TLink) : TimeSpan.FromHours(1);
}

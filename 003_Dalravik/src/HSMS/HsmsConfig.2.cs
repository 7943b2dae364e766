/*
 * Holds serializable settings for an HSMS connection: the endpoint, the device ID, timer values in
 * seconds and a flag for hiding link logs. The defaults are loopback on port 5000.
 */
using System;
using System.Net;

using System.IO.Ports;
using System.Net.Sockets;
using System.Net;

using Dalravik.IO;
using Dalravik.Data;
using Dalravik.Concurrent;

using Newtonsoft.Json;

namespace Dalravik.HSMS
{
    [Serializable]
    public class HsmsConfig : Foco
    {
        public string ID { get; set; } = "HSMS";
        public string IpAddress { get; set; } = IPAddress.Loopback.ToString();
        public int Port { get; set; } = 5000;

        public int DeviceID { get; set; } = 0;

        public int T3 { get; set; } = 45;
        public int T5 { get; set; } = 10;
        public int T6 { get; set; } = 30;
        public int TLink { get; set; } = 90;

        public bool HideLogLink { get; set; }
        internal TimeSpan SpanT5 => TimeSpan.FromSeconds(T5);
        /// <summary>
        /// A TLink of zero or below becomes one hour rather than a zero span, while TLink 90 gives
        /// 90 seconds.
        /// </summary>
        internal TimeSpan SpanLink => TLink > 0 ? TimeSpan.FromSeconds(TLink) : TimeSpan.FromHours( 1);
    }
}

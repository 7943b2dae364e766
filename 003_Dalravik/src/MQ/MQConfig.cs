/*
 * Holds the settings for one message-queue connection: this end's name, the peer's name, broker
 * address and port, heartbeat interval, compression threshold and receive mode. IpAddress may list
 * several hosts separated by ';'. NextIp splits that list once and then picks each host by the
 * index a CycleCounter gives. ContdIp reports the host NextIp returned last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Dalravik.Common;

using static Dalravik.LINQ.CollectionExt;

using static Dalravik.LINQ.AssertExt;
using static Dalravik.LINQ.StringExt;

namespace Dalravik.MQ
{
    public class MQConfig
    {
        public enum Mode
        {
            Default = 0,
            Queue = 0x10,
            Balance = 0x20,
            Monitor = 0x30,
            /// <summary>
            /// The broker routes it as Default.
            /// </summary>
            Sync = 0x40
        }

        private Common.CycleCounter? _ccIp = null;

        private string _myName = string.Empty;

        private string _toName = string.Empty;

        public TimeSpan Heartbeat { get; set; } = TimeSpan.FromSeconds(30);

        public int AutoCompressMinSize { get; set; } = 2000;
        private List<string> allips = new();
        private string connectingip = string.Empty;

        public MQConfig()
        {
        }

        public string IpAddress { get; set; } = IPAddress.Loopback.ToString();

        public int Port { get; set; } = 7542;

        public string ToName
        {
            get => _toName;
            set
            {
                value.assertNotNull($"ToName is null");
                assertTrue(LessEq128(value), $"ToName utf8 length <= 120 '{value}'");

                _toName = value.Trim();
            }
        }

        /// <summary>
        /// Trims first, then counts UTF-8 bytes rather than characters, so a name of 43 three-byte
        /// characters (129 bytes) is rejected even though it is short.
        /// </summary>
        private bool LessEq128(string arg) => Charset.UTF8.getEncoding().GetByteCount(arg?.Trim()) <= 128;

        public string MyName
        {
            get => _myName;

            set
            {
                value.assertNotNull($"MyName is null");
                assertTrue(LessEq128(value), $"MyName utf8 length <= 120 '{value}'");

                _myName = value.Trim();
            }
        }

        internal string NextIp
        {
            get
            {
                // The host list is parsed only on the first read, so later changes to IpAddress
                // are not picked up by NextIp.
                if (_ccIp == null)
                {
                    // For "a; b ;;c" this gives ["a","b","c"]; the blank entry is dropped, and the
                    // counter is built over indexes 0 to 2.
                    var ss = IpAddress.split(";").Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                    assertFalse(ss.empty(), $"IpAddress not set");

                    _ccIp = new CycleCounter(0, ss.Length - 1);
                    allips = ss.ToList();
                }

                // Records the chosen host so ContdIp and ToString can show which address is in
                // use.
                return connectingip = allips[_ccIp.Next];
            }
        }

        internal void ResetNextIp()
        {
            _ccIp.Reset();
        }

        public string ContdIp => connectingip;

        public Mode RcvMode { get; set; }

        public override string ToString() => $"{MyName}->{ToName} [{IpAddress}/{Port}] ({ContdIp})";

    }
}

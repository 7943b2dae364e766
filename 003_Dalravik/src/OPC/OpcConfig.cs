/*
 * Holds the settings for one OPC server connection: prog ID, remote host, update rate, group name
 * and an ID. The constructor fills in defaults so a new instance targets the KEPServerEx V4 prog
 * ID on the loopback address with a 300 ms rate.
 */
using System;
using Dalravik.Utils;

namespace Dalravik.OPC
{
    [Serializable]
    public class OpcConfig
    {
        public const string PROGID_KEPWARE = "KEPware.KEPServerEx.V4";
        public const string PROGID_KEPWARE5 = "KEPware.KEPServerEx.V5";
        public const string PROGID_OPCSOFT_OPCWORKX_V12 = "OPCsoft.OPCWorkX.V12_1";
        public const string PROGID_INTOUCH_FS_GATEWAY_1 = "ArchestrA.FSGateway.1";
        public const string PROGID_AUTOBASE_10 = "Autobase.OpcServer.1";

        internal const string DEFAULT_GROUP_NAME = "-";

        public OpcConfig()
        {
            ProgId = PROGID_KEPWARE;
            ID = string.Empty;
            UpdateRateMills = 300;
            RemoteServerName = "127.0.0.1";
            GroupName = DEFAULT_GROUP_NAME;
        }

        public string ID { get; set; }

        [Obsolete("Deprecated")]
        public bool SyncWrite { get; set; }

        public string RemoteServerName { get; set; }

        public int UpdateRateMills { get; set; }

        public string ProgId { get; set; }

        public string GroupName { get; set; }

        public override string ToString()
        {
            // The text form is built by AssemblyUtils from this instance, with the obsolete
            // SyncWrite property named in the array passed along.
            return AssemblyUtils.ToString(this, new[] { "SyncWrite" });
        }
    }
}

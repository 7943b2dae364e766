/*
 * Holds the settings that OpcManager uses to reach one OPC server: ProgId, remote host, group name
 * and update rate. The constructor sets the defaults: the V4 ProgId, the local address, a 300 ms
 * update rate, an empty ID and the "-" group. ToString passes the object to AssemblyUtils.ToString
 * together with the SyncWrite name.
 */
using Dalravik.Utils;
using System;

namespace Dalravik.OPC {

    [Serializable]
    public class OpcConfig {

        public const string PROGID_KEPWARE = "KEPware.KEPServerEx.V4";
        public const string PROGID_KEPWARE5 = "KEPware.KEPServerEx.V5";

        public const string PROGID_OPCSOFT_OPCWORKX_V12 = "OPCsoft.OPCWorkX.V12_1";
        public const string PROGID_INTOUCH_FS_GATEWAY_1 = "ArchestrA.FSGateway.1";
        public const string PROGID_AUTOBASE_10 = "Autobase.OpcServer.1"; //Aiwell

        /// <summary>
        /// OpcManager.AddItems treats this exact value as "no group prefix", so tag names are sent
        /// to the server without one.
        /// </summary>
        internal const string DEFAULT_GROUP_NAME = "-"; //group not used or return this 

        public OpcConfig() { //defaults
            ProgId = PROGID_KEPWARE;
            ID = string.Empty;
            // Passed to OpcServer.AddGroup as the group's update rate.
            UpdateRateMills = 300;
            RemoteServerName =  "127.0.0.1";
            GroupName = DEFAULT_GROUP_NAME;

        }
        /// <summary>
        /// Copied onto every block by OpcManager.NumberingClientHandle.
        /// </summary>
        public string ID { get; set; }
        [Obsolete("Deprecated")]
        public bool SyncWrite { get; set; }
        public string RemoteServerName { get; set; }
        public int UpdateRateMills { get; set; }
        public string ProgId { get; set; }
        public string GroupName { get; set; }
        public override string ToString() {
            return AssemblyUtils.ToString(this, "SyncWrite");
        }
    }

}

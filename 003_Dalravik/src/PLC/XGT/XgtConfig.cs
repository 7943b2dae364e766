/*
 * Connection settings with the XGT defaults of port 2004 and id "XGT".
 */
namespace Dalravik.PLC.XGT {
    public class XgtConfig : FpcConfig {
        public XgtConfig() {
            Port = 2004;
            Id = "XGT";
        }
    }
}

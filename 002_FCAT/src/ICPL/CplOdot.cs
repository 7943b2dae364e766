using PacketDotNet;
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.CAT;

namespace FCAT.ICPL {
  public class CplOdot:Coupler {
    public override void PhyAddrEprom() {
      // These fixed addresses replace the ones taken from the EEPROM.
      PhyRxSM = 0x1100; // 4352 #EtherCAT communication area
      PhyTxSM = 0x1D00; // 7424 #EtherCAT communication area
    }
  }
}

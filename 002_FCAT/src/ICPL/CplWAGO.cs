/*
 * Coupler that sends the channel's wdogSM frame with 100 before SafeOP, writes the current output
 * image before OP, and enables SM2 and SM3 from the EEPROM extend bytes.
 */
using PacketDotNet;

using Dalravik;
using Dalravik.Net;
using Dalravik.LINQ;
using Dalravik.PLC.CAT;

namespace FCAT.ICPL {
  public class CplWAGO:Coupler {
    public override void OnBeforeSafeOP() {
      base.OnBeforeSafeOP();
      ch.SendWait(ch.wdogSM(Adp, 100));
    }
    public override void OnBeforeOP() {
      ch.SendWait(FmRxAddr.zLwR(MapYe.copy(FmRxAddr, SizeRx)));
    }
    public override void SMEnable() {
      var sm2emb = (EpSM >> 0 >> 20).ReadLeUshort();// extend media byte
      var sm3emb = (EpSM >> 0 >> 28).ReadLeUshort();
      // A sync manager whose process-data size is zero is left unwritten.
      if(SizeRx > 0) {
        var param = sm2emb.bs2u();
        // The SM2 watchdog bit is always set here, whatever optWatchdog holds.
        param[0] |= (byte)(1<<6);
        ch.SendWait(REG._810_SM2.zFpwR(Adp, PhyRxSM.bs2(), SizeRx.bs2(), param, able2b));
      }
      if(SizeTx > 0) ch.SendWait(REG._818_SM3.zFpwR(Adp, PhyTxSM.bs2(), SizeTx.bs2(), sm3emb.bs2u(), able2b));
    }
  }
}

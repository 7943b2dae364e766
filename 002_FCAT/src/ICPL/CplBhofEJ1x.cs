/*
 * Sets up sync managers and FMMUs by hand for three device types. CplBhofEJ1x is a coupler that
 * skips the EEPROM address step and FMMU setup, and writes SM3 from bytes of the EEPROM SM data.
 * CplBhofY and CplBhofX are I/O nodes fixed at 2 bytes on the Rx and Tx side. Each fixes a
 * physical SM address, enables one sync manager using control bytes read from EpSM, and maps its
 * logical address to that buffer through FMMU0.
 */
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Net;
using PacketDotNet;
using Dalravik.PLC.CAT;
using Dalravik.Utils;

namespace FCAT.ICPL {
  public class CplBhofEJ1x:Coupler {
    
    public override int LrdWorkCount { get { return 0; } }
    public override void PhyAddrEprom() { } // bh-ej
    public override void SM01RomWrite() {
      base.SM01RomWrite();
    }
    public override void SMEnable() {
      var addr = EpSM.ToBytes;
      // Sends 6 bytes from offset 24 of the EpSM data, followed by a 2-byte zero, to the SM3
      // registers.
      ch.SendWait(REG._818_SM3.zFpwR(Adp, addr.copy(24,6), 0.bs2()));
    }
    public override void FMMUset() {
      // bh-ej
    }
  }
  
  public class CplBhofY:IO.CatIO {
    public override int LrdWorkCount { get { return 0; } }
    public override int SizeRx { get { return 2; } }
    public override void PhyAddrEprom() {
      PhyRxSM = 0x0F00;
    }
    public override void SM01RomWrite() {
    }
    public override void SMEnable() {
      // Only bit 6 of the first control byte (the watchdog bit) is changed. For any other
      // optWatchdog value, the bytes go out as read from EpSM.
      var param = (EpSM >> 0 >>  12).ReadBytes(2);
      switch(optWatchdog) {
      case WdogType.Off: param[0] &= unchecked((byte)~(1<<6)); break;
      case WdogType.On: param[0] |= (byte)(1<<6); break;
      }
      ch.SendWait(REG._810_SM2.zFpwR(Adp, PhyRxSM.bs2(), SizeRx.bs2(), param, able2b));
    }
    public override void FMMUset() {
      // The 16-byte entry follows the EtherCAT FMMU layout: 4-byte logical start, 2-byte length,
      // start bit 0 and stop bit 7 so that whole bytes map, 2-byte physical start, physical start
      // bit 0, then the type byte, activate 1 and three reserved bytes. That gives 4+2+1+1+2+1+5 =
      // 16.
      MemoryBuffer pay = 16;
      pay.AppendLeInt(this.FmRxAddr);
      pay.AppendLeUshort(SizeRx); // 2B
      pay.Append(0);
      pay.Append(7);
      pay.AppendLeUshort(PhyRxSM);
      pay.Append(0);
      pay.Append(new byte[]{0x02, 1, 0, 0, 0});
      ch.SendWait(REG._600_FMMU0.zFpwR(Adp, pay.ToBytes));
    }
  }
  /// <summary> Bh </summary>
  public class CplBhofX:IO.CatIO {
    public override int SizeTx { get { return 2; } }
    public override void PhyAddrEprom() {
      PhyTxSM = 0x1000; // bh-y-x
    }
    public override void SM01RomWrite() {
    }
    public override void SMEnable() {
      var param = (EpSM >> 0 >>  4).ReadBytes(2);
      ch.SendWait(REG._818_SM3.zFpwR(Adp, PhyTxSM.bs2(), SizeTx.bs2(), param, able2b));
    }
    public override void FMMUset() {
      MemoryBuffer pay = 16;
      pay.AppendLeInt(this.FmTxAddr);
      pay.AppendLeUshort(SizeTx); // 2B
      pay.Append(0);
      pay.Append(7);
      pay.AppendLeUshort(PhyTxSM);
      pay.Append(0);
      pay.Append(new byte[]{0x01, 1, 0, 0, 0});
      ch.SendWait(REG._600_FMMU0.zFpwR(Adp, pay.ToBytes));
    }
  }
}

/*
 * I/O node with fixed 2-byte Rx and Tx sizes, fixed physical SM addresses and a fixed NetDetail
 * string. SMEnable writes three sync managers in one frame.
 */
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.Utils;
using Dalravik.PLC.CAT;
using PacketDotNet;

namespace FCAT.IO {
  public class SwaDxx:CatIO {
    public override int SizeRx {
      get { return 2;  }
    }
    public override int SizeTx {
      get { return 2; }
    }
    public override string NetDetail {
      get {
        return "7000[16](Ouput)#6000[16](Input)";
      }
    }
    public override void PhyAddrEprom() {
      PhyTxSM = 0x1000;
      PhyRxSM = 0x0F02;
    }
    public override void SMEnable() {
      // Three 6-byte slices, taken at offsets 0, 8 and 16 of EpSM and each followed by able2b, are
      // sent as one write starting at the SM0 registers.
      var addr1 = (this.EpSM >> 0).ReadBytes(6);
      var addr2 = (this.EpSM >> 0 >>  8).ReadBytes(6);
      var addr3 = (this.EpSM >> 0 >> 16).ReadBytes(6);
      ch.SendWait(REG._800_SM0.zFpwR(Adp, addr1, able2b, addr2, able2b, addr3, able2b));
    }
  }

  public class OmD16I:CatIO {
    
  }
  public class OmD16O:CatIO {
    
  }
  /// <summary> Omron analog </summary>
  public class OmA04I:CatIO {
  }
  public class CkoPump:CatIO {
        
  }
}

/*
 * Before SafeOP, reads module IDs from MDP_F050 sub-indexes 1 to 32 and writes each one to object
 * 0x8000+i*16, sub 1 (i=2 gives 0x8020). A zero ID ends the scan.
 */
using Dalravik;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.CAT;
using PacketDotNet;

namespace FCAT.ICPL {
  public abstract class CplMDP:Coupler {

    public override void OnBeforeSafeOP() {
      for(var i =0; i < 32; ++i) {
        var modid = MbxGetValue(MDP_F050, i+1)
          .BodyRd.copy(12, 4).int32();
        if(modid == 0) {
          break;
        }
        MbxSetValue(0x8000+i*16, 1, modid.bs2u());
        logger.I("Detected {0}th modid [0x{1:x}]", i, modid);
      }
    }
    
  }
}

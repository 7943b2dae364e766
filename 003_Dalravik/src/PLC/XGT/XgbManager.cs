/*
 * Builds XGB single-bit addresses: "%", device, "X", a six-digit address, then the hex bit index.
 */
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.XGT {

public class XgbManager : XgtManager {
   protected override string WriteB1Addr(BitBlock blk) {
      return StringExt.format("%{0}X{1:d6}{2:X}", blk.Device, blk.Address, blk.BitIndex);
   }
}

}

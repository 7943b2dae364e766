/*
 * Coupler whose pre-SafeOP step only runs the module detection it inherits from CplMDP.
 */
using Dalravik;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.CAT;
using PacketDotNet;

namespace FCAT.ICPL {
  public class CplDeco:CplMDP {
    public override void OnBeforeSafeOP() {
      base.OnBeforeSafeOP();
    }
  }
}

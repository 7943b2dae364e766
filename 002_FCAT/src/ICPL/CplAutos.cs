/*
 * Declares a coupler type that adds nothing to the Coupler base.
 */
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.CAT;
using PacketDotNet;

namespace FCAT.ICPL {
  public class CplAutos:Coupler {
  }
}

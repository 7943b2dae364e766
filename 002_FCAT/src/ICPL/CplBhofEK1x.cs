/*
 * Declares a coupler type that adds nothing to its CatHub base.
 */
using Dalravik;
using Dalravik.LINQ;
using PacketDotNet;
using Dalravik.Net;
using Dalravik.Utils;
using Dalravik.PLC.CAT;

namespace FCAT.ICPL {
  public class CplBhofEK1x:HUB.CatHub {
  }
}

/*
 * Base for coupler nodes: the network label is "C" plus NameROM, parameter load and save do
 * nothing, and SMEnable uses SMEnable23. CplCrev and CplOm add nothing to it.
 */
using Dalravik;
using Dalravik.LINQ;
using Dalravik.PLC.CAT;
using Dalravik.Net;
using Dalravik.Common;
using PacketDotNet;

namespace FCAT.ICPL {
  public abstract class Coupler:IO.CatIO {
    public override string Network {
      get {
        return "C" + NameROM;
      }
    }
    public override void ParamROM(ParamAction action, ParamType type) {
      // yaskawa/crev do nothing
    }
    public override void SMEnable() { this.SMEnable23(); }
  }
  public class CplCrev:Coupler {
  }
  public class CplOm:Coupler {
  }
}

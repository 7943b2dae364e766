/*
 * Sets the X8 defaults: Id "X8", port 50000, and 0xFE for both node numbers.
 */
using System;
using Dalravik.LINQ;

namespace Dalravik.PLC.X8 {
  [Serializable]
  public class X8Config : FpcConfig {
    public int SrcNodeNo { get; set; }
    public int DestNodeNo { get; set; }

    public X8Config() {
      Id = "X8";
      SrcNodeNo = DestNodeNo = 0xFE;
      base.Port = 50000;
    }

    /// <summary>
    /// Wraps the base text and adds the node route, e.g. "NODE[254-&gt;254]".
    /// </summary>
    public override string ToString() =>
      "X8 (".a(base.ToString()).a($") NODE[{SrcNodeNo}->{DestNodeNo}]")
      .ToString();
  }
}

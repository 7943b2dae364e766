/*
 * Defines a fixed set of device kinds, each made once as a static instance around a device code.
 * The constructor is private, so these eight instances are the only ones. ToString maps the code
 * back to its letter.
 */
using System;

namespace Dalravik.PLC.X8 {
  [Serializable]
  public class X8Device : Model.Device {
    # region static fields
    public static X8Device X = new X8Device(0x8C);
    public static X8Device Y = new X8Device(0x8B);
    public static X8Device B = new X8Device(0x85);
    public static X8Device N = new X8Device(0x89);
    public static X8Device F = new X8Device(0x8A);
    public static X8Device L = new X8Device(0x91);
    public static X8Device A = new X8Device(0x8E);
    public static X8Device ST = new X8Device(0x8D);
    # endregion
    private X8Device(byte code) { this.code = code;
      // Only codes 0x8C and 0x8B, the X and Y instances, are marked as bit devices; all others
      // stay word devices.
      switch ( code ) {
        case 0x8C:
        case 0x8B: base.IsBit = true; break;
      }
    }


    public override string ToString() {
      switch(this.Code) {
        case 0x8C: return "X";
        case 0x8B: return "Y";
        case 0x85: return "B";
        case 0x89: return "N";
        case 0x8A: return "F";
        case 0x91: return "L";
        case 0x8E: return "A";
        case 0x8D: return "ST";
      }
      // Any code not listed above prints "Unk".
      return "Unk";
    }
  }
}

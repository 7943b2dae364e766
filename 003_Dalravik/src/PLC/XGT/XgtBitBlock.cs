/*
 * Bit block type that XgtGroup creates and the manager's queue dispatch matches.
 */
using System;

namespace Dalravik.PLC.XGT {
    [Serializable]
    public class XgtBitBlock : Model.BitBlock {
    }

}

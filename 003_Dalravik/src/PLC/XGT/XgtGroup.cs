/*
 * Group type whose blocks are created as XGT word and bit blocks, so the manager's queue dispatch
 * recognises them.
 */
using System;
using Dalravik.LINQ;
using static Dalravik.PLC.FpcUtils;
using static Dalravik.LINQ.ArrayExt;

namespace Dalravik.PLC.XGT {
    [Serializable]
    public class XgtGroup : Model.Group {
        protected override Model.WordBlock NewWordInstance => new XgtWordBlock();
        protected override Model.BitBlock NewBitInstance => new XgtBitBlock();
        /// <summary>
        /// IsBit must be set before bit blocks are added; otherwise the assertion reports it.
        /// </summary>
        public override void AddBitBlock(Model.BitBlock block) {
            AssertExt.assertTrue(IsBit, "Set Group.IsBit = true");
            base.AddBitBlock(block);
        }
    }
}

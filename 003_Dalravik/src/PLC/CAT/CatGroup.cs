using System;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.CAT
{
    /// <summary>
    /// A group of FCAT process-image blocks: X, Y or M words, or their bits when IsBit is set.
    /// </summary>
    [Serializable]
    public class CatGroup : Group
    {
        protected override WordBlock NewWordInstance => new CatWordBlock();

        protected override BitBlock NewBitInstance => new CatBitBlock();
    }
}

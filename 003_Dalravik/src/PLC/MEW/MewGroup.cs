/*
 * MewGroup specializes Group by capping points at 500 and supplying MEW block types; the two empty
 * block classes exist only to carry those distinct types.
 */
using System;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.MEW
{
    [Serializable]
    public class MewGroup : Group
    {
        internal override int MaxPointSize => 500;

        /// <summary>
        /// This is expression-bodied, so each read builds a new MewWordBlock rather than returning
        /// a shared one; the bit-block property below works the same way.
        /// </summary>
        protected override WordBlock NewWordInstance => new MewWordBlock();

        protected override BitBlock NewBitInstance => new MewBitBlock();
    }

    [Serializable]
    public class MewWordBlock : WordBlock
    {
    }

    [Serializable]
    public class MewBitBlock : BitBlock
    {
    }
}

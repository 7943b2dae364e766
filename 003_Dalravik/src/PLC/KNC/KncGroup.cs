/*
 * Configures point groups for this PLC family: new blocks are KNC-specific, IsBit follows the
 * device, and the point limit is 7168 for bit devices and 960 otherwise.
 */
#region

using System;
using Dalravik.PLC.Model;

#endregion

namespace Dalravik.PLC.KNC
{
    [Serializable]
    public class KncGroup : Group
    {
        private const int MAX_BIT_POINT = 7168;
        private const int MAX_WORD_POINT = 960;

        protected override WordBlock NewWordInstance => new KncWordBlock();

        protected override BitBlock NewBitInstance => new KncBitBlock();

        public override bool IsBit => Device.IsBit;

        internal override int MaxPointSize => IsBit ? MAX_BIT_POINT : MAX_WORD_POINT;
    }
}

/*
 * Adapts a word block for FINS by passing bytes through middle(). This applies to one-word and
 * two-word encoding, to two-word int and float decoding, and to one-word short and ushort
 * decoding, on the way out or in. Every other conversion stays with WordBlock.
 */
#region

using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

#endregion

namespace Dalravik.PLC.FINS
{
    [Serializable]
    public class FinsWordBlock : WordBlock
    {
        #region encode, decode respect to hi, low byte order

        protected override byte[] Encode1Point()
        {
            return base.Encode1Point().middle();
        }

        protected override byte[] Encode2Point()
        {
            return base.Encode2Point().middle();
        }

        protected override string Decode2Int(byte[] bs)
        {
            return base.Decode2Int(bs.middle());
        }

        protected override string Decode2Float(byte[] bs)
        {
            return base.Decode2Float(bs.middle());
        }

        protected override string Decode1Ushort(byte[] bs)
        {
            return base.Decode1Ushort(bs.middle());
        }

        protected override string Decode1Short(byte[] bs)
        {
            return base.Decode1Short(bs.middle());
        }

        #endregion

        /// <summary>
        /// Device name followed by a four-digit decimal word, so word 12 of area D shows as "D
        /// 0012".
        /// </summary>
        public override string DspAddr => "{0} {1:d4}".format(Device, Address);
    }
}

/*
 * An S7 group that defaults to the DB device with a split gap of 1000 and creates S7 word and bit
 * blocks. Added bit blocks must belong to a bit group and use a bit index from 0 to 7.
 */
using System;
using System.Linq;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.S7
{
	[Serializable]
	public class S7Group : Group
	{
		public S7Group()
		{
			Device = S7Device.DB;
			SplitGapPointSize = 1000;
		}
		public int DbNo { get; set; }

		protected override WordBlock NewWordInstance => new S7WordBlock();
		protected override BitBlock NewBitInstance => new S7BitBlock();

		public override void AddBitBlock(BitBlock block)
		{
			AssertExt.assertTrue(IsBit, "Set Group.IsBit = true");
			AssertExt.assertTrue(block.BitIndex.btw(0, 7), "S7 BitIndex 0~7");
			base.AddBitBlock(block);
		}
		public override void ArrangeBlock()
		{
			base.ArrangeBlock();
			// Word groups recompute each chunk's Point as the span from its first to last address
			// plus twice the last block's Point, e.g. addresses 10 to 20 with a last Point of 3
			// give 16.
			if (!IsBit)
				PekenList.ForEach(x => x.Point = x.Chunk.Last().Address - x.Chunk.First().Address + x.Chunk.Last().Point * 2);
		}
	}
}

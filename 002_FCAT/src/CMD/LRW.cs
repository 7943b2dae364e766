/*
 * Logical frame type whose command byte comes from FrameType.LRW.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class LRW : Logical
	{
		public override FrameType WhichFrame => FrameType.LRW;
	}
}

/*
 * Logical frame type whose command byte comes from FrameType.Lrd.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class LRD : Logical
	{
		public override FrameType WhichFrame => FrameType.Lrd;
	}
}

/*
 * Position frame type whose command byte comes from FrameType.ARMW.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class ARMW : Position
	{
		public override FrameType WhichFrame => FrameType.ARMW;
	}
}

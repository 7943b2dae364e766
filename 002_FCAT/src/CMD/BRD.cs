/*
 * Broadcast frame type whose command byte comes from FrameType.Brd.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class BRD : Broadcast
	{
		public override FrameType WhichFrame => FrameType.Brd;
	}
}

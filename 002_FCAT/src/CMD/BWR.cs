/*
 * Broadcast frame type whose command byte comes from FrameType.Bwr.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class BWR : Broadcast
	{
		public override FrameType WhichFrame => FrameType.Bwr;
	}
}

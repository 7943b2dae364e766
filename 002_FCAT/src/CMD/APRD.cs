/*
 * Position frame type whose command byte comes from FrameType.Aprd.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class APRD : Position
	{
		public override FrameType WhichFrame => FrameType.Aprd;
	}
}

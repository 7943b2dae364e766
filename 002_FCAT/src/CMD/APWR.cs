/*
 * Position frame type whose command byte comes from FrameType.Apwr.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class APWR : Position
	{
		public override FrameType WhichFrame => FrameType.Apwr;
	}
}

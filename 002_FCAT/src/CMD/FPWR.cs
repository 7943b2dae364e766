/*
 * Position frame type whose command byte comes from FrameType.Fpwr.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class FPWR : Position
	{
		public override FrameType WhichFrame => FrameType.Fpwr;
	}
}

/*
 * Position frame type whose command byte comes from FrameType.Fprd.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class FPRD : Position
	{
		public override FrameType WhichFrame => FrameType.Fprd;
	}
}

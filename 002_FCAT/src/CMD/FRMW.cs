/*
 * Position frame type whose command byte comes from FrameType.FRMW.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
	public class FRMW : Position
	{
		public override FrameType WhichFrame => FrameType.FRMW;
	}
}

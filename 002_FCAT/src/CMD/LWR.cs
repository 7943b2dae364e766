/*
 * Logical frame type whose command byte comes from FrameType.Lwr.
 */
using FCAT.CMD;
using static Dalravik.PLC.CAT.CatCmd;
namespace FCAT.CMD
{
    public class LWR : Logical
    {
        public override FrameType WhichFrame => FrameType.Lwr;
    }
}

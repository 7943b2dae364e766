/*
 * Concrete hub node that takes all of its behaviour from CatHub.
 */
using FCAT.HUB;
using static Dalravik.PLC.CAT.ParamAction;
using static Dalravik.PLC.CAT.ParamType;
namespace FCAT.HUB
{
	public class OmHub : CatHub
	{
	}
}

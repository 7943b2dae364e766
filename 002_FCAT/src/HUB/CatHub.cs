/*
 * Base for hub nodes, which carry no process data. The sizes and work count are zero, and every
 * PDO, sync-manager and EEPROM hook does nothing. Only the network label is built, from "H" plus
 * NameROM.
 */
using Dalravik.PLC.CAT;
using Dalravik.Utils;
using FCAT.ECAT;
using FCAT.HUB;
using static Dalravik.PLC.CAT.CatCmd;
using static Dalravik.PLC.CAT.CatState;
using static Dalravik.PLC.CAT.ParamAction;
using static Dalravik.PLC.CAT.ParamType;
using static Dalravik.LINQ.ArrayExt;
using FCAT.CMD;
using static Dalravik.LINQ.AssertExt;
namespace FCAT.HUB
{
    public abstract class CatHub : CatNode
    {
        public override int LrdWorkCount => 0;   
        
        public override string Network => "H" + NameROM;

        public override string NetDetail => string.Empty;

        public override int SizeRx => 0;

        public override int SizeTx => 0;

        public override void RxPDO()
        {

        }
        public override void TxPDO()
        {

        }
        public override void PhyAddrEprom()
        {

        }

        /// <summary>
        /// Sealed, so no hub subclass can give SMEnable any behaviour.
        /// </summary>
        public sealed override void SMEnable()
        {

        }

        public override void SM01RomWrite()
        {

        }
        public override void ParamROM(ParamAction action, ParamType type)
        {
        }
    }
}

/*
 * Maps this motor type's process data from option lists and replaces the type argument of every
 * ParamROM call with ParamType.NONE.
 */
using Dalravik.LINQ;
using Dalravik.PLC.CAT;
using Dalravik.Utils;
using System;
using System.Linq.Expressions;

namespace FCAT.MT
{
    class MotorPana : Motor
    {
        /// <summary>
        /// Options are read once when the class is first used, and the entries are upper-cased and
        /// split on commas. NetDetail joins them as receive list, '#', transmit list.
        /// </summary>
        static readonly string[]
            optRxpdoIds = OptName.RxPDOsPana.option("6040,607A,6081,6083,6084,60FF,6060").ToUpper().split(","),
            optTxpdoIds = OptName.TxPDOsPana.option("6041,6064,606C,6077,603F").ToUpper().split(",");

        public override string NetDetail => $"{optRxpdoIds.join(",")}#{optTxpdoIds.join(",")}";

        public override void RxPDO() => MapRxPDO(optRxpdoIds, 10);

        public override void TxPDO() => MapTxPDO(optTxpdoIds, 10);

        /// <summary>
        /// The same base call runs for STORE and for every other action, always with
        /// ParamType.NONE.
        /// </summary>
        public override void ParamROM(ParamAction action, ParamType type) { //PANA NO OPS
            if (action==ParamAction.STORE) {
                base.ParamROM(action,ParamType.NONE);
            } else {
                base.ParamROM(action,ParamType.NONE);
            }
        }
    }
}

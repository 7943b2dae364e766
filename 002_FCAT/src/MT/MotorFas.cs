/*
 * Maps this motor type's process data from option lists, with the defaults shown, and jogs via
 * JogPP with 1.
 */
using Dalravik.LINQ;
using Dalravik.PLC.CAT;
using Dalravik.Utils;
using System;

namespace FCAT.MT
{
    public class MotorFas : Motor
    {
        /// <summary>
        /// Read once, when the class is first used, then upper-cased and split on commas. NetDetail
        /// joins the two lists around '#'.
        /// </summary>
        static string[]
            optRxpdoIds = OptName.RxPDOsFas.option("6040,607A,6081,6083,6084,6060").ToUpper().split(","),
            optTxpdoIds = OptName.TxPDOsFas.option("6041,6064,606C,603F").ToUpper().split(",");

        public override string NetDetail => "{0}#{1}".format(optRxpdoIds.join(","), optTxpdoIds.join(","));

        public override void RxPDO() => MapRxPDO(optRxpdoIds, 10);

        public override void TxPDO() => MapTxPDO(optTxpdoIds, 10);
        public override void Jog(int action) => JogPP(action, 1);
    }
}

/*
 * Maps this motor type's process data from option lists and redirects the polarity mailbox id to a
 * device-specific object.
 */
using Dalravik.LINQ;
using Dalravik.PLC.CAT;
using System;

namespace FCAT.MT
{
    public class MotorOm : Motor
    {
        static string[]
            optRxpdoIds = OptName.RxPDOsOm.option("6040,607A,6081,6083,6084,60FF,6060").ToUpper().split(","),
            optTxpdoIds = OptName.TxPDOsOm.option("6041,6064,606C,6077,603F").ToUpper().split(",");

        public override string NetDetail => "{0}#{1}".format(optRxpdoIds.join(","), optTxpdoIds.join(","));

        public override void RxPDO() => MapRxPDO(optRxpdoIds, 10);

        public override void TxPDO() => MapTxPDO(optTxpdoIds, 10);

        /// <summary>
        /// Only the Polarity id is swapped for 0x3326. Every other id is returned unchanged.
        /// </summary>
        public override int MbxIdOverride(int id) => id == CANstd.Polarity.intOf() ? 0x3326 : id;
    }
}

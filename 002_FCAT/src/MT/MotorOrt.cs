/*
 * Maps this motor type's process data from option lists. It also redirects the polarity id, gates
 * halt release on CmdHaltOn8, and handles an EEPROM store through object 0x40C9.
 */
using Dalravik.LINQ;
using Dalravik.PLC.CAT;
using Dalravik.Utils;
using System;

namespace FCAT.MT
{
    public class MotorOrt : Motor
    {
        static string[]
            optRxIds = OptName.RxPDOsOrt.option("6040,607A,6081,6083,6084,60FF,6060").ToUpper().split(","),
            optTxIds = OptName.TxPDOsOrt.option("6041,6064,606C,603F").ToUpper().split(",");

        public override string NetDetail => "{0}#{1}".format(optRxIds.join(","), optTxIds.join(","));

        /// <summary>
        /// Does nothing unless CmdHaltOn8 is set. Otherwise it releases through the base and then
        /// waits with WaitLWRD(2).
        /// </summary>
        public override void HaltOFF() {
            if (CmdHaltOn8) {
                base.HaltOFF();
                WaitLWRD(2);
            }
        }

        public override void RxPDO() => MapRxPDO(optRxIds, 10);
        public override void TxPDO() => MapTxPDO(optTxIds, 10);

        /// <summary>
        /// Polarity requests go to 0x41C2, and every other id passes through.
        /// </summary>
        public override int MbxIdOverride(int id) =>
            id == CANstd.Polarity.intOf() ? 0x41C2 : id;

        /// <summary>
        /// STORE writes 0 and then 1 to subindex 0 of 0x40C9, with WaitLWRD(2) between the two
        /// writes. Any other action only logs a warning and sends nothing.
        /// </summary>
        public override void ParamROM(ParamAction action, ParamType type) {
            if (action == ParamAction.STORE) {
                MbxSetValue(0x40C9, 0, new byte[1]);
                WaitLWRD(2);
                MbxSetValue(0x40C9, 0, new byte[1] { 1 });
                CatNode.logger.I("Motor oriental EEPROM store req.");
            } else {
                CatNode.logger.W("Not support {0}, Use mail-box 0x40c9", action);
            }
        }
    }
}

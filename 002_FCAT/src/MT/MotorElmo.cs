/*
 * Configures this motor type with a fixed PDO mapping written directly to SM2_PDO and SM3_PDO,
 * rather than option lists, and jogs via JogPP with 3.
 */
using Dalravik.LINQ;
using Dalravik.PLC.CAT;

namespace FCAT.MT
{
    public class MotorElmo : Motor
    {
        /// <summary>
        /// Eight receive objects come before the '#' and six transmit objects after it.
        /// </summary>
        public override string NetDetail =>
            "6040,60FE,607A,6081,6083,6084,60FF,6060#6041,60FD,6064,606C,6077,6061";

        public override int SizeRx => 27;
        /// <summary>
        /// Subindex 0 is zeroed first, the eight 16-bit entries are written to subindexes 1 to 8,
        /// and the count 8 is written last, matching the number of entries.
        /// </summary>
        public override void RxPDO() {
            MbxSetValue(SM2_PDO, 0, new byte[1]);
            MbxSetValue(SM2_PDO, 1, 0x160A.bs2());
            MbxSetValue(SM2_PDO, 2, 0x161D.bs2());
            MbxSetValue(SM2_PDO, 3, 0x160F.bs2());
            MbxSetValue(SM2_PDO, 4, 0x1611.bs2());
            MbxSetValue(SM2_PDO, 5, 0x1613.bs2());
            MbxSetValue(SM2_PDO, 6, 0x1614.bs2());
            MbxSetValue(SM2_PDO, 7, 0x161C.bs2());
            MbxSetValue(SM2_PDO, 8, 0x160B.bs2());
            MbxSetValue(SM2_PDO, 0, new byte[1] { 8 });
        }

        public override int SizeTx => 17;
        /// <summary>
        /// Uses the same clear, fill, then count order as RxPDO, here with six entries and a final
        /// count of 6.
        /// </summary>
        public override void TxPDO() {
            MbxSetValue(SM3_PDO, 0, new byte[1]);
            MbxSetValue(SM3_PDO, 1, 0x1A0A.bs2());
            MbxSetValue(SM3_PDO, 2, 0x1A1C.bs2());
            MbxSetValue(SM3_PDO, 3, 0x1A0E.bs2());
            MbxSetValue(SM3_PDO, 4, 0x1A11.bs2());
            MbxSetValue(SM3_PDO, 5, 0x1A13.bs2());
            MbxSetValue(SM3_PDO, 6, 0x1A0B.bs2());
            MbxSetValue(SM3_PDO, 0, new byte[1] { 6 });
        }

        public override void Jog(int action) => JogPP(action, 3);
    }
}

using System;
using Dalravik.LINQ;

namespace Dalravik.RFID.CEYON {
    [Obsolete ("Use CeyonRF")]
    public abstract class CeRF : IffComm {
        public int ChNo { get; set; }

        [Obsolete("Deprecated")]
        public int RetryCnt { get; set; }

        /// <summary>
        /// 1~254
        /// </summary>
        public int ReaderID { get; set; }

        public CeRF() {
            PortNo = 1;
            ChNo = 128; // Doc: 128~149, 132~149 (Synthesize)
            ReaderID = 1;
        }

        // CAP 1.3 ChNo 지원 버전
        // ENQ Start[ENQ][ReaderID][Channel 01][Address][Block Size][EOT] End
        // STX Start[STX][ReaderID][Channel 11][Addr][Size][Write  Data ][ETX][CHKSUM] End
        // +----|----|----- Basic Channel
        //          |---- Multi Slot Channel
        protected int AdjustChNo(int i) => ChNo.btw(128, 131) ? ChNo + 0x10 : ChNo; // CAP 1.3 지원

        /// <summary>
        /// This wrapper uses a new IffObject on every call and reports no error to the caller, only
        /// ReadV.
        /// </summary>
        public string Read(int addr, int size) {
            var iff = new IffObject { Addr = addr, Size = size };
            Read(iff);
            return iff.ReadV;
        }

        /// <summary>
        /// The result is true only when the reader set ErrCode to 0.
        /// </summary>
        public bool Write(int addr, int size, string v) {
            var iff = new IffObject { Addr = addr, Size = size, WriteV = v };
            Write(iff);
            return iff.NoError;
        }
    }
}

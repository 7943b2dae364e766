/*
 * Defines the shared base of the RF readers and the object that carries one request through them.
 * A reader fills an IffObject's Req with the frame, collects the reply in Rsp, and reports through
 * ReadV, ErrCode and ErrText. ErrCode starts at -1, so NoError holds only after a reader sets it
 * to 0. KeepTcp decides whether a TCP reader closes its connection after the call.
 */
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;

namespace Dalravik.RFID {
    using Buff = MemoryBuffer;

    public abstract class IffComm {
        protected static Logger logger = Logger.GetLogger();

        protected const byte ENQ = 0x05;
        protected const byte STX = 0x02;
        protected const byte ETX = 0x03;
        protected const byte ACK = 0x06;
        protected const byte NAK = 0x15;

        public int T5 { get; set; }
        public int T6 { get; set; }
        public int T8 { get; set; }
        public int PortNo { get; set; }

        public IffComm() {
            T6 = 2; // Defaults
        }

        public virtual void Write(IffObject iff) { }
        public abstract void Read(IffObject iff);

        /// <summary>
        /// Values under 1 give -1. Values from 1 to 10, as btw tests them, are seconds and become
        /// milliseconds, so 2 gives 2000. Larger values pass through as they are, so 500 stays 500.
        /// </summary>
        protected int AdjTimeout(int i) {
            if (i < 1) return -1;
            if (i.btw(1, 10)) return i * 1000;
            return i;
        }
    }

    [System.Serializable]
    public class IffObject : Foco {
        public int Addr { get; set; }

        public int Size { get; set; }

        public Buff Req { get; set; }

        public Buff Rsp { get; set; }

        /// <summary>
        /// Pads with spaces on the right up to Size but never shortens, so "AB" with Size 4 reads
        /// as "AB  ".
        /// </summary>
        public string WriteV { // padding to Size
            get {
                return wV.PadRight(Size);
            }
            set {
                wV = value;
            }
        }

        public string ReadV { get; set; }

        public int ErrCode { get; set; }

        public string ErrText { get; set; }

        public bool? KeepTcp { get; set; } // init NULL for caller, change to TRUE/FALSE for by rfid

        internal bool IsClose {
            get {
                if (KeepTcp == null) return true; // no intent, always use close
                return !KeepTcp.Value;
            }
        }

        // --------------------------------------------------
        string wV = "";

        public IffObject() {
            ChgNullValue("");
            Req = 16;
            Rsp = 16;
            ErrCode = -1;
        }

        public bool NoError => ErrCode == 0;
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares its Req and Rsp buffers with the
        /// original.
        /// </summary>
        internal IffObject Copy() => MemberwiseClone() as IffObject;

    }
}

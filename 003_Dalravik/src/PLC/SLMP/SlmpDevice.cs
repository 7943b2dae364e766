/*
 * Represents each supported PLC device type as a shared instance built on a private enum. The enum
 * values are the SLMP device codes that Code returns and SlmpConnector writes into frames. The
 * same type is translated to other numberings on request: CodeCCIE for the mdfunc32 calls in
 * CclManager, CodeFX and CodeAsc. A type missing from one of those switches goes to Assert.Fail
 * and then falls back to 0 or "**". IsBit and HexAddrType classify the type for group reads and
 * address display, and What turns a name into an instance.
 */
using System;

using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.SLMP
{
    [Serializable]
    public class SlmpDevice : Device
    {
        #region define
        /// <summary>
        /// Every value fits in a byte, which the cast in Code relies on.
        /// </summary>
        enum eMem
        {
            X = 0x9C,
            Y = 0x9D,
            B = 0xA0,
            W = 0xB4,
            M = 0x90,
            L = 0x92,
            D = 0xA8,
            R = 0xAF,
            ZR = 0xB0,

            MR = 0xE0,

            Z = 0xCC,
            SD = 0xA9,
            LB = 0xAA,
            LW = 0xAB,
        }

        /// <summary>
        /// The constructor is private, so these statics are the only instances created here, and
        /// every caller shares them.
        /// </summary>
        public static SlmpDevice X = new SlmpDevice(eMem.X);
        public static SlmpDevice Y = new SlmpDevice(eMem.Y);
        public static SlmpDevice B = new SlmpDevice(eMem.B);
        public static SlmpDevice M = new SlmpDevice(eMem.M);
        public static SlmpDevice L = new SlmpDevice(eMem.L);
        public static SlmpDevice W = new SlmpDevice(eMem.W);
        public static SlmpDevice D = new SlmpDevice(eMem.D);
        public static SlmpDevice R = new SlmpDevice(eMem.R);
        public static SlmpDevice ZR = new SlmpDevice(eMem.ZR);
        public static SlmpDevice LB = new SlmpDevice(eMem.LB);
        public static SlmpDevice LW = new SlmpDevice(eMem.LW);

        public static SlmpDevice Z = new SlmpDevice(eMem.Z);
        public static SlmpDevice MR = new SlmpDevice(eMem.MR);
        public static SlmpDevice SD = new SlmpDevice(eMem.SD);
        #endregion

        SlmpDevice(eMem e)
        {
            MCode = e;
        }

        /// <summary>
        /// Device numbers passed to mdSendEx, mdReceiveEx, mdDevSetEx and mdDevRstEx; MR has no
        /// entry.
        /// </summary>
        internal int CodeCCIE
        {
            get
            {
                switch (MCode)
                {
                    case eMem.X: return 0x01;
                    case eMem.Y: return 0x02;
                    case eMem.M: return 0x04;
                    case eMem.L: return 0x03;
                    case eMem.D: return 0x0D;
                    case eMem.SD: return 0x0E;
                    case eMem.R: return 0x16;
                    case eMem.B: return 0x17;
                    case eMem.W: return 0x18;
                    case eMem.Z: return 0x14;
                    case eMem.ZR: return 0xDC;
                    case eMem.LB: return 0xE6;
                    case eMem.LW: return 0xF0;
                }

                Assert.Fail("Not support device:{0}", MCode);
                return 0;
            }
        }

        /// <summary>
        /// Only X, Y, M, D and R have FX codes.
        /// </summary>
        internal int CodeFX
        {
            get
            {
                switch (MCode)
                {
                    case eMem.X: return 0x5820;
                    case eMem.Y: return 0x5920;
                    case eMem.M: return 0x4D20;
                    case eMem.D: return 0x4420;
                    case eMem.R: return 0x5220;
                    // L is not support on FX communication
                    // B is not support on FX communication
                    // W is not support on FX communication
                }

                Assert.Fail("Fx not support:{0}", MCode);
                return 0;
            }
        }

        internal bool XorY => MCode == eMem.X || MCode == eMem.Y;

        /// <summary>
        /// Two-character codes; one-letter names are padded with *.
        /// </summary>
        internal string CodeAsc
        {
            get
            {
                switch (MCode)
                {
                    case eMem.X: return "X*";
                    case eMem.Y: return "Y*";
                    case eMem.M: return "M*";
                    case eMem.D: return "D*";
                    case eMem.B: return "B*";
                    case eMem.W: return "W*";
                    case eMem.R: return "R*";
                    case eMem.ZR: return "ZR";
                }

                Assert.Fail("Asc not support:{0}", MCode);
                return "**";
            }
        }

        eMem MCode { get; set; }
        /// <summary>
        /// SlmpGroup copies this into its own IsBit when its Device is set, and that choice picks
        /// bit or word reading in CclManager.
        /// </summary>
        public override bool IsBit
        {
            get
            {
                switch (MCode)
                {
                    case eMem.M:
                    case eMem.L:
                    case eMem.X:
                    case eMem.Y:
                    case eMem.B:
                    case eMem.LB:
                        return true;
                }
                return false;
            }
        }

        internal bool FxCpu { get; set; }
        /// <summary>
        /// X and Y addresses are hex unless FxCpu is set. LW, LB, W and B are always hex, and all
        /// others are decimal. DspAddr uses this to choose the address format.
        /// </summary>
        public override bool HexAddrType
        {
            get
            {
                switch (MCode)
                {
                    case eMem.X:
                    case eMem.Y:
                        return !FxCpu;
                    case eMem.LW:
                    case eMem.LB:
                    case eMem.W:
                    case eMem.B:
                        return true;
                }
                return false;
            }
        }

        public override byte Code => (byte)MCode;

        public override string ToString() => MCode.ToString();

        /// <summary>
        /// Names must match exactly, including case. LB, LW, MR, SD, any other string, and null all
        /// return B.
        /// </summary>
        public static SlmpDevice What(string v)
        {
            switch (v)
            {
                case nameof(X): return X;
                case nameof(Y): return Y;
                case nameof(L): return L;
                case nameof(M): return M;
                case nameof(D): return D;
                case nameof(R): return R;
                case nameof(W): return W;
                case nameof(Z): return Z;
                case nameof(ZR): return ZR;
            }

            return B;
        }
    }
}

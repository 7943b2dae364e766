/*
 * Defines the SLMP device kinds, the SLMP bit block and the SLMP connection settings. SlmpDevice
 * is a closed set of static instances, each wrapping a private memory code that also serves as its
 * one-byte Code. It translates that code into the other numbering the connectors use (CodeCCIE for
 * the driver calls in CclManager, CodeFX, CodeAsc) and into addressing traits such as bit or word
 * and hex or decimal. SlmpBitBlock formats addresses for display, and SlmpConfig holds connection
 * defaults.
 */
using System;
using System.Runtime.CompilerServices;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.SLMP
{
    [global::System.Serializable]
    public class SlmpDevice : Device
    {
        /// <summary>
        /// Private, so every device is one of the static fields below.
        /// </summary>
        private SlmpDevice(eMem e)
        {
            MCode = e;
        }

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

        /// <summary>
        /// Each value becomes the device's Code byte through the cast in Code.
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

        private eMem MCode { get; set; }

        /// <summary>
        /// Device number passed as the device argument of the mdfunc32.dll calls in CclManager. MR
        /// and any kind not listed go to Assert.Fail and, if that returns, yield 0.
        /// </summary>
        internal int CodeCCIE
        {
            get
            {
                switch (MCode)
                {
                    case eMem.X:
                        return 1; // MX

                    case eMem.Y:
                        return 2; // MY

                    case eMem.L:
                        return 3; // L device

                    case eMem.M:
                        return 4; // internal relay M

                    case eMem.D:
                        return 0x0D; // data register

                    case eMem.SD:
                        return 0x0E;

                    case eMem.Z:
                        return 0x14;

                    case eMem.R:
                        return 0x16; // file register

                    case eMem.B:
                        return 0x17; // link relay

                    case eMem.W:
                        return 0x18; // link register

                    case eMem.ZR:
                        return 0xDC;

                    case eMem.LB:
                        return 0xE6; // link special relay

                    case eMem.LW:
                        return 0xF0; // link special register

                    case eMem.MR: // multiR, not supported
                    default:
                        Assert.Fail("Not support device:{0}", MCode);
                        return 0;
                }
            }
        }

        /// <summary>
        /// Only X, Y, M, D and R are covered; others fail the assert and return 0.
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
                    default:
                        Assert.Fail("Fx not support:{0}", MCode);
                        return 0;
                }
            }
        }

        internal bool XorY => (MCode == eMem.X) || (MCode == eMem.Y);

        /// <summary>
        /// Covers X, Y, M, D, B, W, R and ZR; others fail the assert and give "**".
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
                    default:
                        Assert.Fail("Asc not support:{0}", MCode);
                        return "**";
                }
            }
        }

        /// <summary>
        /// M, L, X, Y, B and LB are bit devices; SlmpGroup copies this into its IsBit when its
        /// Device is set.
        /// </summary>
        public override bool IsBit
        {
            get
            {
                switch (MCode)
                {
                    case eMem.M: return true;
                    case eMem.L: return true;
                    case eMem.X: return true;
                    case eMem.Y: return true;
                    case eMem.B: return true;
                    case eMem.LB: return true;
                }

                return false;
            }
        }

        internal bool FxCpu { get; set; }

        /// <summary>
        /// X and Y use hex addresses unless FxCpu is set, W, B, LB and LW always do, and every
        /// other kind uses decimal.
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

                    case eMem.W:
                    case eMem.B:
                    case eMem.LB:
                    case eMem.LW:
                        return true;
                }

                return false;
            }
        }

        public override byte Code => (byte)(int)MCode;

        public override string ToString()
        {
            return $"{MCode}";
        }

        /// <summary>
        /// Any string not listed, including "B", "SD", "LB", "LW", "MR" and null, maps to B.
        /// </summary>
        public static SlmpDevice What(string v)
        {
            switch (v)
            {
                case "X":
                    return X;
                case "Y":
                    return Y;
                case "L":
                    return L;
                case "M":
                    return M;
                case "D":
                    return D;
                case "R":
                    return R;
                case "W":
                    return W;
                case "Z":
                    return Z;
                case "ZR":
                    return ZR;
                default:
                    return B;
            }
        }
    }

    [global::System.Serializable]
    public class SlmpBitBlock : BitBlock
    {
        public SlmpBitBlock()
        {
            Device = SlmpDevice.B;
        }

        public override string ToString()
        {
            // " /R" is appended only when the block is auto-off and currently off.
            return $"[{DspAddr}] [1] {Name,-20} [{(IsBitOn ? "ON" : "OFF")}]" +
                   (IsAutoOff && !IsBitOn ? " /R" : string.Empty) + $" {LogKind()}";
        }

        /// <summary>
        /// Example: device B at address 31 shows as "Bx001F", while device M at address 31 shows as
        /// "M0031".
        /// </summary>
        public override string DspAddr
        {
            get
            {
                bool h = Device.HexAddrType;
                string s = h ? $"{Address:X4}" : $"{Address:d4}";
                return $"{Device}{(h ? "x" : "")}{s}";
            }
        }
    }

    [global::System.Serializable]
    public class SlmpConfig : FpcConfig
    {
        public SlmpConfig()
        {
            // Defaults point at port 8001 on the loopback address, with Id "?".
            Id = "?";
            Port = 8001;
            IpAddress = "127.0.0.1";
        }

        /// <summary>
        /// Network and station numbers are taken from SlmpGroup in the connectors shown here, not
        /// from these properties.
        /// </summary>
        [Obsolete("Use SlmgGroup NetNo")]
        public int NetNo { get; set; }

        [Obsolete("Use SlmgGroup StNo")]
        public int StNo { get; set; }

        public int RollingCount { get; set; } = 1;

        public int IoNo { get; set; } = 0x3FF;

        public int PcNo { get; set; } = 0xff;

        public int AliveTime { get; set; } = 16;

        public override string ToString()
        {
            // Example with defaults: "SLMP IO(0x3ff)PC(0xff)R(1) " followed by the base text.
            return $"SLMP IO(0x{IoNo:x})PC(0x{PcNo:x2})R({RollingCount}) {base.ToString()}";
        }
    }
}

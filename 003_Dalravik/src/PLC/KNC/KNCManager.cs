/*
 * Defines the KNC memory devices and bit blocks used by the PLC model. The LINQ helpers cast queue
 * objects to KNC group, word or bit types, yielding null on a mismatch. Each KncDevice carries a
 * one-byte memory code, which decides whether it is bit memory and whether its addresses are shown
 * in hex. KncBitBlock formats its address from that hex flag and encodes its current byte value.
 * KncConfig only changes the default port to 5000.
 */
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.Utils;
using System;

namespace Dalravik.PLC.KNC
{
    internal static class LINQ
    {
        public static KncGroup grp(this object source) { return source as KncGroup; }
        public static KncWordBlock wd(this object source) { return source as KncWordBlock; }
        public static KncBitBlock bit(this object source) { return source as KncBitBlock; }
    }

    [Serializable]
    public class KncBitBlock : BitBlock
    {
        /// <summary>
        /// Three bytes: the fixed pair 0x01, 0x00 followed by the block's current Byte value.
        /// </summary>
        public override byte[] Encode {
            get {
                return new byte[] { 0x01, 0x00, Byte };
            }
        }

        /// <summary>
        /// The ' /R' marker is shown only for an auto-off bit that is currently off.
        /// </summary>
        public override string ToString() {
            return StringExt.format("[{0}] [1] {1,-20} [{2}]{3} {4}",
                DspAddr, Name, IsBitOn ? "ON" : "OFF", IsAutoOff && !IsBitOn ? " /R" : string.Empty, LogKind());
        }

        /// <summary>
        /// Address counts bits, 16 per word, and the cast requires Device to be a KncDevice. For
        /// Address 35, w = 2 and d = 3, giving 'Bx002.3' on the hex device B and 'MR02.03' on the
        /// decimal device MR.
        /// </summary>
        public override string DspAddr {
            get {
                int w = this.Address / 16;
                int d = this.Address.modulo(16);
                var isHex = ((KncDevice)Device).HexAddrType;
                return StringExt.format("{0}{1}{2}.{3}", Device, isHex ? "x" : string.Empty,
                    isHex ? w.ToString("X3") : w.ToString("d2"),
                    isHex ? d.ToString("X") : d.ToString("d2"));
            }
        }

        public KncBitBlock() : base() { }
    }
    [Serializable]
    public class KncConfig : FpcConfig
    {
        public KncConfig() {
            Port = 5000;
        }
    }

    [Serializable]
    public class KncDevice : Device
    {

        enum MemCode
        {
            // 0xA0 이상은 SF에만 있는 메모리 영역 . 0xC0 이상은 ET9000K에만 있는 영역
            RX = 0x9C,
            RY = 0x9D,
            B = 0xA0,
            W = 0xB4,
            MR = 0x90,
            LR = 0x92,
            DM = 0xA8,
            FM = 0xAF,
            ZF = 0xB0,
            /// <summary>
            /// ZF and EM0 share 0xB0, so devices built from either report the same Code.
            /// </summary>
            EM0 = 0xB0,
            EM1 = 0xB1,
            EM2 = 0xB2,
        }

        public static KncDevice B = new KncDevice(MemCode.B);
        public static KncDevice DM = new KncDevice(MemCode.DM);
        public static KncDevice EM0 = new KncDevice(MemCode.ZF);
        public static KncDevice EM1 = new KncDevice(MemCode.EM1);
        public static KncDevice FM = new KncDevice(MemCode.FM);
        public static KncDevice LR = new KncDevice(MemCode.LR);
        public static KncDevice MR = new KncDevice(MemCode.MR);
        public static KncDevice RX = new KncDevice(MemCode.RX);
        public static KncDevice RY = new KncDevice(MemCode.RY);
        public static KncDevice W = new KncDevice(MemCode.W);
        public static KncDevice ZF = new KncDevice(MemCode.ZF);

        private MemCode MCode { get; set; }

        private KncDevice(MemCode e) {
            this.MCode = e;
        }

        /// <summary>
        /// Only MR, LR, RX, RY and B are bit devices; every other code is word memory.
        /// </summary>
        public override bool IsBit {
            get {
                switch (MCode) {
                case MemCode.MR:
                case MemCode.LR:
                case MemCode.RX:
                case MemCode.RY:
                case MemCode.B:
                    return true;
                default:
                    return false;
                }
            }
        }

        /// <summary>
        /// Only B and W show hex addresses, which DspAddr relies on for its digit format.
        /// </summary>
        public override bool HexAddrType {
            get {
                switch (MCode) {
                case MemCode.B:
                case MemCode.W:
                    return true;
                default:
                    return false;
                }
            }
        }

        public override byte Code => (byte)MCode;

        public override string ToString() {
            return MCode.ToString();
        }
    }
}

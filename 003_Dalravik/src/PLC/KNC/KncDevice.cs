/*
 * Defines the fixed set of KNC memory areas as static instances built from a private enum. Each
 * area exposes a byte code, whether it holds bits, and whether its addresses display in hex.
 * KncBitBlock reads HexAddrType when it formats addresses.
 */
using System;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.KNC
{
    [Serializable]
    public class KncDevice : Device
    {
        /// <summary>
        /// Each enum value becomes the byte Code sent for that area; ZF and EM0 share the value
        /// 176.
        /// </summary>
        private enum MemCode
        {
            RX = 156,
            RY = 157,
            B = 160,
            W = 180,

            // Retain Memory count
            // Contact(156/157) ON/OFF State Setup 
            MR = 144, LR = 146, DM = 168, FM = 175,
            ZF = 176, EM0 = 176, EM1 = 177, EM2 = 178,
        };

        public static KncDevice B = new KncDevice(MemCode.B);
        public static KncDevice DM = new KncDevice(MemCode.DM);
        /// <summary>
        /// EM0 is built from MemCode.ZF, which has the same value as MemCode.EM0, so the EM0 and ZF
        /// instances report the same Code.
        /// </summary>
        public static KncDevice EM0 = new KncDevice(MemCode.ZF);
        public static KncDevice EM1 = new KncDevice(MemCode.EM1);
        public static KncDevice FM = new KncDevice(MemCode.FM);
        public static KncDevice LR = new KncDevice(MemCode.LR);
        public static KncDevice MR = new KncDevice(MemCode.MR);
        public static KncDevice RX = new KncDevice(MemCode.RX);
        public static KncDevice RY = new KncDevice(MemCode.RY);
        public static KncDevice W = new KncDevice(MemCode.W);
        public static KncDevice ZF = new KncDevice(MemCode.ZF);

        /// <summary>
        /// The constructor is private, so the static fields above are the only instances.
        /// </summary>
        private KncDevice(MemCode e)
        {
            MCode = e;
        }

        private MemCode MCode { get; set; }

        /// <summary>
        /// True for MR, LR, RX, RY and B; every other area reports false.
        /// </summary>
        public override bool IsBit
        {
            get
            {
                switch (MCode)
                {
                    case MemCode.MR:
                    case MemCode.LR:
                    case MemCode.RX:
                    case MemCode.RY:
                    case MemCode.B:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Only B and W show their addresses in hex.
        /// </summary>
        public override bool HexAddrType
        {
            get
            {
                switch (MCode)
                {
                    case MemCode.B:
                    case MemCode.W:
                        return true;
                }
                return false;
            }
        }

        public override byte Code => (byte)MCode;
        public override string ToString()
        {
            return MCode.ToString();
        }
    }
}

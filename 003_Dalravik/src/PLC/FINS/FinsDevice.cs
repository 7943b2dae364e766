/*
 * Defines the fixed set of FINS memory areas as shared instances, each wrapping a value of a
 * private enum. Code sends that value as the area byte. BitCode derives the byte used for bit
 * access from it. ToString gives the enum name, which appears when blocks format their Device for
 * display.
 */
#region

using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;

#endregion

namespace Dalravik.PLC.FINS
{
    [Serializable]
    public class FinsDevice : Device
    {
        public static FinsDevice D = new FinsDevice(eMem.D);
        public static FinsDevice W = new FinsDevice(eMem.W);
        public static FinsDevice CIO = new FinsDevice(eMem.CIO);
        public static FinsDevice H = new FinsDevice(eMem.H);
        public static FinsDevice A = new FinsDevice(eMem.A);
        public static FinsDevice E0 = new FinsDevice(eMem.E0);
        public static FinsDevice E1 = new FinsDevice(eMem.E1);
        public static FinsDevice E2 = new FinsDevice(eMem.E2);
        public static FinsDevice E3 = new FinsDevice(eMem.E3);
        public static FinsDevice E4 = new FinsDevice(eMem.E4);
        public static FinsDevice E5 = new FinsDevice(eMem.E5);
        public static FinsDevice E6 = new FinsDevice(eMem.E6);
        public static FinsDevice E7 = new FinsDevice(eMem.E7);
        public static FinsDevice E8 = new FinsDevice(eMem.E8);
        public static FinsDevice E9 = new FinsDevice(eMem.E9);
        public static FinsDevice EA = new FinsDevice(eMem.EA);
        public static FinsDevice EB = new FinsDevice(eMem.EB);
        public static FinsDevice EC = new FinsDevice(eMem.EC);

        private eMem MCode { get; }

        /// <summary>
        /// Private, so callers must pick one of the static areas and cannot build arbitrary codes.
        /// </summary>
        private FinsDevice(eMem e)
        {
            MCode = e;
        }

        public override byte Code => (byte)MCode;

        /// <summary>
        /// Clears the top bit by subtracting 0x80: D 0x82 gives 0x02, CIO 0xB0 gives 0x30 and E0
        /// 0xA0 gives 0x20. Every enum value is at least 0x82, so the byte cannot underflow.
        /// </summary>
        internal override byte BitCode => (byte)(Code - 0x80);

        public override string ToString()
        {
            // Returns the member name, such as "CIO", not the numeric code.
            return MCode.ToString();
        }

        private enum eMem
        {
            D = 0x82,
            CIO = 0xB0,
            W = 0xB1,
            H = 0xB2,
            A = 0xB3,
            E0 = 0xA0,
            E1 = 0xA1,
            E2 = 0xA2,
            E3 = 0xA3,
            E4 = 0xA4,
            E5 = 0xA5,
            E6 = 0xA6,
            E7 = 0xA7,
            E8 = 0xA8,
            E9 = 0xA9,
            EA = 0xAA,
            EB = 0xAB,
            EC = 0xAC
        }
    }
}

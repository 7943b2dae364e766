/*
 * A fixed set of X8 device kinds, each a shared static instance holding one code byte. The
 * constructor is private, so these eight are the only instances. Two of the codes mark the device
 * as bit-addressed, and ToString maps each code back to its letter.
 */
using System;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.X8
{
    [Serializable]
    public class X8Device : Device
    {
        /// <summary>
        /// Each instance's Code is the byte that X8Manager writes into the device field of its
        /// request frames.
        /// </summary>
        public static X8Device X = new X8Device(140);
        public static X8Device Y = new X8Device(139);
        public static X8Device B = new X8Device(133);
        public static X8Device N = new X8Device(137);
        public static X8Device F = new X8Device(138);
        public static X8Device L = new X8Device(145);
        public static X8Device A = new X8Device(142);
        public static X8Device ST = new X8Device(141);

        private X8Device(byte code)
        {
            this.code = code;
            // Only the X and Y codes (140 and 139) set IsBit; every other device is word-based.
            if (code == 139 || code == 140) IsBit = true;
        }

        public override string ToString()
        {
            switch (Code)
            {
                case 140:
                    return "X";
                case 139:
                    return "Y";
                case 133:
                    return "B";
                case 137:
                    return "N";
                case 138:
                    return "F";
                case 145:
                    return "L";
                case 142:
                    return "A";
                case 141:
                    return "ST";
            }
            // Reached only if Code was changed to a value outside the eight listed.
            return "Unk";
        }
    }
}

/*
 * Lists the PLC memory areas as static instances with byte codes 0 to 10. Each area has a name for
 * display and a one-letter code for the ASCII frames that FpManager builds.
 */
using System;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.MEW
{
    [Serializable]
    public class MewDevice : Device
    {
        public static MewDevice WL = new MewDevice(0);
        public static MewDevice WR = new MewDevice(1);
        public static MewDevice WY = new MewDevice(2);
        public static MewDevice WX = new MewDevice(3);
        public static MewDevice SV = new MewDevice(4);
        public static MewDevice EV = new MewDevice(5);
        public static MewDevice LD = new MewDevice(6);
        public static MewDevice SWR = new MewDevice(7);
        public static MewDevice SDT = new MewDevice(8);
        public static MewDevice DT = new MewDevice(9);
        public static MewDevice FL = new MewDevice(10);

        /// <summary>
        /// The constructor is private, so the eleven static fields are the only instances, and
        /// FpManager's == checks compare against them.
        /// </summary>
        private MewDevice(byte code)
        {
            this.code = code;
        }

        public override string ToString()
        {
            // Any code above 9 falls to the default and reads as FL.
            switch (Code)
            {
                case 0: return nameof(WL);
                case 1: return nameof(WR);
                case 2: return nameof(WY);
                case 3: return nameof(WX);
                case 4: return nameof(SV);
                case 5: return nameof(EV);
                case 6: return nameof(LD);
                case 7: return nameof(SWR);
                case 8: return nameof(SDT);
                case 9: return nameof(DT);
                default: return nameof(FL);
            }
        }

        internal string FpCode
        {
            get
            {
                // WL and LD both map to L. SV, EV, SWR and SDT have no letter and end in
                // Assert.Fail, so they cannot be used in FpManager frames.
                switch (Code)
                {
                    case 0x00: case 0x06: return "L"; // 6 LD
                    case 0x01: return "R";
                    case 0x02: return "Y";
                    case 0x03: return "X";
                    case 0x09: return "D";
                    case 0x0A: return "F"; // 10 FL
                    default: Assert.Fail("Not Support Code:[{0}]", ToString());
                        return string.Empty;
                }
            }
        }
    }

}

/*
 * Holds the fixed set of XGT memory areas as shared static instances. Code gives the enum value as
 * a byte, and ToString gives the one-letter name that address strings print.
 */
using System;

namespace Dalravik.PLC.XGT {
    [Serializable]
    public class XgtDevice : Model.Device {
        enum eMem { 
             D = 68
            ,L = 76
            ,M = 77
            ,R = 82
            ,Z = 90
        }
        public static XgtDevice D = new(eMem.D);
        public static XgtDevice L = new(eMem.L);
        public static XgtDevice M = new(eMem.M);
        public static XgtDevice R = new(eMem.R);
        public static XgtDevice Z = new(eMem.Z);

        eMem MCode { get; set; }
        /// <summary>
        /// Private constructor: only the five static fields above can exist, so reference
        /// comparison between devices is meaningful.
        /// </summary>
        XgtDevice(eMem e) => MCode = e;

        public override byte Code => (byte)MCode;
        public override string ToString() => MCode.ToString();
    }
}

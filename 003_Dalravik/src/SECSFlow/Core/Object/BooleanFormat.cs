/*
 * Represents a boolean item stored as one byte per value. Value text is a space-separated list
 * where tokens starting with 't' or 'f' in any case mean 1 and 0 and other tokens are read as
 * integers. Encode packs them into Length bytes, and Decode turns the bytes back into signed
 * numbers in OriginValue.
 */
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;
using System;

namespace Dalravik.SECSFlow.Core.Object {
    [Serializable]
    public class BooleanFormat : Format {

        public const int TYPE = 0x24;

        public BooleanFormat() : this(string.Empty, false) {
        }

        public BooleanFormat(bool value) : this(string.Empty, value) {
        }

        public BooleanFormat(String name, bool value) {
            Length = 1;
            Name = name;
            // A single boolean is held as the text '1' or '0'.
            OriginValue = value ? "1" : "0";
        }

        [Obsolete("Deprecated Use BooleanFormat(string name, bool value)")]
        public BooleanFormat(int length, String name, bool value) : this(name, value) {
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "BOOLEAN"; }
        }

        internal override void Decode() {
            OriginValue = ArrayToOrgValue();
        }

        //返回签名的 -1 0 111
        private string ArrayToOrgValue() {
            // Each byte is cast to sbyte before printing, so 0xFF reads as -1 and 0x01 as 1.
            var str = (Ztring)(Arrays.Length * 5);
            foreach(byte b in Arrays) {
                str.Add("{0} ", (Int16)(sbyte)b);
            }
            return str.ToString().Trim();
        }

        internal override void Encode(MemoryBuffer mb) {
            if(Arrays.empty()) {
                Arrays = new byte[Length];
                if(!Value.empty(false)) {
                    var tokens = Value.Split(' ');
                    //变长BYTE数组
                    var length = Math.Min(Length, tokens.Length);
                    for(int i = 0; i < length; i++) {
                        Arrays[i] = OneValue(tokens[i]);
                    }
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if(!HasAlias) {
                OriginValue = ArrayToOrgValue();
            }
        }

        private byte OneValue(string v) {
            if(v.ToLower().StartsWith("t")) {
                v = "1";
            } else if(v.ToLower().StartsWith("f")) {
                v = "0";
            }
            // Tokens intOf cannot read use the default 0 passed to it, and the cast keeps only the
            // low byte.
            return (byte)v.intOf(0);
        }
    }
}

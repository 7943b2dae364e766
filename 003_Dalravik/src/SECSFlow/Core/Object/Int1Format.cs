/*
 * Represents a signed 8-bit integer item. Value text is a space-separated list of numbers in
 * -128..127; Encode checks each token and stores it as one byte across Length slots, and the bytes
 * are read back as signed values into OriginValue.
 */
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;
using System;

namespace Dalravik.SECSFlow.Core.Object {

    [Serializable]
    public class Int1Format : Format {

        public const int TYPE = 0x64;

        public Int1Format() : this(string.Empty, 0) {
        }

        public Int1Format(int value) : this(string.Empty, value) {
        }

        public Int1Format(String name, int value) {
            // Single-value constructor; anything outside -128..127 fails the assertion.
            Assert.IsTrue(value.btw(-128, 127), "I1 {0} -128~127, {1}", name, value);
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Int1Format(string name, int value)")]
        public Int1Format(int length, String name, int value) : this(name, value) {
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "I1"; }
        }

        internal override void Decode() {
            OriginValue = ArrayToOrgValue();
        }

        private string ArrayToOrgValue() {
            var str = (Ztring)(Arrays.Length * 8);
            foreach(byte b in Arrays) {
                // The sbyte cast restores the sign, e.g. byte 0xFF reads as -1 and 0x80 as -128.
                sbyte num = (sbyte)b;
                str.Add("{0} ", num);
            }
            return str.ToString().TrimEnd();
        }

        internal override void Encode(MemoryBuffer mb) {
            if(Arrays.empty()) {
                Arrays = new byte[Length];
                if(!Value.empty(false)) {
                    var tokens = Value.Split(' ');
                    // Tokens past Length are dropped and unfilled slots stay 0.
                    var length = Math.Min(Length, tokens.Length);
                    for(int i = 0; i < length; i++) {
                        Arrays[i] = OneV(tokens[i]);
                    }
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if(!HasAlias) {
                OriginValue = ArrayToOrgValue();
            }
        }

        private byte OneV(string str) {
            var v = str.intOf();
            // Each token is range-checked before the cast, so an overflowing value stops encoding
            // instead of wrapping.
            Assert.IsTrue(v.btw(-128, 127), "{0} Overflow value:'{1}' not -128~127", TreeString(), str);
            // The cast keeps the low byte, so -1 is stored as 0xFF.
            return (byte)v;
        }
    }
}

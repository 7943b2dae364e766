/*
 * Represents a byte-array item whose value is a space-separated list of decimal bytes such as '1 2
 * 255'. Encode parses that list into Length bytes, or keeps bytes already in Arrays and takes
 * Length from their count, then rewrites OriginValue from the bytes. Arrays at or above the size
 * given by BIG_LENGTH_KB are shown only by their length, so OriginValue and logs do not carry the
 * whole content.
 */
using Dalravik.LINQ;
using Dalravik.Utils;
using System;

namespace Dalravik.SECSFlow.Core.Object {
    [Serializable]
    public class BinaryFormat : Format {

        public const int TYPE = 0x20;

        /// <summary>
        /// Threshold for IsBigLength; it is static, so a change applies to all binary items.
        /// </summary>
        public static int BIG_LENGTH_KB = 128;

        public BinaryFormat() : this(string.Empty, 0) {
        }

        public BinaryFormat(int value) : this(string.Empty, value) {
        }

        public BinaryFormat(String name, int value) {
            // Single-byte constructor; a value outside 0..255 fails the assertion.
            Assert.IsTrue(value.btw(0, byte.MaxValue), "B {0} 0~255, {1}", name, value);
            Length = 1;
            Name = name;
            OriginValue = value.ToString();
        }

        public BinaryFormat(String name, Enum v) {
            Length = 1;
            Name = name;
            EnumValue = v;
        }

        [Obsolete("Deprecated Use BinaryFormat(string name, int value)")]
        public BinaryFormat(int length, String name, int value) : this(name, value) {
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "B"; }
        }

        private byte OneValue(String s) {
            // Each token must parse into 0..255, otherwise the assertion fails and names the item
            // through TreeString.
            Assert.IsTrue(s.intOf().btw(0, byte.MaxValue), "{0} range 0~255, value:'{1}'", TreeString(), s);
            return Convert.ToByte(s);
        }

        private string ArrayToOrgValue() {
            return Arrays.join(" ");
        }

        public bool IsBigLength {
            get {
                return Arrays.Length >= ByteUnit.Kilo.intOf(BIG_LENGTH_KB);
            }
        }

        internal override void Encode(MemoryBuffer mb) {
            if(Arrays.empty()) {
                // Missing tokens leave zero bytes and tokens beyond Length are ignored, e.g.
                // Length 3 with '7 8' gives 07 08 00.
                Arrays = new byte[Length];
                if(!Value.empty(false)) {
                    var tokens = Value.Split(' ');
                    //变长BYTE数组
                    var length = Math.Min(Length, tokens.Length);
                    for(int i = 0; i < length; i++) {
                        Arrays[i] = OneValue(tokens[i]);
                    }
                }
            } else {
                // Bytes already set, such as received ones, win over Value, and Length follows
                // their count.
                Length = Arrays.Length;
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if(!HasAlias) {
                // Large arrays store their length as text instead of the byte list.
                if(IsBigLength) {
                    OriginValue = Length.ToString();
                } else {
                    OriginValue = ArrayToOrgValue();
                }
            }
        }

        internal override void Decode() {
            if(IsBigLength) {
                OriginValue = Length.ToString();
            } else {
                OriginValue = ArrayToOrgValue();
            }
        }

        public override string TreeString() {
            String name = Name.empty(false) ? String.Empty : Name + " ";
            String val = Value == null ? String.Empty : Value;
            String alias = HasAlias ? Dalravik.LINQ.StringExt.format(" [*{0}]", OriginValue) : String.Empty;
            // Binary items always print an empty marker where the base TreeString adds 'V' for
            // variable length.
            return Dalravik.LINQ.StringExt.format("{0} [{1}{2}] {3}'{4}'{5}", LogType, Length, string.Empty, name, val, alias);
        }
    }
}

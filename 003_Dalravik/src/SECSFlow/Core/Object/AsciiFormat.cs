/*
 * Represents a text item whose value is kept as a string in OriginValue and turned into bytes only
 * when encoded, using the code page of the shared CharSet encoding. Setting Value clears Arrays,
 * so the next Encode rebuilds the bytes from text. A fixed-length item is laid into a buffer of
 * Length bytes and cut off when the text is longer; a variable-length item takes its Length from
 * the encoded byte count. Decode and the end of Encode both read the text back from Arrays, so
 * after a round trip OriginValue holds the padded or cut text.
 */
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;
using System;
using System.Text;

namespace Dalravik.SECSFlow.Core.Object {
    [Serializable]
    public class AsciiFormat : Format {

        public AsciiFormat() : this(string.Empty) {
        }

        public AsciiFormat(string value) : this(string.Empty, value) {
        }

        public AsciiFormat(string name,int value) : this(name, value.ToString()) {
        }

        /// <summary>
        /// Variable-length constructor: Length counts the characters of value, 0 for null, and a
        /// null value is stored as an empty string so the Value setter's assertion passes.
        /// </summary>
        public AsciiFormat(string name,string value) {
            IsFixedLength = false;
            Length = (value == null) ? 0 : value.Length;
            Name = name;
            Value = value == null ? string.Empty : value;
        }

        public AsciiFormat(int length, string name,string value) : this(length, name, value, false) {
        }

        public AsciiFormat(int length, string name,string value, bool padLeft) {
            Length = length;
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Shared by every instance, so changing it changes the bytes produced and read by all
        /// later Encode and Decode calls.
        /// </summary>
        public static Encoding CharSet = Encoding.Default;

        protected override bool CheckStrictValue(IFormat recd) {
            // Both sides are trimmed so padding left by a fixed-length buffer does not count, e.g.
            // 'AB   ' matches 'AB'.
            var matches = recd.OriginValue.Trim().Equals(OriginValue.Trim());
            if(!matches)
                Comment = "xxxxx StrictValue mismatch";
            return matches;
        }

        public override bool IsWellKnown(IFormat recdF) {
            if(!base.IsWellKnown(recdF)) {
                return false;
            }
            //计算Host端传来的字节长度
            if(IsFixedLength && recdF.Length > Length) {
                recdF.Message.UnkCode = 11;
                Comment = "xxxxx Data Too Long";
                return false;
            }
            return true;
        }

        public const int TYPE = 0x40;

        public override int Type {
            get { return TYPE; }
        }

        public override bool IsAsciiFormat {
            get {
                return true;
            }
        }

        public override int IntValue {
            set {
                Value = value.ToString();
            }
        }

        public override string Value {
            //211112_rtd 业务场景：事先把字节结构设定好，比如要求长度185，但是填充的字符只有180，剩余的5个字节结束符约束用字符串填充，字符串一填充Value，
            //但是由arrays decode后回到那185Byte的长度上去
            set {
                // Unlike the base setter, the text is kept exactly as given, with no trimming and
                // no '0' for empty, and clearing Arrays forces Encode to rebuild the bytes.
                Assert.NotNull(value, "{0} value is null", Name);
                OriginValue = value;
                Arrays = new byte[0];
            }
        }

        public override string TreeString() {
            String name = Name.empty(false) ? String.Empty : Name + " ";
            String val = Value == null ? String.Empty : Value;
            String alias = HasAlias ? Dalravik.LINQ.StringExt.format(" [*{0}]", OriginValue) : String.Empty;
            return Dalravik.LINQ.StringExt.format("{0} [{1}{2}] {3}'{4}'{5}", LogType, Length, IsFixedLength ? String.Empty : "V", name, val, alias);
        }

        public override string LogType {
            get { return "A"; }
        }

        internal override void Encode(MemoryBuffer mb) {
            // Bytes are built only when none are cached, e.g. after the Value setter; received
            // items keep the bytes they arrived with.
            if(Arrays.empty()) {
                var bytes = Value.bytesOf(CharSet.CodePage);
                if(IsFixedLength) {
                    // The Length-byte buffer comes from space() and the text is copied over its
                    // start, so text longer than Length is cut, e.g. Length 5 with 'ABCDEFG' keeps
                    // 'ABCDE'.
                    Arrays = new byte[Length].space();
                    Array.Copy(bytes, 0, Arrays, 0, Math.Min(Length, bytes.Length));
                } else {
                    Length = bytes.Length;
                    Arrays = bytes;
                }
            }
            // The type byte and length prefix are sized from Arrays.Length and must go before the
            // payload.
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            // With aliases, OriginValue is the key looked up in AliasValues, so it is left as set.
            if(!HasAlias) {
                OriginValue = Arrays.asciiOf(CharSet.CodePage);
            }
        }

        internal override void Decode() {
            OriginValue = Arrays.asciiOf(CharSet.CodePage);
        }
    }
}

/*
 * Implements the unsigned integer item formats of one, two, four and eight bytes, plus an X format
 * that matches anything but cannot be encoded or decoded. Each unsigned format keeps its value as
 * a space-separated decimal string. When Arrays is still empty, Encode turns that string into a
 * fixed block of Length elements, writes the length header and bytes into the shared MemoryBuffer,
 * and then rebuilds OriginValue from those bytes so the text matches what was sent. Decode works
 * in the other direction once Arrays has been filled. The two-, four- and eight-byte formats
 * report their element size through LengthMultiple.
 */
using System;
using System.Linq;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object {
    //物理索引 切分索引一级得到元素，具体处理功能 Param
    //元素的层次结构 各类的继承关系
    //逻辑结构 string valueA 代表的有效区域
    [Serializable]
    public class Uint1Format : Format {
        public const int TYPE = 0xA4;//164
        public Uint1Format() : this(string.Empty, 0) {
        }

        public Uint1Format(int value)
            : this(string.Empty, value) {
        }

        /// <summary>
        /// Rejects values outside 0..255 before any field is set; a format built this way holds
        /// exactly one element.
        /// </summary>
        public Uint1Format(string name, int value) {
            Assert.IsTrue(value.btw(0, 0xFF), "U1 {0} 0~255, {1}", name, value);
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }

        /// <summary>
        /// Holds an enum instead of a number, so no range check runs here and OriginValue is left
        /// unset.
        /// </summary>
        public Uint1Format(string name, Enum v) {
            Length = 1;
            Name = name;
            EnumValue = v;
        }

        [Obsolete("Deprecated Use Uint1Format(string name, int value)")]
        public Uint1Format(int length, string name, int value)
            : this(name, value) {
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "U1"; }
        }

        /// <summary>
        /// Rebuilds the text value by joining the received bytes with spaces, one token per byte.
        /// </summary>
        internal override void Decode() {
            OriginValue = Arrays.join(" ");
        }

        private string ArrayToOrgValue() {
            return Arrays.join(" ");
        }

        /// <summary>
        /// Bytes are generated only when Arrays is empty, so a decoded or preset array is sent
        /// unchanged. Tokens beyond Length are ignored, and missing tokens leave zero bytes: Length
        /// 3 with Value "7 8" gives the bytes 7, 8, 0.
        /// </summary>
        internal override void Encode(MemoryBuffer mb) {
            if (Arrays.empty()) {
                Arrays = new byte[Length];
                if (!Value.empty()) {
                    var strV = Value.Split(' ');
                    // i counts the tokens still to convert, while j walks upward through both the
                    // tokens and the bytes from index 0.
                    for (int i = Length.min(strV.Length), j = 0; i > 0; j++, i--) {
                        Arrays[j] = OneV(strV[j]);
                    }
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            // Without an alias, OriginValue is rewritten from the bytes just sent, which also
            // brings in the zero padding.
            if (!HasAlias) {
                OriginValue = ArrayToOrgValue();
            }
        }

        private byte OneV(string each) {
            // The range check runs on intOf with fallback 0 before Convert.ToByte parses the token
            // itself.
            Assert.IsTrue(each.intOf(0).btw(0, 0xFF), "{0} Overflow value:'{1}' not 0~255", TreeString(), each);
            return Convert.ToByte(each);
        }
    }

    [Serializable]
    public class Uint2Format : Format {
        public const int TYPE = 0xA8;
        /// <summary>
        /// Each element takes two bytes.
        /// </summary>
        internal override int LengthMultiple { get { return 2; } }

        public Uint2Format() : this(string.Empty, 0) {
        }

        public Uint2Format(int value)
            : this(string.Empty, value) {
        }

        /// <summary>
        /// The chained constructor stores Name, Length and OriginValue first, so this range check
        /// runs only after those fields are already set.
        /// </summary>
        public Uint2Format(string name, int value)
            : this(1, name, value.ToString()) {
            Assert.IsTrue(value.btw(0, 0xFFFF), "U2 {0} {1}~{2}, {3}", name, UInt16.MinValue, UInt16.MaxValue, value);
        }

        [Obsolete("Deprecated use Uint2Format(string name, int value)")]
        public Uint2Format(int length, string name, int value) : this(name, value) {
        }

        /// <summary>
        /// Takes the value as text with an explicit element count and does no range check; tokens
        /// are checked only when Encode converts them.
        /// </summary>
        public Uint2Format(int length, string name, string value) {
            Length = length;
            Name = name;
            OriginValue = value;
        }

        public Uint2Format(string name, Enum v) {
            Length = 1;
            Name = name;
            EnumValue = v;
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "U2"; }
        }

        internal override void Decode() {
            OriginValue = ArrayToOrgValue();
        }

        /// <summary>
        /// Reads Length values with ReadBeUshort and joins them with spaces, trimming the trailing
        /// space.
        /// </summary>
        private string ArrayToOrgValue() {
            var mb = new MemoryBuffer(Arrays);
            Ztring ztr = Arrays.Length * 8;
            for (int i = 0; i < Length; i++) {
                ztr.Add("{0} ", mb.ReadBeUshort());
            }
            return ztr.ToString().TrimEnd();
        }

        /// <summary>
        /// An empty Value yields Length*2 zero bytes. Otherwise the first min(Length, tokens)
        /// tokens are written with AppendBeUshort and the rest are padded with zero pairs. For
        /// example, Length 3 with Value "258 1" gives three elements with the last one zero, which
        /// ArrayToOrgValue reads back as "258 1 0".
        /// </summary>
        internal override void Encode(MemoryBuffer mb) {
            if (Arrays.empty()) {
                if (Value.empty()) {
                    Arrays = new byte[Length * 2];
                } else {
                    string[] values = Value.Split(' ');
                    int splitLen = Length.min(values.Length);
                    var tempmb = new MemoryBuffer(Length * 2);
                    for (int i = 0; i < splitLen; i++) {
                        tempmb.AppendBeUshort(OneV(values[i]));
                    }
                    for (int j = splitLen; j < Length; j++) {
                        tempmb.Append(new byte[2]);
                    }
                    Arrays = tempmb.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if (!HasAlias) {
                OriginValue = ArrayToOrgValue();
            }
        }

        /// <summary>
        /// Checks the 0..65535 range before Convert.ToUInt16 parses the token.
        /// </summary>
        private ushort OneV(string s) {
            Assert.IsTrue(s.intOf(0).btw((int)ushort.MinValue, (int)ushort.MaxValue),
                "{0} Overflow value:'{1}' not 0~65535", TreeString(), s);
            return Convert.ToUInt16(s);
        }
    }

    [Serializable]
    public class Uint4Format : Format {
        public const int TYPE = 0xB0; //176
        internal override int LengthMultiple { get { return 4; } }

        public Uint4Format() : this(string.Empty, 0) {
        }

        public Uint4Format(int value) : this(string.Empty, value) {

        }

        /// <summary>
        /// Only negatives are rejected, because every non-negative int fits in a uint; values above
        /// int.MaxValue can still come in through the text value.
        /// </summary>
        public Uint4Format(string name, int value) {
            Assert.IsTrue(value >= 0, "U4 {0} greater 0", name);
            Length = 1;
            Name = name;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Uint4Format(string name, int value)")]
        public Uint4Format(int length, string name, int value)
            : this(name, value) {
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "U4"; }
        }

        internal override void Decode() {
            OriginValue = ArrayToOrgValue();
        }

        /// <summary>
        /// Reads Length values with ReadBeUint, matching AppendBeUint in Encode.
        /// </summary>
        private string ArrayToOrgValue() {
            var mb = new MemoryBuffer(Arrays);
            Ztring ztr = Arrays.Length * 10;
            for (int i = 0; i < Length; i++) {
                ztr.Add("{0} ", mb.ReadBeUint());
            }
            return ztr.ToString().TrimEnd();
        }

        /// <summary>
        /// Same fill and padding rules as the two-byte format, with four zero bytes for each
        /// missing element.
        /// </summary>
        internal override void Encode(MemoryBuffer mb) {
            if (Arrays.empty()) {
                if (Value.empty()) {
                    Arrays = new byte[Length * 4];
                } else {
                    string[] values = Value.Split(' ');
                    int splitLen = Length.min(values.Length);
                    var tempmb = new MemoryBuffer(Length * 4);
                    for (int i = 0; i < splitLen; i++) {
                        tempmb.AppendBeUint(OneV(values[i]));
                    }
                    for (int j = splitLen; j < Length; j++) {
                        tempmb.Append(new byte[4]);
                    }
                    Arrays = tempmb.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if (!HasAlias) {
                OriginValue = ArrayToOrgValue();
            }
        }

        /// <summary>
        /// TryParse succeeds only for text inside the uint range, so negatives, overflow and
        /// non-numeric tokens fail the assertion before Convert.ToUInt32 runs.
        /// </summary>
        private uint OneV(string s) {
            uint i = 0;
            Assert.IsTrue(UInt32.TryParse(s, out i), "{0} Overflow value:'{1}' not 0~{2}", TreeString(), s, uint.MaxValue);
            return Convert.ToUInt32(s);

        }
    }

    [Serializable]
    public class Uint8Format : Format {//long 和 有符号数无关所以用这个。
        public const int TYPE = 0xA0;
        internal override int LengthMultiple { get { return 8; } }
        public Uint8Format() : this(string.Empty, 0) {
        }

        public Uint8Format(long value) : this(string.Empty, value) {

        }

        /// <summary>
        /// Accepts any non-negative long; the upper half of the ulong range can be reached only
        /// through the text value.
        /// </summary>
        public Uint8Format(string name, long value) {
            Assert.IsTrue(value >= 0, "U8 {0} greater 0", name);
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Uint8Format(string name, int value)")]
        public Uint8Format(int length, string name, int value)
            : this(name, value) {
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "U8"; }
        }

        internal override void Decode() {
            OriginValue = ArrayToOrgValue();
        }

        /// <summary>
        /// Reads Length groups of eight bytes, applies swap(false) to each and converts it to
        /// ulong; Encode applies the same swap when writing, so both directions agree.
        /// </summary>
        private string ArrayToOrgValue() {
            var mb = new MemoryBuffer(Arrays);
            Ztring ztr = Arrays.Length * 10;
            for (int i = 0; i < Length; i++) {
                ztr.Add("{0} ", mb.ReadBytes(8).swap(false).ulongOf());
            }
            return ztr.ToString().TrimEnd();
        }

        /// <summary>
        /// Eight-byte elements, filled and zero-padded like the other unsigned formats.
        /// </summary>
        internal override void Encode(MemoryBuffer mb) {
            if (Arrays.empty()) {
                if (Value.empty()) {
                    Arrays = new byte[Length * 8];
                } else {
                    string[] values = Value.Split(' ');
                    int splitLen = Length.min(values.Length);
                    var tempmb = new MemoryBuffer(Length * 8);
                    for (int i = 0; i < splitLen; i++) {
                        tempmb.Append(OneV(values[i]).bsOf().swap(false));
                    }
                    for (int j = splitLen; j < Length; j++) {
                        tempmb.Append(new byte[8]);
                    }
                    Arrays = tempmb.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if (!HasAlias) {
                OriginValue = ArrayToOrgValue();
            }
        }

        /// <summary>
        /// The placeholders {2} and {1} follow the argument order, so the message shows the token
        /// first and the maximum second.
        /// </summary>
        private ulong OneV(string s) {
            ulong i = 0;
            Assert.IsTrue(UInt64.TryParse(s, out i), "{0} Overflow value:'{2}' not 0~{1}", TreeString(), UInt64.MaxValue, s);
            return Convert.ToUInt64(s);

        }
    }

    /// <summary>
    /// x
    /// </summary>
    [Serializable]
    public class XFormat : Format {
        public const int TYPE = 0x40;//64
        public override int Type { get { return TYPE; } }
        public override bool IsXFormat { get { return true; } }
        public override string LogType { get { return "X"; } }
        /// <summary>
        /// Accepts any required format, so an X item passes whatever the template expects at its
        /// position.
        /// </summary>
        public override bool IsWellKnown(IFormat require) {
            return true;
        }

        /// <summary>
        /// Encode and Decode both throw, so an X item can take part in matching but never in
        /// building or parsing a body.
        /// </summary>
        internal override void Encode(MemoryBuffer mb) {
            throw new Exception("X Type Not Support Send");
        }

        internal override void Decode() {
            throw new NotSupportedException();
        }
    }

}

/*
 * Holds the 4-byte and 8-byte floating point item types, which share one layout: Length counts
 * numbers, not bytes, and LengthMultiple tells the decoder how many bytes make one number.
 * Constructors accept a number or text, check the text parses as float or double, and store it as
 * a single-number OriginValue. Encode writes each token big-endian and pads unused slots with zero
 * bytes. Decode and the end of Encode read the bytes back into a space-separated list, so
 * OriginValue shows the numbers as they will be sent.
 */
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;
using System;

namespace Dalravik.SECSFlow.Core.Object {
    [Serializable]
    public class Float4Format : Format {

        public const int TYPE = 0x90;

        /// <summary>
        /// Visitor divides the received byte count by this, e.g. 12 bytes give Length 3.
        /// </summary>
        internal override int LengthMultiple {
            get { return 4; }
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "F4"; }
        }

        public Float4Format() : this(string.Empty, 0) {
        }

        public Float4Format(float value) : this(string.Empty, value.ToString()) {
        }

        public Float4Format(int value) : this(string.Empty, value.ToString()) {
        }

        public Float4Format(string value) : this(string.Empty, value) {
        }

        public Float4Format(string name, float value) : this(name, value.ToString()) {
        }

        public Float4Format(string name, int value) : this(name, value.ToString()) {
        }

        public Float4Format(string name, string value) {
            //do Validate
            Assert.IsTrue(Single.TryParse(value, out _), "F4 {0}'s Value [{1}] Illegal", name, value);
            Name = name;
            Length = 1;
            OriginValue = value;
        }

        internal override void Decode() {
            OriginValue = ArrayToOrgValue();
        }

        private string ArrayToOrgValue() {
            // Reads Length numbers from the start of Arrays, so Arrays must hold at least Length *
            // 4 bytes.
            var mb = new MemoryBuffer(Arrays);
            var str = (Ztring)(Arrays.Length * 10);
            for(int i = 0; i < Length; i++) {
                str.Add("{0} ", mb.ReadBeFloat());
            }
            return str.ToString().TrimEnd();
        }

        internal override void Encode(MemoryBuffer mb) {
            if(Arrays.empty()) {
                if(Value.empty(false)) {
                    // With no value, every slot is zero bytes.
                    Arrays = new byte[Length * 4];
                } else {
                    var tokens = Value.Split(' ');
                    // Tokens beyond Length are dropped and missing ones are zero-filled below,
                    // e.g. Length 3 with '1.5 2' gives 1.5, 2 and 0.
                    var count = Math.Min(Length, tokens.Length);
                    var buf = new MemoryBuffer(Length * 4);
                    for(int j = 0; j < count; j++) {
                        // Convert.ToSingle also reads with the current culture, as the constructor
                        // check did.
                        buf.AppendBeFloat(Convert.ToSingle(tokens[j]));
                    }
                    for(int j = count; j < Length; j++) {
                        buf.Append(new byte[4]);
                    }
                    Arrays = buf.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if(!HasAlias) {
                OriginValue = ArrayToOrgValue();
            }
        }
    }

    [Serializable]
    public class Float8Format : Format {

        public const int TYPE = 0x80;

        /// <summary>
        /// Each number is 8 bytes; Visitor divides received byte counts by this, e.g. 16 bytes give
        /// Length 2.
        /// </summary>
        internal override int LengthMultiple {
            get { return 8; }
        }

        public override int Type {
            get { return TYPE; }
        }

        public override string LogType {
            get { return "F8"; }
        }

        public Float8Format() : this(string.Empty, 0) {
        }

        public Float8Format(double value) : this(string.Empty, value.ToString()) {
        }

        public Float8Format(int value) : this(string.Empty, value.ToString()) {
        }

        public Float8Format(string value) : this(string.Empty, value) {
        }

        public Float8Format(string name, double value) : this(name, value.ToString()) {
        }

        public Float8Format(string name, int value) : this(name, value.ToString()) {
        }

        public Float8Format(string name, string value) {
            // double.TryParse uses the current culture; text that does not parse stops
            // construction.
            Assert.IsTrue(double.TryParse(value, out _), "F8 {0}'s Value [{1}] Illegal", name, value);
            Name = name;
            Length = 1;
            OriginValue = value;
        }

        internal override void Decode() {
            OriginValue = ArrayToOrgValue();
        }

        private string ArrayToOrgValue() {
            var mb = new MemoryBuffer(Arrays);
            var str = (Ztring)(Arrays.Length * 10);
            // As for F4, Arrays must hold at least Length * 8 bytes.
            for(int i = 0; i < Length; i++) {
                str.Add("{0} ", mb.ReadBeDouble());
            }
            return str.ToString().TrimEnd();
        }

        internal override void Encode(MemoryBuffer mb) {
            if(Arrays.empty()) {
                if(Value.empty(false)) {
                    Arrays = new byte[Length * 8];
                } else {
                    var tokens = Value.Split(' ');
                    // Same rule as F4 with 8-byte doubles, e.g. Length 2 with '3' gives 3 and a
                    // zero-filled second slot.
                    var count = Math.Min(Length, tokens.Length);
                    var buf = new MemoryBuffer(Length * 8);
                    for(int j = 0; j < count; j++) {
                        buf.AppendBeDouble(Convert.ToDouble(tokens[j]));
                    }
                    for(int j = count; j < Length; j++) {
                        buf.Append(new byte[8]);
                    }
                    Arrays = buf.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if(!HasAlias) {
                OriginValue = ArrayToOrgValue();
            }
        }
    }
}

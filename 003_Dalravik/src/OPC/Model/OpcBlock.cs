/*
 * Defines the two concrete OpcBlock kinds, bit and word, which differ in how their string Value is
 * read. A bit block starts as the text of false and counts as on only when Value equals the text
 * of true. A word block reports an empty string for a null value and exposes the value as an int.
 * Both print a fixed-width line with the name padded to 20 characters.
 */
using Dalravik.LINQ;
using System;

namespace Dalravik.OPC.Model {
    [Serializable]
    public class OpcBitBlock : OpcBlock {
        private static readonly string BIT_ON = true.ToString();
        private static readonly string BIT_OFF = false.ToString();

        public OpcBitBlock() {
            Value = BIT_OFF;
        }

        public override Boolean IsBit { get { return true; } }
        /// <summary>
        /// Compares against bool.ToString() output, so only the exact text "True" counts as on, and
        /// any other text counts as off.
        /// </summary>
        public Boolean IsBitOn { get { return Value.Equals(BIT_ON); } }

        public override string ToString() {
            return "[B] {0} [{1}] {2}".format(Name.PadRight(20), IsBitOn ? "ON" : "OFF", AliasName);
        }
    }

    [Serializable]
    public class OpcWordBlock : OpcBlock {

        public int IntValue { 
            // Setting IntValue stores the decimal text of the number, which is what the getter
            // parses again.
            get { return Value.intOf(0); }
            set { Value = value.ToString(); }
        }

        /// <summary>!not clone for perf</summary>
        public override string Value {
            // Only the getter is overridden, and the base setter still stores the value. A null
            // base value reads as empty, so callers such as WriteWord can call Equals on it.
            get { return base.Value == null ? string.Empty : base.Value; }
        }

        public override Boolean IsBit { get { return false; } }

        public override string ToString() {
            return "[W] {0} [{1}] {2}".format(Name.PadRight(20), Value, AliasName);
        }
    }

}

/*
 * Base for every item type: it holds the name, declared Length, raw bytes in Arrays, the text form
 * in OriginValue, an optional alias table, the owning SFMessage and a Parent group. Subclasses
 * supply Type and LogType and implement Encode and Decode, while the shared helpers write the type
 * byte and length prefix, clone and duplicate items inside their group, compare a received item
 * with a defined one, and print or serialize the item as a log line or an XML node. Value is the
 * alias-translated view of OriginValue, and writing it clears Arrays so the next Encode rebuilds
 * the bytes from text.
 */
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Dalravik.SECSFlow.Core.Object {
    [Serializable]
    public abstract class Format : IFormat,IFormatGroup {

        protected static readonly String NEWLINE = Environment.NewLine;
        protected const String LENGTH = "length";
        protected const String NAME = "name";
        protected const String FIXED = "fixed";
        protected const String VALUES = "values";
        protected const String ALIAS_VALUE = "aliasvalues";
        protected const String STRICT_VALUE = "strictvalue";

        protected const String TAB = "    ";

        public string OrgName { get; set; }

        public bool StrictValue { get; set; }

        internal abstract void Encode(MemoryBuffer mb);

        internal abstract void Decode();

        public abstract int Type { get; }

        public abstract string LogType { get; }

        /// <summary>
        /// Defaults to fixed length with empty texts and an empty alias table, so HasAlias is false
        /// until aliases are added and Encode starts from an empty byte array.
        /// </summary>
        public Format() {
            IsFixedLength = true;
            Name = string.Empty;
            OriginValue = string.Empty;
            Comment = string.Empty;
            //key[XXX] to value[111]
            AliasValues = new SortedDictionary<string, string>();
            Children = new List<IFormat>(8);
            Arrays = new byte[0];
        }

        #region Format

        public string Comment {
            get; set;
        }

        /// <summary>
        /// For numeric items this counts elements; Visitor sets it from received data as byte count
        /// divided by LengthMultiple.
        /// </summary>
        public int Length {
            get; set;
        }

        /// <summary>
        /// Raw payload; an empty array tells Encode to build the bytes from Value.
        /// </summary>
        public virtual byte[] Arrays {
            get; set;
        }

        public IDictionary<string, string> AliasValues {
            get; set;
        }

        public SFMessage Message {
            get; set;
        }

        public bool IsFixedLength {
            get; set;
        }

        public void RemoveChildren() {
            Children.Clear();
        }

        public virtual void DuplicateChildren(int count) {
            Assert.Fail("Only ListFormat Supported Method");
        }

        public virtual int IntValue {
            get {
                return Value.intOf();
            }
            set {
                // Only single-value items take an int; any Length other than 1 fails the
                // assertion.
                AssertExt.assertEqual(Length, 1, "IntValue support only 1 length");
                Value = value.ToString();
            }
        }

        public bool BoolValue {
            get { return Value.boolOf(); }
        }


        public Enum EnumValue {
            set {
                // The enum name goes into Comment so logs show it, and its number becomes the
                // value through IntValue, which needs Length 1.
                Comment = value.ToString();
                IntValue = value.intOf();
            }
        }

        public virtual bool IsListFormat {
            get { return false; }
        }

        public virtual bool IsAsciiFormat {
            get { return false; }
        }

        public virtual bool IsXFormat {
            get { return false; }
        }

        public virtual IFormat GetByIndex(params int[] indexes) {
            // Returns a detached copy holding one token of the space-separated value, e.g. value
            // '4 5 6' with index 1 gives a single item '5'; only the first index is used and one
            // out of range throws from the array access.
            var fc = Clone(Message);
            fc.Length = 1;
            fc.Value = Value.Split(' ')[indexes[0]];
            return fc;
        }

        public virtual IFormat Add(int type, int length, string name, string value) {
            // The factory picks the class from the type code; the Value setter then clears its
            // bytes and Add(IFormat) attaches it.
            IFormat newf = FormatFactory.NewInstance(type);
            newf.Length = length;
            newf.Name = name;
            newf.Value = value;
            return Add(newf);
        }

        /// <summary>
        /// Add Many Name toMessage
        /// </summary>
        internal virtual void CopyName(IFormat require) {
            // Gives a received item the defined item's names and registers it under that name in
            // its message; the alias table is shared by reference, not copied.
            require.OrgName = OrgName;
            require.Name = Name;
            require.Message.AddName(require);
            ((Format)require).AliasValues = AliasValues;
        }

        public virtual bool IsWellKnown(IFormat require) {
            // Runtime types must match exactly, so a subclass does not match its base; values are
            // compared only when StrictValue is set.
            if(require.GetType().Equals(GetType())) {
                return StrictValue ? CheckStrictValue(require) : true;
            }
            Comment = "xxxxx Type mismatch";
            return false;
        }

        protected virtual bool CheckStrictValue(IFormat recd) {
            // Compares raw OriginValue, before alias translation, with ordinal string equality.
            var matches= recd.OriginValue.Equals(OriginValue);
            if(!matches)
                Comment = "xxxxx StrictValue mismatch";
            return matches;
        }

        public bool HasName {
            get { return !Name.empty(true); }
        }

        /// <summary>
        /// Add Message name part.
        /// </summary>
        public virtual IFormat Add(IFormat format) {
            // In this class Add does not store the item in Children; it links the message and
            // registers a named item, and a null Message skips registration.
            format.Message = Message;
            if(format.HasName) {
                Message?.AddName(format);
            }
            return format;
        }

        public IFormat Insert(int idx, IFormat format) {
            // Only list and message types accept inserts; an index at or past the end falls back
            // to Add.
            Assert.IsTrue(Type == ListFormat.TYPE || Type == SFMessage.TYPE, "List or SFMessage support insert method");
            if(idx >= Children.Count) {
                return Add(format);
            }
            AssertExt.assertNotNull(Children[idx], "{0} not exist", idx);
            format.Message = Message;
            // Parent is set so Duplicate and Replace later look for the item in this group.
            format.Parent = this;
            Children.Insert(idx, format);
            return format;
        }

        public virtual IFormat Duplicate() {
            // Top-level items live in Message.Children, others in their parent's children; the
            // position is taken before cloning.
            var idx = Parent == null ? Message.Children.IndexOf(this) : Parent.Children.IndexOf(this);
            // A named copy gets the suffix _1, e.g. 'Temp' becomes 'Temp_1'.
            var newF = Clone2(1);
            if(Parent==null) { 
                Message.Children.Insert(idx + 1, newF);
            } else {
                //fatha ListFormat must add LENGTH
                ((Parent as IFormat).Length)++;
                (Parent as IFormat).Insert(idx + 1, newF);
            }
            return newF;
        }

        internal virtual IFormat Clone2(int attach) {
            IFormat newf = Clone(Message);
            if(!Name.empty(false)) {
                newf.Name = newf.Name + "_" + attach;
            }
            return newf;
        }

        public virtual IFormat Clone(SFMessage msg) {
            try {
                // MemberwiseClone shares reference fields with the source, so AliasValues is
                // rebuilt as a new dictionary and a non-empty Arrays is replaced by Arrays.copy();
                // other references stay shared.
                var newF = (IFormat)MemberwiseClone();
                newF.Message = msg;
                if(!IsListFormat && Arrays.Length > 0) {
                    newF.Arrays = Arrays.copy();
                }
                ((Format)newF).AliasValues = new SortedDictionary<string, string>(AliasValues);
                // The copy is detached; Duplicate and Insert give it its place.
                newF.Parent = null;
                return newF;
            } catch(Exception e) {
                // Errors are reported through Comment and a null result instead of an exception.
                Comment = e.Message;
                return null;
            }
        }

        public void Replace(IFormat origin,IFormat newA) {
            // The new item takes the old one's parent and index, using Message.Children for
            // top-level items, so order is kept.
            newA.Parent = origin.Parent;
            if(origin.Parent==null) {
                int idx = Message.Children.IndexOf(origin);
                Message.Children.RemoveAt(idx);
                Message.Children.Insert(idx, newA);
            } else {
                int idx = origin.Parent.Children.IndexOf(origin);
                origin.Parent.Children.RemoveAt(idx);
                origin.Parent.Children.Insert(idx, newA);
            }
        }

        public void Replace(IFormat newF) {
            Replace(this, newF);
        }

        internal virtual int LengthMultiple {
            // Bytes per element; 1 here, overridden by the floating point types.
            get { return 1; }
        }

        //Do Length Append
        protected void AppendLengthAndArrays(MemoryBuffer mb) {
            // The low two bits of the type byte count the length bytes: up to 255 bytes uses
            // Type+1 and one length byte, up to 65535 Type+2 and two big-endian bytes, otherwise
            // Type+3 and three; e.g. 300 bytes of text write 0x42 0x01 0x2C. The prefix is the
            // byte count of Arrays, not Length.
            var length = Arrays.Length;
            if(length <= byte.MaxValue) {
                mb.Append(Type + 1);
                mb.Append(length);
            } else if(length <= ushort.MaxValue) {
                mb.Append(Type + 2);
                mb.AppendBeUshort(length);
            } else {
                mb.Append(Type + 3);
                mb.AppendBeInt3(length);
            }
        }

        public IFormat FirstChild {
            get {
                return System.Linq.Enumerable.FirstOrDefault(Children);//null
            }
        }

        public virtual IFormat FirstList {
            get {
                return System.Linq.Enumerable.FirstOrDefault(Children, a => a is ListFormat);//null
            }
        }

        public IFormat this[params int[] indexes] {
            get {
                return GetByIndex(indexes);
            }
        }

        public IList<IFormat> Children { get; set; }

        public string Name { get; set; }

        public int OriginIntValue {
            get {
                return OriginValue.intOf();
            }
        }

        /// <summary>
        /// Empty for a blank Value, otherwise the alias-translated value without surrounding
        /// spaces.
        /// </summary>
        public string TrimV {
            get {
                return Value.empty(true) ? string.Empty : Value.Trim();
            }
        }

        public string OriginValue {
            get; set;
        }

        protected bool HasAlias {
            get {
                return !(AliasValues.empty());
            }
        }

        /// <summary>
        /// 180220 Add Alias Translate Interface
        /// </summary>
        public virtual string Value {
            get {
                // OriginValue is the lookup key, e.g. aliases {'1':'ON'} with OriginValue '1' read
                // as 'ON'; without a match the raw text is returned.
                return AliasValues.ContainsKey(OriginValue) ? AliasValues[OriginValue] : OriginValue;
            }
            //180403 Empty = "0" Data Length Patch for Short valid Data Optimize
            set {
                AssertExt.assertNotNull(value, "{0} value is null", Name);
                // Text is trimmed and an empty result becomes '0', so blank values still encode as
                // a number; clearing Arrays makes the next Encode rebuild the bytes.
                var trimV = value.Trim();
                if(trimV.empty(false))
                    trimV = "0";
                OriginValue = trimV;
                Arrays = new byte[0];
            }
        }
        public IFormatGroup Parent {
            get; set;
        }

        public virtual String TreeString() {
            String name = Name.empty(false) ? String.Empty : Name + " ";
            String val = Value == null ? String.Empty : Value;
            String alias = HasAlias ? Dalravik.LINQ.StringExt.format(" [*{0}]", OriginValue) : String.Empty;
            // E.g. a fixed I1 item named Temp with Length 1 and value 5 prints I1 [1] Temp '5'; a
            // variable item adds V after the length and an aliased one appends [*raw].
            return Dalravik.LINQ.StringExt.format("{0} [{1}{2}] {3}'{4}'{5}", LogType, Length, IsFixedLength ? String.Empty : "V", name, val, alias);
        }

        protected String Tab(int level) {
            // The indent is a fixed base of spaces plus TAB once per level.
            var str = (Ztring)(20 * level);
            str.Add("                    ");
            for(int i = 0; i < level; i++) {
                str.Add(TAB);
            }
            return str;
        }

        public virtual string LogFormat() {
            // The closing '>' is added only for non-list items, and a non-empty Comment follows
            // after ' *'.
            return Tab(Level) + "<" + TreeString() + (IsListFormat ? string.Empty : ">") + (Comment.empty(false) ? string.Empty : " *" + Comment) + NEWLINE;

        }

        public virtual int Level {
            get; set;
        }

        public virtual XmlNode MakeXml(XmlDocument doc) {
            return MakeXml(doc, true);
        }

        public virtual XmlNode MakeXml(XmlDocument doc, bool includeAlias) {
            var node = doc.CreateNode(XmlNodeType.Element, LogType, string.Empty);
            // ASCII items write the character count of Value as length, others the declared
            // Length.
            node.attrValue(LENGTH, IsAsciiFormat ? Value.Length : Length);
            node.attrValue(NAME, Name);
            node.attrValue(FIXED, IsFixedLength);
            // Alias keys and aliases go into two comma-joined attributes in matching order;
            // passing false writes both empty.
            node.attrValue(VALUES, includeAlias ? AliasValues.Keys.join(",") : string.Empty);
            node.attrValue(ALIAS_VALUE, includeAlias ? AliasValues.Values.join(",") : string.Empty);
            node.attrValue(STRICT_VALUE, StrictValue);
            node.nodeValue(OriginValue, IsAsciiFormat);
            return node;
        }
        /// <summary>
        /// Create a New Format By Xml Node
        /// </summary>
        public virtual IFormat ReadNode(XmlNode node) {
            try {
                // Both Name and OrgName take the name attribute; a missing name, fixed or length
                // attribute throws and is caught below.
                OrgName = Name = node.Attributes[NAME].Value;
                IsFixedLength = node.Attributes[FIXED].Value.boolOf();
                Length = node.Attributes[LENGTH].Value.intOf();
                var strictV = node.Attributes[STRICT_VALUE];
                StrictValue = strictV != null && strictV.Value.boolOf();
                // Goes through the Value setter, so the base class trims and turns an empty body
                // into '0' while the ASCII override keeps the text as given.
                Value = node.InnerText == null ? String.Empty : node.InnerText;
                SetAliasValues(node);
            } catch(Exception e) {
                // Any failure is recorded in Comment and the partly filled item is still returned.
                Comment = e.Message;
            }
            return this;
        }

        void SetAliasValues(XmlNode node) {
            // Without a values attribute no aliases are read.
            if(node.Attributes[VALUES] == null) {
                return;
            }
            string vals = node.Attributes[VALUES].Value;
            string aliass = node.Attributes[ALIAS_VALUE].Value;
            string[] vs = vals.Split(',');
            string[] aliasvs = aliass.Split(',');
            // Keys and aliases pair by position; empty keys are skipped, and Dictionary.Add throws
            // on a repeated key, which ReadNode catches.
            for(int i = 0; i < vs.Length; i++) {
                if(!vs[i].empty(true)) {
                    AliasValues.Add(vs[i], aliasvs[i]);
                }
            }
        }
        #endregion
    }
}

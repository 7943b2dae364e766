/*
 * Base class for every SECS-II item in a message tree. It holds the state that the encoder,
 * decoder and log writer read: Name, Length, the raw OriginValue with an optional alias map that
 * Value translates, the cached byte Arrays, and the owning Message and Parent. Subclasses supply
 * Encode, Decode and the type codes. This base writes the format byte and length header, clones
 * and duplicates items, swaps items within their list, and converts items to and from XML nodes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;
using System.Linq;

namespace Dalravik.SECSFlow.Core.Object
{
	[Serializable()]
	public abstract class Format:IFormat, IFormatGroup
	{
		protected const String LENGTH = "length";
		protected const String NAME = "name";
		protected const String FIXED = "fixed";
		protected const String VALUES = "values";
		protected const String ALIAS_VALUE = "aliasvalues";
		protected const String STRICT_VALUE = "strictvalue";
		protected static readonly String NEWLINE = Environment.NewLine;
		protected const String TAB = "    ";
		public String OrgName { get; set; }
		public bool StrictValue { get; set; }

		internal abstract void Encode(MemoryBuffer mb);
		internal abstract void Decode();
		public abstract int Type { get; }
		public abstract string LogType { get; }

		public Format() {
			// Items start fixed-length with an empty name, value, comment and byte array; Length
			// stays 0 until it is set.
			IsFixedLength = true;
			Name = string.Empty;
			OriginValue = string.Empty;
			Comment = string.Empty;
			AliasValues = new SortedDictionary<string, string>();
			Children = new List<IFormat>(8);
			Arrays = new byte[0];
		}

		public string Comment { get; set; }
		public int Length { get; set; }
		public virtual byte[] Arrays { get; set; }
		public IDictionary<string, string> AliasValues { get; set; }
		public SFMessage Message { get; set; }
		public bool IsFixedLength { get; set; }

		public void RemoveChildren() { Children.Clear(); }
		public virtual void DuplicateChildren(int count) { Assert.Fail("Only ListFormat Supported Method"); }

		public virtual int IntValue { 
			get { return Value.intOf(0); }
			set {
				// The int setter is valid only for single-value items; any Length other than 1
				// fails the assertion.
				Length.assertEqual(1, "IntValue support only 1 length");
				Value = value.ToString();
			}
		}
		public bool BoolValue { get { return Value.boolOf();} }
		public Enum EnumValue {
			set {
				Enum v = value;
				// The enum name goes to Comment for logging, and its integer value becomes the
				// item's Value.
				Comment = v.ToString();
				IntValue = v.intOf();
			}
		}
		public virtual bool IsListFormat { get { return false; } }
		public virtual bool IsAsciiFormat { get { return false; } }
		public virtual bool IsXFormat { get { return false; } }

		public virtual IFormat GetByIndex(params int[] indexes) {
			// Returns a clone holding one token from the space-separated Value, chosen by the
			// first index only: Value "10 20 30" with index 1 gives "20".
			var ret = Clone(Message);
			ret.Length = 1;
			ret.Value = Value.Split(' ')[indexes[0]];
			return ret;
		}

		public virtual IFormat Add(int type, int length, string name, string value) {
			IFormat item = FormatFactory.NewInstance(type);
			item.Length	= length;
			item.Name 	= name;
			item.Value	= value;
			return Add(item);
		}

		internal virtual void CopyName(IFormat require) {
			require.OrgName = OrgName;
			require.Name = Name;
			// The name is registered in require's message, and the alias map is then shared by
			// reference, not copied.
			require.Message.AddName(require);
			(require as Format).AliasValues = AliasValues;
		}

		public virtual bool IsWellKnown(IFormat require) {
			// Types must match exactly, so a subclass never matches its base type; the mismatch
			// note is written to this defined item.
			if(require.GetType().Equals(GetType())) {
				if(StrictValue) {
					return CheckStrictValue(require);
				}
				return true;
			} else {
				Comment = "xxxxx Type mismatch";
				return false;
			}
		}

		protected virtual bool CheckStrictValue(IFormat recd) {
			bool match = recd.OriginValue.Equals(OriginValue);
			if(!match) Comment = "xxxxx StrictValue mismatch";
			return match;
		}

		public bool HasName { get { return !Name.empty(true); } }

		public virtual IFormat Add(IFormat format) {
			// The base version only attaches the message and registers a non-empty name; it does
			// not append to Children.
			format.Message = Message;
			if(format.HasName && Message != null) {
				Message.AddName(format);
			}
			return format;
		}

		public IFormat Insert(int idx, IFormat format) {
			Assert.IsTrue(Type == ListFormat.TYPE || 255 == Type, "List or SFMessage support insert method");
			// An index at or past the end falls back to Add; otherwise the new item goes in front
			// of the existing one at idx.
			if(idx >= Children.Count) return Add(format);
			IFormat origin = Children[idx];
			origin.assertNotNull("{0} not exist", idx);
			format.Message = Message; format.Parent = this;
			Children.Insert(idx, format);
			return format;
		}

		public virtual IFormat Duplicate() {
			int i = Parent == null ? Message.Children.IndexOf(this) : Parent.Children.IndexOf(this);
			// The copy lands right after the original; when it sits under a parent, the parent's
			// Length grows by one before the insert so the count still matches.
			IFormat dup = Clone2(1);
			if(Parent == null) Message.Children.Insert(i+1, dup);
			else {
				(Parent as IFormat).Length++;
				(Parent as IFormat).Insert(i+1, dup);
			}
			return dup;
		}

		internal virtual IFormat Clone2(int attach) {
			IFormat ret = Clone(Message);
			// Named items get the suffix, so "LOTID" with attach 1 becomes "LOTID_1"; unnamed
			// items stay unnamed.
			if(!ret.Name.empty()) ret.Name = ret.Name + "_" + attach;
			return ret;
		}

		public virtual IFormat Clone(SFMessage msg) {
			try {
				// MemberwiseClone is shallow, so Children and other references stay shared; only
				// non-list byte arrays and the alias map are rebuilt for the copy.
				IFormat item = MemberwiseClone() as IFormat;
				item.Message = msg;
				if(!IsListFormat && Arrays.Length>0) {
					item.Arrays = Arrays.copy();
				}
				var newAliasValues = new Dictionary<string, string>();
				foreach(var k in AliasValues.Keys) newAliasValues.Add(k, AliasValues[k]);
				(item as Format).AliasValues = newAliasValues;
	
				// The clone is detached from its parent; any exception puts its message in this
				// item's Comment and yields null.
				return Detach(item);
			} catch(Exception e) {
				Comment = e.Message;
				return null;
			}
		}

		private IFormat Detach(IFormat format) { format.Parent = null; return format; }
        
        /// <summary>
        /// origin is swapped in the list that holds it: its Parent's, or the message's at the top.
        /// </summary>
        public void Replace(IFormat origin, IFormat newA) {
			// The origin's index is reused, so the new item keeps its position; origin itself
			// keeps its Parent.
			newA.Parent = origin.Parent;
        	if(origin.Parent ==null ) {
				int i = Message.Children.IndexOf(origin);
				Message.Children.RemoveAt(i);
				Message.Children.Insert(i, newA);
			} else {
				int i = origin.Parent.Children.IndexOf(origin);
				origin.Parent.Children.RemoveAt(i);
				origin.Parent.Children.Insert(i, newA);				
			}
        }

        public void Replace(IFormat newF) { Replace(this, newF); }

		/// <summary>
		/// During decoding, Visitor divides the received byte count by this value to get Length;
		/// the base value of 1 keeps the two equal.
		/// </summary>
		internal virtual int Multiple { get { return 1; } }

		protected void AppendLengthAndArrays(MemoryBuffer mb) {
			int arrays_size = Arrays.Length;
			// The low two bits of the format byte give how many length bytes follow: 5 bytes of
			// ASCII write 0x41 0x05, and 300 bytes write 0x42 then 0x01 0x2C big-endian.
			if( arrays_size <= 0xFF ) {
				mb.Append(Type+1);
				mb.Append(arrays_size);
			} else if ( arrays_size <= 0xFFFF ) {
				mb.Append(Type+2);
				mb.AppendBeUshort(arrays_size);
			} else {
				mb.Append(Type+3);
				mb.AppendBeInt3(arrays_size);
			}
		}

        public IFormat FirstChild { 
        	get { 
        		return Children.FirstOrDefault();
        	}
        }
        public IFormat FirstList { 
        	get { 
        		return Children.FirstOrDefault(x => x is ListFormat);
        	}
        }
		public IFormat this[params int[] indexes] { get { return GetByIndex(indexes); } }
		public IList<IFormat> Children { get; set; }
		public string Name { get; set; }
		public int OriginIntValue { get { return OriginValue.intOf(0); } }
		public string TrimV { get { return Value.empty(true) ? string.Empty : Value.Trim(); } }
		public string OriginValue { get; set; }
		protected bool HasAlias { get { return !AliasValues.empty(); } }
		public virtual string Value {
			// Aliases map raw values to display text: with {"1":"ON"} and OriginValue "1", Value
			// reads "ON"; values without an alias read as stored.
			get { return AliasValues.ContainsKey(OriginValue) ? AliasValues[OriginValue] : OriginValue; }
			set {
				value.assertNotNull("{0} value is null", Name);
				string s = value.Trim();
				// Input is trimmed and blank input becomes "0"; emptying Arrays makes the next
				// Encode rebuild the bytes from this text.
				if(s.empty()) s = "0";
				OriginValue = s;
				Arrays = new byte[0];
			}
		}
        public IFormatGroup Parent { get; set; }
		public virtual string TreeString() {
			var name = Name.empty() ? string.Empty : Name + " ";
			string value = Value == null ? string.Empty : Value;
			string alias = HasAlias ? " [*{0}]".format(OriginValue) : string.Empty;
			return "{0} [{1}{2}] {3}'{4}'{5}".format(LogType, Length, IsFixedLength?string.Empty:"V", name, value, alias);
		}

		protected string Tab(int level) {
			// The indent is twenty base spaces plus four per level, so level 2 gives 28 spaces.
			Ztring ztr = (Ztring) (level * 20);
			ztr.Add("                    ");
			for(int i=0; i<level; ++i) ztr.Add(TAB);
			return (string) ztr;
		}

        public virtual String LogFormat() {
        	// List items leave off the closing bracket; a non-empty Comment is appended after "
        	// *".
        	return Tab(Level) + "<" + TreeString() + (IsListFormat?string.Empty:">") + (Comment.empty() ? string.Empty : " *" + Comment) + NEWLINE;
        }

		public virtual int Level { get; set; }

		//XML Serialize, XML Deserialize support
		public virtual XmlNode MakeXml(XmlDocument doc) { return MakeXml(doc, true); }
		public virtual XmlNode MakeXml(XmlDocument doc, bool includeAlias) {
			var node = doc.CreateNode(XmlNodeType.Element, LogType, string.Empty);
			// ASCII-like items record their text length, while other items record their Length
			// property.
			node.attrValue(LENGTH, IsAsciiFormat ? Value.Length : Length);
			node.attrValue(NAME, Name);
			node.attrValue(FIXED, IsFixedLength);
			node.attrValue(VALUES, includeAlias ? AliasValues.Keys.join(",") : string.Empty);
			node.attrValue(ALIAS_VALUE, includeAlias ? AliasValues.Values.join(",") : string.Empty);
			node.attrValue(STRICT_VALUE, StrictValue);
			node.nodeValue(OriginValue, IsAsciiFormat);	//Ascii Format은 CData로 처리한다
			return node;
		}

		public virtual IFormat ReadNode(XmlNode node) {
			try {
				// A missing name, fixed or length attribute throws; the message goes to Comment
				// and the partly filled item is still returned.
				OrgName = Name = node.Attributes[NAME].Value;
				IsFixedLength = node.Attributes[FIXED].Value.boolOf();
				Length = node.Attributes[LENGTH].Value.intOf(0);
				var strictNode = node.Attributes[STRICT_VALUE];
				StrictValue = strictNode != null && strictNode.Value.boolOf();
				// This goes through the Value setter, so subclass rules such as trimming apply.
				Value = (node.InnerText == null) ? string.Empty : node.InnerText;
				SetAliasValues(node);
			} catch(Exception e) {
				Comment = e.Message;
			}
			return this;
		}

		private void SetAliasValues(XmlNode node) {
			if(node.Attributes[VALUES] == null) return;
			string originValues = node.Attributes[VALUES].Value;
			string aliasValues = node.Attributes[ALIAS_VALUE].Value;
			string[] vs2 = originValues.Split(',');
			string[] vs4 = aliasValues.Split(',');
			// Keys and aliases pair up by position and blank keys are skipped; a repeated key
			// makes Add throw, which ReadNode records in Comment.
			for(int i=0; i<vs2.Length; ++i) if(!vs2[i].empty(true)) AliasValues.Add(vs2[i], vs4[i]);
		}
	}
}

/*
 * Holds a list item whose children are other formats, and builds and checks nested message trees.
 * Add fills the list up to Length and sends any further item to the parent list. A variable list
 * keeps one template child. DuplicateChildren expands that template to a concrete count taken from
 * a received list or a required format, and the list becomes fixed. MakeXml, Encode, LogFormat and
 * the clone methods each recurse through Children. Value and IntValue report Length and ignore
 * assignment.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dalravik.Utils;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.SECSFlow.Core.Object;

/**
 * <p>項目Class</p>
 */
namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// 我們判斷是否fixedLength時，必須吃xml規格檔內的設定而不是實方資料，resp & table，所以要增加判斷
    /// </summary>
    [Serializable]
    public partial class ListFormat : Format
    {
		public const int TYPE = 0x00;
        public ListFormat()
        { }
        public ListFormat(int length)
            : this(length, string.Empty, true)
        { }

        public ListFormat(int length, string name)
            : this(length, name, true)
        { }

        public ListFormat(int length, string name, bool fixedLength)
        {
            Length = length;
            Name = name;
            IsFixedLength = fixedLength;            
        }

        public override XmlNode MakeXml(XmlDocument doc)
        {
            return MakeXml(doc, true);
        }

        /// <summary>
        /// The first index picks a direct child and the remaining indexes are resolved by that
        /// child, so (1, 0) returns child 0 of child 1.
        /// </summary>
        public override IFormat GetByIndex(params int[] indexes)
        {
            if (1 == indexes.Length)
            {
                return Children[indexes[0]];
            }
            int[] rest = new int[indexes.Length - 1];
            Array.Copy(indexes, 1, rest, 0, rest.Length);
            return Children[indexes[0]].GetByIndex(rest);
        }

        /// <summary>
        /// (TABLE) 今固定規格設定,會利用此方法，否則跨格式所Implement的方法不會動到。
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="includeAlias"></param>
        /// <returns></returns>
        public override XmlNode MakeXml(XmlDocument doc, bool includeAlias)
        {
            // For a variable list, the length attribute is overwritten with the current Length.
            // The first child node of the base output is then removed, and one node per child is
            // appended.
            XmlNode node = base.MakeXml(doc,includeAlias);
            if (!IsFixedLength)
            {
                node.Attributes[LENGTH].Value = Length.ToString();
            }
            node.RemoveChild(node.ChildNodes[0]);
            foreach (IFormat f in Children)
            {
                node.AppendChild((f as Format).MakeXml(doc, includeAlias));
            }
            return node;
        }

        public override bool IsListFormat
        {
            get { return true; }
        }
        public override int Type
        {
            get { return TYPE; }
        }
        public override string LogType
        {
            get { return "L"; }
        }
        /// <summary>
        /// 深層複製自己和底下的children
        /// </summary>
        /// <returns></returns>
        public override IFormat Duplicate()
        {
            // Each call bumps dupLoop and passes it to Clone2, so successive duplicates give their
            // children a new attach number.
            dupLoop++;
            IFormat result = base.Duplicate();
			
            result.Children = new List<IFormat>();
            foreach (IFormat f in Children)
            {
                IFormat child = (f as Format).Clone2(dupLoop);
                ((IFormatGroup)result).Add(child); 
            }
            return result;
        }
		internal override IFormat Clone2 (int attach)
		{
			// Copies the whole subtree; every descendant receives the same attach value.
			ListFormat fmt = (ListFormat)base.Clone2(attach);
            fmt.Children = new List<IFormat>();
            foreach (IFormat f in Children)
            {
                IFormat child = (f as Format).Clone2(attach);
                fmt.Add(child); 
            }
            return fmt;	
		}

        public override IFormat Clone(SFMessage msg)
        {
            IFormat result = base.Clone(msg);
            result.Children = new List<IFormat>(Children.Count);
            foreach (IFormat f in Children)
            {
                ((IFormatGroup)result).Add(f.Clone(msg));
            }
            return result;
        }

        /// <summary>
        /// A child is kept only while Length exceeds the child count; otherwise it goes to Parent,
        /// which must exist. Returning a new list child lets the next Add fill it. For L2 holding
        /// an L1, adding A fills the L1, and a further Add on the full L1 is passed up to the L2.
        /// </summary>
        public override IFormat Add(IFormat format)
        {
            base.Add(format);
            
            if (Length > Children.Count)
            {
                format.Parent = this;    
                Children.Add(format);
            }
            else
            {
                Assert.NotNull(Parent, "Must be ListFormat {0}'s Length:{1} >= Child:{2}",
                    Name, Length, Children.Count + 1);
                Parent.Add(format);
            }
            if (!format.IsListFormat) return this;
            return format;
        }
        /// <summary>
        /// 這個屬性不要用來xml的編碼,不允許設value
        /// </summary>
        public override string Value
        {
            // Always reports Length as text. The setter discards input, so assignments such as the
            // one in ReadNode have no effect here.
            get
            {
                return Length.ToString();
            }
            set
            {
                /** skip blank check */
            }
        }
        public override int IntValue
        {
            get 
            { 
                return Length; 
            }
            set 
            {
                /** skip blank check */

            }
        }

        /// <summary>
        /// A variable list of Length 3 named X gives "L 3V X"; a fixed one gives "L 3 X".
        /// </summary>
        public override string TreeString()
        {
            string n = Name.empty(false) ? string.Empty : Name;
            string v = IsFixedLength ? string.Empty : "V";
            return StringExt.format("{0} {1}{2} {3}", LogType, Length, v, n);
        }
        public override bool IsWellKnown(IFormat recdF)
        {
            if (!base.IsWellKnown(recdF)) return false;
            // A fixed list needs exactly as many received children as it holds.
            if (IsFixedLength)
            {
                if (Children.Count != recdF.Children.Count)
                {
                    Comment = "xxxxx List Count Not Equal";
                    return false;
                }
            }
            else
            {
                // A variable list rejects more received children than Length. Otherwise it expands
                // its template to the received count, so Visitor can compare the children one by
                // one. After this, the list itself is fixed.
                if (recdF.Children.Count > Length)
                {
                    recdF.Message.UnkCode = 11; //循環長度過長!!
                    Comment = "xxxxx Too Long Child";
                    return false;
                }
                DuplicateChildren(recdF.Children.Count);
            }
    
            return new Visitor().IsWellKnown(this, recdF);
        }
        /// <summary>
        /// Returns true, so the list's own value is never compared strictly; child counts are
        /// checked in IsWellKnown.
        /// </summary>
        protected override bool CheckStrictValue(IFormat recd)
        {
            return true;
        }
        internal override void CopyName(IFormat require)
        {
            base.CopyName(require);
            // Expanding first gives this list as many children as require, so the loop can pair
            // them by index.
            if (!IsFixedLength)
            {
                DuplicateChildren(require.Length);
            }
            for (int i = 0; i < Children.Count; i++)
            {
                (Children[i] as Format).CopyName(require.Children[i]);
            }
        }
        /// <summary>
        ///  Variable List
        /// </summary>
        /// <param name="count"></param>
        public override void DuplicateChildren(int count)
        {
            // Needs exactly one template child in a variable list. A count of 0 leaves an empty
            // fixed list of Length 0.
            Assert.IsTrue(count >= 0, "DuplicateChildren must count >= 0");
            Assert.IsFalse(IsFixedLength, "Only support List Variable");
            Assert.IsTrue(Children.Count.Equals(1), "List Variable has only one child");
            if (count.Equals(0))
            {
                Children.Clear();
                IsFixedLength = true;
                this.Length = 0;
                return;
            }
            IFormat first = Children[0].Clone(Message);
            Children.Clear();
            // Length must be set before the Adds: Add keeps a child only while Length exceeds the
            // child count, so an unchanged Length would send the clones to Parent. Each clone gets
            // its position as the attach value.
            IsFixedLength = true;
            Length = count;
            for (int i = 0; i < count; i++)
            {
                this.Add((first as Format).Clone2(i));
            }
        }

        public override string LogFormat()
        {
            // Child levels are set before logging, so nested lines use their depth.
            new Visitor().SetLevel(Level, Children);
            Ztring lst = Length * 20;
            lst.Add( base.LogFormat() );
            new Visitor().LogFormat(lst, Children);
            return lst;
        }
        public override int Level
        {
            get { return base.Level; }
            set
            {
                // Each direct child gets one level deeper, and list children pass this on in their
                // own setters.
                base.Level = value;
                foreach (IFormat f in Children)
                {
                    f.Level = this.Level + 1;
                }
            }
        }
        /**
         * 必須在ReadXml以及List的情形下才會進來
         */
        public override IFormat ReadNode(XmlNode node)
        {
            // Each XML child element creates a format named after the element. The format receives
            // this Message before reading its node and is then placed through Add, so the Length
            // rules apply.
            base.ReadNode(node);
            Value = string.Empty;
            foreach (XmlNode n in node.ChildNodes)
            {
                IFormat ch = FormatFactory.NewInstance(n.Name);
                ch.Message = this.Message;
                ch.ReadNode(n);
                Add(ch);
            }
            return this;
        }
        internal override void Encode(MemoryBuffer mb)
        {
            // The list is encoded as fixed, with its real child count. Arrays is sized to that
            // count before AppendLengthAndArrays, and the children are then encoded after the
            // header, in order.
            IsFixedLength = true;
            Length = Children.Count;
            Arrays = new byte[Length];
            AppendLengthAndArrays(mb);
            foreach (IFormat f in Children)
            {
                (f as Format).Encode(mb);
            }
        }
        internal override void Decode()
        {
            //NOTHING TO DO
        }

        /// <summary>
        /// Counter raised by each Duplicate call and used as the attach value for cloned children.
        /// </summary>
        private int dupLoop;
    }
}

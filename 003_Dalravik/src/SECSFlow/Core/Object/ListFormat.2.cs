/*
 * Represents a SECS list node whose Length is its child count. It builds, copies, checks and
 * encodes a tree of item formats. Children are attached through Add, which sends items beyond
 * Length up to the parent list, so a flat sequence of Adds fills nested lists in order. A
 * variable-length list holds one template child, which DuplicateChildren expands into a fixed list
 * of copies; IsWellKnown and CopyName do this to match a received or required list. Encode writes
 * the list header and then each child's encoding in order, and Level changes pass down to every
 * descendant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dalravik.Core.Calc;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;
using Dalravik.Data;

namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// List 类似于节点 
    /// List 的长度代表 孩子节点数量
    /// </summary>
    [Serializable]
    public class ListFormat : Format
    {
        public const int TYPE = 0;

        public ListFormat()
        {

        }

        /// <summary>
        /// 固定长度
        /// </summary>
        /// <param name="length"></param>
        public ListFormat(int length)
            : this(length, string.Empty, true)
        {

        }
        /// <summary>
        /// 固定长度
        /// </summary>
        /// <param name="length"></param>
        /// <param name="name"></param>
        public ListFormat(int length, string name)
            : this(length, name, true)
        {

        }
        /// <summary>
        /// 自定义是否可变长度
        /// </summary>
        /// <param name="length"></param>
        /// <param name="name"></param>
        /// <param name="fixedLength"></param>
        public ListFormat(int length, string name, bool fixedLength)
        {
            Length = length;
            Name = name;
            // A list that is not fixed-length is a template whose real count is settled later by
            // DuplicateChildren.
            IsFixedLength = fixedLength;
        }

        public override XmlNode MakeXml(XmlDocument doc)
        {
            return MakeXml(doc, true);
        }

        /// <summary>
        /// Indexes go one level down each step: (1, 0) returns child 0 of child 1. An index past
        /// the end throws from the list indexer.
        /// </summary>
        public override IFormat GetByIndex(params int[] indexes)
        {
            if (1 == indexes.Length)
                return Children[indexes[0]];

            var left = new int[indexes.Length - 1];
            Array.Copy(indexes, 1, left, 0, left.Length);
            return Children[indexes[0]].GetByIndex(left);
        }

        public override XmlNode MakeXml(XmlDocument doc, bool includeAlias)
        {
            // For a variable list, the LENGTH attribute is overwritten with the current Length.
            // The first child XML node is removed, and each child's own XML is appended in its
            // place.
            var Lnode = base.MakeXml(doc, includeAlias);

            //可变属性 保存实际值
            if (!IsFixedLength)
                Lnode.Attributes[LENGTH].Value = Length.ToString();

            //移除自动生成的值节点
            Lnode.RemoveChild(Lnode.ChildNodes[0]);

            //输出子成员
            foreach (IFormat f in Children)
            {
                var sf = f as Format;
                Lnode.AppendChild(sf.MakeXml(doc, includeAlias));
            }

            return Lnode;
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
        /// This counter goes up on each Duplicate call, and its value is passed to Clone2 for every
        /// child.
        /// </summary>
        int dupLoop = 0;
        /// <summary>
        /// 返回自身及所有子结构的复制
        /// </summary>
        /// <returns></returns>
        public override IFormat Duplicate()
        {
            dupLoop++;
            var newFormat = base.Duplicate();
            ((IFormatGroup)newFormat).Children = new List<IFormat>();
            foreach (Format format in Children)
            {
                // Children must all be Format instances, or the foreach cast throws.
                var child = format.Clone2(dupLoop);
                ((IFormatGroup)newFormat).Add(child);
            }

            return newFormat;
        }

        internal override IFormat Clone2(int attach)
        {
            // The copy gets a fresh child list so that it shares no children with this list, and
            // each child is copied in turn with the same attach value.
            var n = (ListFormat)base.Clone2(attach);
            n.Children = new List<IFormat>();
            foreach (Format format in Children)
            {
                var child = format.Clone2(attach);
                n.Add(child);
            }

            return n;
        }

        public override IFormat Clone(SFMessage msg)
        {
            // Children are cloned against the given message, and the list is presized to the
            // current count.
            var n = base.Clone(msg);
            n.Children = new List<IFormat>(Children.Count);
            foreach (var format in Children)
            {
                ((IFormatGroup)n).Add(format.Clone(msg));
            }

            return n;
        }

        public override IFormat Add(IFormat format)
        {
            base.Add(format);
            // While there is room below Length, the item becomes a child. Otherwise it is passed
            // to the parent, and a list without a parent fails the assert. For example, an L 2
            // that already holds two items sends a third to its parent.
            if (Length > Children.Count)
            {
                format.Parent = this;
                Children.Add(format);
            }
            else
            {
                Assert.NotNull(Parent, "Must be ListFormat {0}'s Length:{1} >= Child:{2}", Name, Length, Children.Count + 1);
                Parent.Add(format);
            }
            // Returning the added list lets the caller's next Add go into that new list, while a
            // plain item keeps the caller on this list.
            return (format.IsListFormat) ? (IFormat)format : (IFormat)this;
        }

        /// <summary>
        /// A list's value is its length; assignments to Value and IntValue are ignored.
        /// </summary>
        public override string Value
        {
            get { return Length.ToString(); }
            set { }
        }

        public override int IntValue
        {
            get { return Length; }
            set { }
        }

        public override string TreeString()
        {
            var name = Name.empty() ? string.Empty : Name;
            var flag = IsFixedLength ? string.Empty : "V";
            // For example, a variable list of length 3 named A gives "L 3V A".
            return "{0} {1}{2} {3}".format(LogType, Length, flag, name);
        }

        public override bool IsWellKnown(IFormat recdF)
        {
            // A fixed list needs exactly as many children as the received list.
            if (!base.IsWellKnown(recdF))
                return false;

            if (IsFixedLength)
            {
                //固定长度 必须两个格式的子元素数量必须一致
                if (Children.Count != recdF.Children.Count)
                {
                    Comment = "xxxxx List Count Not Equal";
                    return false;
                }
            }
            else
            {
                //实际接受的元素比定义的多 拒绝
                if (recdF.Children.Count > Length) {
                    // A variable list rejects a received list with more children than Length and
                    // sets UnkCode 11 on the received message. Otherwise it expands its template
                    // to the received count before the visitor compares the children one by one.
                    recdF.Message.UnkCode = 11;
                    Comment = "xxxxx Too Long Child";
                    return false;
                }

                //可变长度 成员必定全部复制至接受格式
                DuplicateChildren(recdF.Children.Count);
            }

            //遍历成员执行 IsWellKnown 验证
            return new Visitor().IsWellKnown(this, recdF);
        }

        /// <summary>
        /// ListFormat 不判断值
        /// </summary>
        /// <param name="recd"></param>
        /// <returns></returns>
        protected override bool CheckStrictValue(IFormat recd)
        {
            return true;
        }

        internal override void CopyName(IFormat require)
        {
            //接受格式定义的成员自身名称优先
            base.CopyName(require);

            //可变长度 复制对方成员至自身
            if (!IsFixedLength)
                DuplicateChildren(require.Length);

            //按照每个索引循环实施
            for (var i = 0; i < Children.Count; i++)
                (Children[i] as Format).CopyName(require.Children[i]);
        }

        /// <summary>
        /// 唯一可以操作 Children 的方法。不论 Children 是直接赋值或其自身引用，都可以实现复制。
        /// </summary>
        /// <param name="count"></param>
        public override void DuplicateChildren(int count)
        {
            // The preconditions are a variable list with exactly one template child and a count
            // that is not negative.
            Assert.IsTrue(count >= 0, "DuplicateChildren must count >= 0");
            Assert.IsFalse(IsFixedLength, "Only support List Variable");
            Assert.IsTrue(Children.Count.Equals(1), "List Variable has only one child");

            // A count of zero leaves an empty fixed list with Length 0.
            if (0.Equals(count))
            {
                Children.Clear();
                IsFixedLength = true;
                Length = 0;
                return;
            }

            // The template is cloned before the list is cleared. Length is set before the Adds so
            // that the room check in Add accepts all count copies; for count 3, the children come
            // from Clone2(0), Clone2(1) and Clone2(2).
            var child = Children[0].Clone(Message);
            Children.Clear();
            IsFixedLength = true;
            Length = count;
            for (var i = 0; i < count; i++)
                Add((child as Format).Clone2(i));
        }

        /// <summary>
        /// List 原始值格式化 处理关键字
        /// </summary>
        /// <returns></returns>
        public override string LogFormat()
        {
            // Child levels are set before formatting so that nested items are indented one level
            // deeper.
            new Visitor().SetLevel(Level, Children);
            var format = (Ztring)(Length * 20);
            format.Add(base.LogFormat());
            new Visitor().LogFormat(format, Children);
            return (string)format;
        }

        /// <summary>
        /// ListFormat 变化级别 同时影响子节点变化
        /// </summary>
        public override int Level
        {
            get { return base.Level; }
            set
            {
                // Each child's Level setter runs in turn, so nested lists pass the new depth on
                // down the whole tree.
                base.Level = value;
                foreach (var format in Children)
                    format.Level = Level + 1;
            }
        }

        public override IFormat ReadNode(XmlNode node)
        {
            base.ReadNode(node);
            Value = string.Empty;

            foreach (XmlNode n in node.ChildNodes)
            {
                // Each XML child element's name chooses the format type. The new format shares
                // this list's message and is attached through Add, which respects Length.
                var f = FormatFactory.NewInstance(n.Name);
                f.Message = Message;
                f.ReadNode(n);
                Add(f);
            }

            return this;
        }

        //以字串流方式 收发消。将把List 格式转换成 只有Length 值的 
        //L:3 V:ListFormat V
        //      LI4 i4
        //      LF f4
        internal override void Encode(Dalravik.Utils.MemoryBuffer mb)
        {
            // Encoding fixes the list at its actual child count. Arrays gets Length bytes before
            // AppendLengthAndArrays, and after the header only the children's own encodings are
            // written, in order.
            IsFixedLength = true;
            Length = Children.Count;
            this.Arrays = new byte[Length];
            AppendLengthAndArrays(mb);
            foreach (Format f in Children)
                f.Encode(mb);
        }

        /// <summary>
        /// A list has no value bytes of its own to turn into text.
        /// </summary>
        internal override void Decode()
        {
        }
    }
}

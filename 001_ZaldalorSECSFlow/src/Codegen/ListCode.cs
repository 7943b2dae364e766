/*
 * List item for code generation that builds its children from nested XML elements and renders them
 * recursively. ReadNode must run first, because it sets the name, length and fixed flag and
 * creates one child per element through CodeFactory. For a list that is not fixed, LogFormat and
 * TreeString then call DuplicateChildren with Length before they walk Children.
 */
using Dalravik.SECSFlow.Core.Object;
using System;
using System.Xml;

namespace Zaldalor.SECSFlow.Codegen
{
    public class ListCode : ListFormat
    {
        public override IFormat ReadNode(XmlNode node)
        {
            // The name, length and fixed attributes are required: a missing one throws, and a
            // non-numeric length or a non-boolean fixed value fails to parse.
            Name = node.Attributes["name"].Value;
            Value = (node.InnerText == null) ? "" : node.InnerText;
            Length = int.Parse(node.Attributes["length"].Value);
            IsFixedLength = bool.Parse(node.Attributes["fixed"].Value);

            foreach (XmlNode childNode in node.ChildNodes)
            {
                IFormat ft = CodeFactory.NewInstance(childNode.Name);
                // The child gets this list's message before its own ReadNode runs, so nested lists
                // pass the same message further down.
                ft.Message = Message;
                ft.ReadNode(childNode);
                Add(ft);
            }
            return this;
        }

        public override string LogFormat()
        {
            string ret = string.Empty;
            ret = (Name.Length > 0) ? string.Format("msg[\"{0}\"]{1}", Name, Environment.NewLine) : string.Empty;

            // A list that is not fixed calls DuplicateChildren with Length every time it is
            // rendered, and TreeString makes the same call.
            if (IsFixedLength == false)
                DuplicateChildren(Length);

            for (int idx = 0; idx < Children.Count; idx++)
            {
                ret = ret + Children[idx].LogFormat() + Environment.NewLine;
            }
            return ret;
        }

        public override string TreeString()
        {
            string ret = string.Empty;

            // A list that is not fixed first emits its own DuplicateChildren(x) line, followed by
            // its children's tree text. A fixed list adds nothing of its own.
            ret = IsFixedLength ? "" : string.Format("msg[\"{0}\"].DuplicateChildren(x)", Name) + Environment.NewLine;

            if (IsFixedLength == false)
                DuplicateChildren(Length);

            foreach (Format node in Children)
            {
                ret += node.TreeString();
            }
            return ret;
        }
    }
}

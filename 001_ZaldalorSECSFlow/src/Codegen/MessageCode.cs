/*
 * Root of a message parsed from XML. ReadNode uses the element name as the message name and builds
 * one typed child per element, each pointing back to this message. LogFormat joins the children's
 * log text, and ToString places their tree text between two 100-dash rules.
 */
using Dalravik.SECSFlow.Core.Object;
using System.Xml;

namespace Zaldalor.SECSFlow.Codegen
{
    public class MessageCode : SFMessage
    {
        private const string USE_LONG_IDX = "longidx";

        public string LogFormat()
        {
            string ret = string.Empty;

            foreach (IFormat format in Children)
            {
                ret += format.LogFormat();
            }
            return ret;
        }

        public void ReadNode(XmlNode node)
        {
            Name = node.Name;
            foreach (XmlNode childNode in node.ChildNodes)
            {
                IFormat ft = CodeFactory.NewInstance(childNode.Name);
                ft.Message = this;
                ft.ReadNode(childNode);
                Add(ft);
            }
        }

        public override string ToString()
        {
            string ret = string.Empty;
            ret += "".PadRight(100, '-') + System.Environment.NewLine;
            foreach (Format format in Children)
            {
                ret += format.TreeString();
            }
            // After the closing rule come three line breaks, which leave two blank lines before
            // the next message's text.
            ret += "".PadRight(100, '-') + System.Environment.NewLine + System.Environment.NewLine + System.Environment.NewLine;
            return ret;
        }
    }
}

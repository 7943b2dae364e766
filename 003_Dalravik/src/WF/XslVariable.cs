/*
 * A variable holder for the XPath context: evaluating it returns the stored Value unchanged, and
 * it is described to XPath as a local variable of any type.
 */
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Dalravik.WF
{
    public class XslVariable : IXsltContextVariable
    {
        public object Value { get; set; }

        public bool IsLocal { get => true; }
        public bool IsParam { get => false; }
        public XPathResultType VariableType { get => XPathResultType.Any; }

        public object Evaluate(XsltContext xsltContext)
        {
            return Value;
        }
    }
}

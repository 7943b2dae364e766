/*
 * Expression is an activity that collects the text of its "function" children and evaluates each
 * as an XPath expression through the visitor. A function's value attribute wins when it is present
 * and not empty by empty(true); otherwise the node's text is used. Functions is rebuilt on each
 * visit. When Skip is set, the start and end callbacks still fire but nothing is evaluated. The
 * evaluation results are discarded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dalravik.LINQ;

namespace Dalravik.WF.Activity
{
	public class Expression : BaseActivity
	{
		internal const string NODE_NAME = "expression";
		private const string NODE_FUNCTION = "function";
		private const string ATTR_VALUE = "value";
		
		public List<string> Functions { get; private set; } = new List<string>();

		public override void AcceptNode(ActivityVisitor visitor)
		{
			Functions = Element
			            .getChildNodes()
			            .Where(x => x.Name.Equals(NODE_FUNCTION))
			            .Select(FunctionValueOf)
			            .ToList();

			visitor.OnStarted(this);
			if (!Skip)
			{
				Functions.ForEach(x => visitor.evalExpression(x));
			}
			visitor.OnEnded(this);
		}
        
		private string FunctionValueOf(XmlNode node)
		{
			return node.attrExist(ATTR_VALUE) && !node.attrValue(ATTR_VALUE).empty(true) ? node.attrValue(ATTR_VALUE) : node.nodeValue();
		}

		public override string ToString() => base.ToString() + " " + Functions.logOf();
	}
}

/*
 * Visits an otherwise XML element. It calls OnStarted, then wraps each invoke, expression, switch,
 * sequence or invokeWF child in its activity type and visits it recursively in document order,
 * then calls OnEnded. The names are compared case-sensitively, and any other child, including text
 * nodes, is skipped.
 */
using System;
using System.Xml;

namespace Dalravik.WF.Activity
{
	public class Otherwise : BaseActivity
	{
		internal const string NODE_NAME = "otherwise";
		public override void AcceptNode(ActivityVisitor visitor)
		{
			visitor.OnStarted(this);

			foreach (XmlNode child in this.Element.ChildNodes)
			{
				if (child.Name.Equals("invoke"))
					new Invoke { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("expression"))
					new Expression { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("switch"))
					new Switch { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("sequence"))
					new Sequence { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("invokeWF"))
					new InvokeWF { Element = child }.AcceptNode(visitor);
			}

			visitor.OnEnded(this);
		}
	}
}

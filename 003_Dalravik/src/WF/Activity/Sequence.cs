/*
 * Runs the steps of a sequence in document order: receive, expression, invoke, switch, invokeWF
 * and nested sequences. Each step is built fresh from its node and shares the visitor; other nodes
 * are ignored.
 */
using System.Xml;
using Dalravik;
using Dalravik.LINQ;
namespace Dalravik.WF.Activity
{
	public class Sequence : BaseActivity
	{
		internal const string NODE_NAME	= "sequence";

		public override void AcceptNode(ActivityVisitor visitor)
		{
			visitor.OnStarted(this);

			foreach (XmlNode node in base.Element.ChildNodes) {
				if (node.Name.Equals(Receive.NODE_NAME)) {
					new Receive { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(Expression.NODE_NAME)) {
					new Expression { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(Invoke.NODE_NAME)) {
					new Invoke { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(Switch.NODE_NAME)) {
					new Switch { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(NODE_NAME)) {
					new Sequence { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(InvokeWF.NODE_NAME)) {
					new InvokeWF { Element = node }.AcceptNode(visitor);
				}
			}
			visitor.OnEnded(this);
		}
	}
}

/*
 * Case is a workflow activity for a "case" element. It walks the element's direct children in
 * document order, builds an invoke, expression, switch, sequence or invokeWF activity for each
 * matching name, and visits it with the same visitor between the start and end callbacks. Other
 * children are skipped. AcceptNode does not read Condition; Condition only shows up in ToString.
 */
using System.Xml;

namespace Dalravik.WF.Activity
{
	public class Case : BaseActivity
	{
		internal const string NODE_NAME = "case";
		internal const string ATTR_CONDITION = "condition";
		
		public string Condition { get; internal set; }
		
		public override void AcceptNode(ActivityVisitor visitor)
		{
			visitor.OnStarted(this);
			foreach (XmlNode childNode in Element.ChildNodes)
			{
				if (childNode.Name.Equals(Invoke.NODE_NAME))
				{
					new Invoke {Element = childNode}.AcceptNode(visitor);
				}
				else if (childNode.Name.Equals(Expression.NODE_NAME))
				{
					new Expression {Element = childNode}.AcceptNode(visitor);
				}
				else if (childNode.Name.Equals(Switch.NODE_NAME))
				{
					new Switch {Element = childNode}.AcceptNode(visitor);
				}
				else if (childNode.Name.Equals(Sequence.NODE_NAME))
				{
					new Sequence {Element = childNode}.AcceptNode(visitor);
				}
				else if (childNode.Name.Equals(InvokeWF.NODE_NAME))
				{
					new InvokeWF {Element = childNode}.AcceptNode(visitor);
				}
			}
			visitor.OnEnded(this);
		}

		public override string ToString() => base.ToString() + " " + Condition;
	}
}

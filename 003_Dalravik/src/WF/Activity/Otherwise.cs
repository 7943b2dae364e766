/*
 * Runs the fallback branch of a switch: its invoke, expression, switch, sequence and invokeWF
 * children execute in document order between OnStarted and OnEnded.
 */
using System.Xml;
namespace Dalravik.WF.Activity
{
	public class Otherwise : BaseActivity
	{
		internal const string NODE_NAME = "otherwise";

		public override void AcceptNode(ActivityVisitor visitor)
		{
			visitor.OnStarted(this);

			// Any other node, including receive, text and comments, is passed over silently.
			foreach (XmlNode node in base.Element.ChildNodes) {
				if (node.Name.Equals(Invoke.NODE_NAME)) {
					new Invoke { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(Expression.NODE_NAME)) {
					new Expression { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(Switch.NODE_NAME)) {
					new Switch { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(Sequence.NODE_NAME)) {
					new Sequence { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(InvokeWF.NODE_NAME)) {
					new InvokeWF { Element = node }.AcceptNode(visitor);
				}
			}
			visitor.OnEnded(this);
		}
	}
}

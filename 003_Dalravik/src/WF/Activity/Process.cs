/*
 * Runs a workflow root. Its variables and sequence children execute in document order and other
 * nodes are ignored; IsFirst stays true unless InvokeWF starts it as a nested run.
 */
using System.Xml;
namespace Dalravik.WF.Activity
{
	public class Process : BaseActivity
	{
		public bool IsFirst	{ get; internal set; } = true;

		public override void AcceptNode(ActivityVisitor visitor)
		{
			visitor.OnStarted(this);

			foreach (XmlNode node in base.Element.ChildNodes) {
				if (node.Name.Equals(Variables.NODE_NAME)) {
					new Variables { Element = node }.AcceptNode(visitor);
				} else if (node.Name.Equals(Sequence.NODE_NAME)) {
					new Sequence { Element = node }.AcceptNode(visitor);
				}
			}
			visitor.OnEnded(this);
		}
	}
}

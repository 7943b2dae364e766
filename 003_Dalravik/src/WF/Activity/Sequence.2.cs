using System;
using System.Xml;

namespace Dalravik.WF.Activity
{
	/// <summary>
	/// This BaseActivity is all for the sequence activity, and only sequecen activity. A sequence is a scope, 
	/// but a scope is not a process. a process just a special kind of sequence.
	/// </summary>
	public class Sequence : BaseActivity
	{
		#region Method

		internal const string NODE_NAME = "sequence";

		public override void AcceptNode(ActivityVisitor visitor)
		{
			visitor.OnStarted(this);

			// Children are visited in document order, which is the execution order the visitor
			// observes.
			foreach (XmlNode child in this.Element.ChildNodes)
			{
				// Unlike otherwise, a sequence also accepts receive; unknown element names are
				// ignored rather than rejected.
				if (child.Name.Equals("receive"))
					new Receive { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("expression"))
					new Expression { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("invoke"))
					new Invoke { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("switch"))
					new Switch { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals(Sequence.NODE_NAME))
					new Sequence { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("invokeWF"))
					new InvokeWF { Element = child }.AcceptNode(visitor);
			}

			visitor.OnEnded(this);
		}
		#endregion
	}
}

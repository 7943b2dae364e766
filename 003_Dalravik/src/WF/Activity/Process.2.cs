using System;
using System.Xml;

namespace Dalravik.WF.Activity
{
	/// <summary>
	/// This BaseActivity is all for the process(not sequence) activity, but, 
	/// process == sequence is the business logical view.
	/// </summary>
	public class Process : BaseActivity
	{
		#region Property
		public bool IsFirst { get; internal set; } = true;
		#endregion

		#region Method
		public override void AcceptNode(ActivityVisitor visitor)
		{
			visitor.OnStarted(this);

			// Only variables and sequence are taken at process level; each is visited in document
			// order, so variables placed after a sequence are seen after it.
			foreach (XmlNode child in this.Element.ChildNodes)
			{
				if (child.Name.Equals("variables"))
					new Variables { Element = child }.AcceptNode(visitor);
				else if (child.Name.Equals("sequence"))
					new Sequence { Element = child }.AcceptNode(visitor);
			}

			visitor.OnEnded(this);
		}
		#endregion
	}
}

/*
 * Copies the arguments handed over by InvokeWF into the named input variables by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalravik;
using Dalravik.LINQ;
namespace Dalravik.WF.Activity
{
	public class Receive : BaseActivity
	{
		internal const string NODE_NAME	= "receive";

		public List<string> VariableNames { get; private set; } = new List<string>();

		public override void AcceptNode(ActivityVisitor visitor)
		{
			VariableNames = this.Element.getChildNodes().Where(x => x.Name.Equals(NODE_INPUT)).Select(x => x.getAttrOfVariable()).ToList();
			visitor.OnStarted(this);
			VariableNames.each((x, idx) =>
			{
				// The n-th input takes ReceiveArgs[n]: inputs x and y with arguments [5, "a"] set
				// x to 5 and y to "a".
				visitor.SetValue(x, visitor.ReceiveArgs[idx]);
			});
			visitor.OnEnded(this);
		}

		public override string ToString() { return base.ToString() + " " + VariableNames.logOf(","); }
	}
}

/*
 * Variables declares workflow variables: each "variable" child's name attribute is added to the
 * visitor's XslVariables with a null value and without overwrite, so a variable that already
 * exists keeps its value.
 */
using System.Collections.Generic;
using System.Linq;
using Dalravik.LINQ;

namespace Dalravik.WF.Activity
{
	public class Variables : BaseActivity
	{
		internal const string NODE_NAME = "variables";
		private const string NODE_VARIABLE = "variable";

		public List<string> VariableNames { get; private set; } = new List<string>();

		public override void AcceptNode(ActivityVisitor visitor)
		{
			VariableNames = Element
			                .getChildNodes()
			                .Where(x => x.Name.Equals(NODE_VARIABLE))
			                .Select(x => x.getAttrOfName()).ToList();
			visitor.OnStarted(this);
			VariableNames.ForEach(x => visitor.XslVariables.set(x, null, false));
			visitor.OnEnded(this);
		}
		
		public override string ToString() => base.ToString() + " " + VariableNames.logOf();
	}
}

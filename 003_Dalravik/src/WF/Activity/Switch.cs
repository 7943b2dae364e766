/*
 * Chooses one branch. Case children are tested in order and the first whose condition evaluates to
 * true runs; otherwise the first otherwise child runs, wherever it sits.
 */
using System.Xml;
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Utils;
namespace Dalravik.WF.Activity
{
	public class Switch : BaseActivity
	{
		internal const string NODE_NAME	= "switch";

		public override void AcceptNode(ActivityVisitor visitor)
		{
			visitor.OnStarted(this);

			var lstCaseNodes	= base.Element.ChildNodes;
			foreach (XmlNode caseNode in lstCaseNodes) {
				if (caseNode.Name.Equals(Case.NODE_NAME)) {
					var cond		= caseNode.attrValue(Case.ATTR_CONDITION);
                    var evalRet = visitor.evalExpression(cond);
					// Only a boxed bool true counts, not a string "true" or 1, and later cases are
					// not evaluated.
					if (true.Equals(evalRet)) {
						new Case {Element = caseNode, Condition = cond}.AcceptNode(visitor);
						visitor.OnEnded(this);
						return;
					}
				}
			}
			foreach (XmlNode node in lstCaseNodes) {
				if (node.Name.Equals(Otherwise.NODE_NAME)) {
					new Otherwise { Element = node }.AcceptNode(visitor);
					visitor.OnEnded(this);
					return;
				}
			}

			visitor.OnEnded(this);
		}
	}
}

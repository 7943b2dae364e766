/*
 * Calls one method on a Spring object for a workflow step. The node names the object, the
 * operation and the input and output variables. The visitor supplies the argument values and
 * stores the result.
 */
using System.Collections.Generic;
using System.Linq;
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Utils;
namespace Dalravik.WF.Activity
{
	public class Invoke : BaseActivity
	{
		internal const string NODE_NAME = "invoke";
		const string NODE_OUTPUT = "output";
		const string ATTR_OPERATION = "operation";

		public List<string> InVariableNames { get; private set; } = new List<string>();
		public string ObjectID { get; private set; }
		public string MethodName { get; private set; }
		public string OutVariableName { get; private set; }

		public override void AcceptNode(ActivityVisitor visitor)
		{
			ObjectID = Element.getAttrOfPartnerLink();
			MethodName = Element.attrValue(ATTR_OPERATION);
			InVariableNames = Element.getChildNodes().Where(x => x.Name.Equals(NODE_INPUT)).Select(x => x.getAttrOfVariable()).ToList();
			OutVariableName = Element.getChildNodes().FirstOrDefault(x => x.Name.Equals(NODE_OUTPUT))?.getAttrOfVariable() ?? string.Empty;
			visitor.OnStarted(this);
			// OnStarted and OnEnded fire even for skipped steps; only the call is left out.
			if (!Skip) {
				// Arguments follow input order: inputs a and b with operation Add call Add(a, b),
				// and an output named sum receives the return value.
				var args = InVariableNames.Select(x => visitor.GetValue(x)).ToArray();
				var obj = visitor.ApplicationContext.GetObject(ObjectID);
				if (obj is IMethod method) {
					var ret = method.call(MethodName, args);
					if (!OutVariableName.empty()) {
						visitor.SetValue(OutVariableName, ret);
					}
				} else {
					// Objects that do not implement IMethod fail the assertion with the object id
					// and its type.
					false.assertTrue($"Use {nameof(IMethod)} interface {nameof(ObjectID)}='{ObjectID}' Type={obj?.GetType()}");
				}
			}
			visitor.OnEnded(this);
		}

		public override string ToString() { return base.ToString() + " " + MethodName + ":" + InVariableNames.logOf(","); }
	}
}

/*
 * Declares the workflow's variables: the name attribute of each variable child is registered in
 * the visitor with a null value. Overwrite is false, so a variable that already exists keeps its
 * value. Declaration happens whether or not the activity is skipped.
 */
using System.Collections.Generic;
using Dalravik.LINQ;
using System.Linq;
using static Dalravik.WF.LINQ;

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
               .Select(x=> x.getAttrOfName())
               .ToList();

            visitor.OnStarted(this);
            
            VariableNames.ForEach(x=> visitor.XslVariables.set(x, null, false));

            visitor.OnEnded(this);
        }

        public override string ToString()
        {
            return base.ToString() + " " + VariableNames.logOf(",");
        }
    }
}

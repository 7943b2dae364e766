/*
 * Workflow step that copies the visitor's ReceiveArgs into variables named by the element's input
 * children.
 */
using System;
using Dalravik.LINQ;
using System.Linq;
using System.Collections.Generic;

namespace Dalravik.WF.Activity
{
    public class Receive : BaseActivity
    {
        internal const string NODE_NAME = "receive";
        public List<string> VariableNames { get; private set; } = new List<string>();

        public override void AcceptNode(ActivityVisitor visitor)
        {
            VariableNames = Element.getChildNodes().Where(x => x.Name.Equals(NODE_INPUT)).
                Select(x => x.getAttrOfVariable()).ToList();

            visitor.OnStarted(this);

            // Pairs names and arguments by position; inputs a and b with arguments [5, 7] set a to
            // 5 and b to 7.
            VariableNames.each((x, idx) => visitor.SetValue(x,visitor.ReceiveArgs[idx]));

            visitor.OnEnded(this);
        }

        public override string ToString()
        {
            return base.ToString()+" " + VariableNames.logOf();
        }
    }
}

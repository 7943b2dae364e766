/*
 * Workflow branch that evaluates each case child's condition in document order and runs the first
 * one that yields true as a Case. If none matches, it runs the first otherwise child; with no
 * otherwise, it runs nothing. OnEnded is reported once on each path.
 */
using Dalravik.Concurrent;
using Dalravik.LINQ;
using System;
using System.Xml;

namespace Dalravik.WF.Activity
{
    public class Switch : BaseActivity
    {
        internal const string NODE_NAME = "switch";
        public override void AcceptNode(ActivityVisitor visitor)
        {
            visitor.OnStarted(this);
            foreach (XmlNode x in Element.ChildNodes)
            {
                if (x.Name.Equals("case"))
                {
                    var condition = x.attrValue("condition");
                    var result = visitor.evalExpression(condition);
                    // Only a boolean true selects a case; a result such as the string "true" or
                    // the number 1 does not.
                    if(true.Equals(result))
                    {
                        new Case
                        {
                            Element = x,
                            Condition = condition
                        }.AcceptNode(visitor);
                        visitor.OnEnded(this);
                        return;
                    }
                }
            }

            // Reached only when no case matched; the otherwise child may sit anywhere among the
            // children.
            foreach (XmlNode x in Element.ChildNodes)
            {
                if (x.Name.Equals("otherwise"))
                {
                    new Otherwise
                    {
                        Element = x
                    }.AcceptNode(visitor);
                    visitor.OnEnded(this);
                    return;
                }
            }
            visitor.OnEnded(this);
        }
    }
}

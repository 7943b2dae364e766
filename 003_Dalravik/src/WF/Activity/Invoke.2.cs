/*
 * Workflow step that calls a named method on a Spring object. AcceptNode reads the partner link,
 * operation, ordered input variable names and an optional output variable from the element, then
 * reports the start. Unless skipped, it looks up the input values, resolves the object from the
 * visitor's context and calls the method through IMethod. It stores the result when an output is
 * named. The end is reported for a skipped step too.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Spring.Objects.Factory;
using Dalravik.LINQ;
using Dalravik.Concurrent;
using Dalravik.Utils;
using static Dalravik.LINQ.AssertExt;

namespace Dalravik.WF.Activity
{
    public class Invoke : BaseActivity
    {
        internal const string NODE_NAME = "invoke";
        const string NODE_OUTPUT = "output";
        const string ATTR_OPERATION = "operation";

        public string ObjectID { get; private set; }
        public string MethodName { get; private set; }
        public List<string> InVariableNames { get; private set; } = new List<string>();
        public string OutVariableName { get; private set; }

        public override void AcceptNode(ActivityVisitor visitor)
        {
            // Re-read on every AcceptNode call, so the properties reflect the latest run.
            ObjectID = Element.getAttrOfPartnerLink();
            MethodName = Element.attrValue(ATTR_OPERATION);
            InVariableNames = Element.getChildNodes().Where(x => x.Name.Equals(NODE_INPUT)).
                Select(x => x.getAttrOfVariable()).ToList();
            // With no output child the name is empty and the result is discarded.
            OutVariableName = Element.getChildNodes().FirstOrDefault(x => x.Name.Equals(NODE_OUTPUT))?.getAttrOfVariable() ?? string.Empty;

            visitor.OnStarted(this);

            if (!Skip)
            {
                // Values are passed in the order the input children appear.
                var invokeParameters = InVariableNames.Select(x => visitor.GetValue(x)).ToArray();
                var invokeObj = visitor.ApplicationContext.GetObject(ObjectID);

                if (invokeObj is IMethod method)
                {
                    var result = method.call(MethodName, invokeParameters);

                    if (!OutVariableName.empty()) visitor.SetValue(OutVariableName, result);
                }
                else
                    assertTrue(false, $"Use IMethod interface ObjectID='{ObjectID}' Type={invokeObj?.GetType()}");
            }
            visitor.OnEnded(this);
        }

        public override string ToString()
        {
            return $"{base.ToString()} {MethodName}:{InVariableNames.logOf()}";
        }
    }
}

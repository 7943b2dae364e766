/*
 * Walks a workflow's activities while acting as the XPath context for their expressions.
 * Activities report their start and end through OnStarted and OnEnded, which stamp the visitor
 * GUID and elapsed time and forward to the optional listener. Variables live in XslVariables and
 * are resolved by name, with dotted names reading nested properties. Every XPath function resolves
 * to this same object: ResolveFunction queues the lowercased name and Invoke consumes the oldest
 * one. Resolution and invocation therefore have to pair up one to one and in the same order.
 */
using Dalravik.Utils;
using static Dalravik.DalravikExt;
using Dalravik.LINQ;
using Dalravik.WF.Activity;
using Spring.Context;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Xsl;
using static Dalravik.WF.LINQ;
using System.Xml.XPath;

namespace Dalravik.WF
{
    public class ActivityVisitor : XsltContext, IXsltContextFunction
    {
        public IActivityListener    ActivityListner     { get; set; }
        internal IApplicationContext    ApplicationContext  { get; set; }

        internal BaseActivity Throwable { get; set; }

        internal void OnStarted(BaseActivity activity)
        {
            // Records the most recently started activity; BpelManager reports it as the source of
            // an error.
            Throwable = activity;
            activity.VisitorGUID = GUID;
            ActivityListner?.OnStart(activity, this);
        }

        internal void OnEnded(BaseActivity activity)
        {
            activity.Elapsed = System.DateTime.Now - activity.MadeTime;
            ActivityListner?.OnEnd(activity, this);
        }

        /// <summary>
        /// Does nothing here; a subclass must fill activity.Document before InvokeWF asserts on it.
        /// </summary>
        public virtual void LoadDocument( InvokeWF activity ) {}

        /// <summary>
        /// Called for any function that is not set or get; the default returns null.
        /// </summary>
        protected virtual object EvalCustomFunction(string functionName, object[] args)
        {
            return null;
        }

        public Dictionary<object, XslVariable> XslVariables { get; private set; } = new Dictionary<object, XslVariable>();
        public object GetValue(object variableName)
        {
            return XslVariables.get(variableName);
        }

        /// <summary>
        /// Returns the first variable whose value's runtime type is exactly T, so subtypes don't
        /// match. If none matches, it returns default(T), for example 0 for int.
        /// </summary>
        public T GetValue<T>()
        {
            var o = XslVariables.Values.FirstOrDefault(x => typeof(T).Equals(x.Value?.GetType()))?.Value;
            if (o == null) o = default(T);
            return (T)o;
        }

        public void SetValue(object variableName, object value )
        {
            XslVariables.set(variableName, value, true);
        }

        public int Minargs
        {
            get; set;
        }

        public int Maxargs
        {
            get; set;
        }

        public XPathResultType[] ArgTypes
        {
            get; set;
        }


        List<string> FuncNames { get; set; } = new List<string>();

        public XPathResultType ReturnType { get; set; } = XPathResultType.Any;

        public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            try
            {
                AssertExt.assertFalse(FuncNames.empty(), "IXsltContextFunction FunctionNames empty");

                // set(name, value) stores the value, overwriting any existing one, and returns
                // true to XPath.
                if (FuncNames.First().Equals("set"))
                {
                    SetValue(args[0], args[1]);
                    return true;
                }

                if (FuncNames.First().Equals("get")) return GetValue(args[0]);
                return EvalCustomFunction(FuncNames.First(), args);
            }
            finally
            {
                // Dequeues the name even when the call throws, so later calls stay paired with
                // their own names.
                FuncNames.RemoveAt(0);
            }
        }



        public List<object>     ReceiveArgs    { get; internal set; } = new List<object>();

        public sealed override bool Whitespace => true;
        public sealed override int CompareDocument(string baseUri, string nextbaseUri) => default;
        public sealed override bool PreserveWhitespace(XPathNavigator node) => true;

        public sealed override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] ArgTypes)
        {
            FuncNames.Add(name.ToLower());
            return this;
        }

        public sealed override IXsltContextVariable ResolveVariable(string prefix, string name)
        {
            // A name like "order.Customer" takes variable "order" and reads its Customer property;
            // the root variable must already exist.
            string[] arr = name.split(".");
            var token   =   arr[0];
            AssertExt.assertTrue( XslVariables.ContainsKey( token ), "Unk ResolveVariable:'{0}'", token );

            if ( arr.Length == 1 )
                return XslVariables[token];
            else 
                return new XslVariable { Value = GetValue(token).nestedPropGetValue( arr.Skip(1).ToArray() ) };
        }

        /// <summary>
        /// One hyphenless id per visitor, copied onto every activity it starts.
        /// </summary>
        public string   GUID { get; set; } = UUID.Hyphenless.make();


    }
}

/*
 * Base for workflow activities. Each is bound to an XML element that supplies its name and skip
 * flag, and subclasses implement AcceptNode to read the element and run against an
 * ActivityVisitor.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Dalravik.LINQ;

namespace Dalravik.WF.Activity
{
    public abstract class BaseActivity
    {
        public abstract void AcceptNode(ActivityVisitor visitor);

        /// <summary>
        /// Empty when there is no element or no name attribute.
        /// </summary>
        public string Name { get { return Element?.getAttrOfName() ?? string.Empty; } }
        public TimeSpan Elapsed { get; internal set; }
        public string VisitorGUID { get; internal set; }
        internal DateTime MadeTime { get; set; } = DateTime.Now;
        protected const string NODE_INPUT = "input";
        public XmlNode Element { get; set; }

        private const string ATTR_SKIP = "skip";
        /// <summary>
        /// False unless the element's skip attribute converts to true.
        /// </summary>
        public bool Skip  { get { return Element?.attrValue(ATTR_SKIP)?.boolOf() ?? false; } }

        [DebuggerStepThrough]
        public override string ToString() => $"{GetType().Name?.ToLower(),-10} {Name,-20} {VisitorGUID}";
    }
}

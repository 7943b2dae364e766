/*
 * Base of the workflow activities. Each one wraps one XML node in Element and runs itself in
 * AcceptNode against an ActivityVisitor, reading its name and skip flag from that node.
 */
using System;
using System.Xml;
using Dalravik;
using Dalravik.LINQ;
namespace Dalravik.WF.Activity
{
	public abstract class BaseActivity
	{
		internal	DateTime MadeTime { get; set; }	= DateTime.Now;
		public	TimeSpan Elapsed { get; internal set; }
		protected const string NODE_INPUT				= "input";
		const string	ATTR_SKIP							= "skip";

		public	string	Name { get { return this.Element?.getAttrOfName() ?? string.Empty; } }

		public	XmlNode	Element	{ get; set; }
		public	abstract void AcceptNode(ActivityVisitor visitor);
		public	string VisitorGUID { get; internal set; }
		/// <summary>
		/// False when there is no node or no skip attribute.
		/// </summary>
		public bool Skip { get { return this.Element?.attrValue(ATTR_SKIP)?.boolOf() ?? false; } }
		[System.Diagnostics.DebuggerStepThrough]
		public override string ToString() { return $"{this.GetType().Name?.ToLower(),-10} {this.Name,-20} {this.VisitorGUID}"; }
	}
}

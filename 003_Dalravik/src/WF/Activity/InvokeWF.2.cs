/*
 * Runs another workflow as a nested step. It collects the input variable names, asks the visitor
 * to load the target document through LoadDocument, and then runs that document's root as a
 * Process with IsFirst false. The current values of the named variables are passed to it as
 * ReceiveArgs. The default visitor loads nothing, so the assertion fails unless a subclass fills
 * Document.
 */
using System;
using System.Xml;
using Dalravik.LINQ;
using static Dalravik.WF.LINQ;
using System.Collections.Generic;
using System.Linq;
using Spring.Context;

namespace Dalravik.WF.Activity
{
    public class InvokeWF : BaseActivity
	{
		internal const string NODE_NAME				=	"invokeWF";
		public string PartnerLink					=> Element?.getAttrOfPartnerLink()??string.Empty;

		public List<string> InVariableNames { get; private set; } = new List<string>();
        public XmlDocument  Document        { get; set; } = new XmlDocument();

		public override void AcceptNode(ActivityVisitor visitor)
        {
			InVariableNames	=	Element.getChildNodes()
				.Where(	x => x.Name.Equals(	NODE_INPUT ) )
				.Select( x=> x.getAttrOfVariable() ).ToList();

			visitor.LoadDocument(this);
			AssertExt.assertNotNull( Document.DocumentElement, "invokeWF Document not set" );
			visitor.OnStarted(this);

			if ( !Skip )
			{
				visitor.ReceiveArgs = InVariableNames.Select( x=> visitor.GetValue(x)).ToList();
				( new Process() { Element = Document.DocumentElement, IsFirst = false }  ).AcceptNode(visitor);
			}

			visitor.OnEnded(this);
		}

		public override string ToString()
		{
			return base.ToString() + " " + PartnerLink;
		}
	}
}

/*
 * Runs another workflow document as a nested process. The visitor loads the document, the input
 * variables' values become ReceiveArgs, and a Process over its root shares this visitor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dalravik;
using Dalravik.LINQ;
namespace Dalravik.WF.Activity
{
	public class InvokeWF : BaseActivity
	{
		internal const string	NODE_NAME	= "invokeWF";

		public List<string> InVariableNames { get; private set; } = new List<string>();
		public string PartnerLink { get { return this.Element?.getAttrOfPartnerLink() ?? string.Empty; } }

		public XmlDocument Document { get; set;	} = new XmlDocument();

		public override void AcceptNode(ActivityVisitor visitor)
		{
			InVariableNames = this.Element.getChildNodes().Where(x => x.Name.Equals(NODE_INPUT)).Select(x => x.getAttrOfVariable()).ToList();
			visitor.LoadDocument(this);
			// A fresh XmlDocument has no root, so this fails unless LoadDocument filled Document;
			// loading happens even for skipped steps.
			this.Document.DocumentElement.assertNotNull("invokeWF Document not set");
			visitor.OnStarted(this);
			if (!Skip) {
				// A receive step in the nested process reads these values by position.
				visitor.ReceiveArgs = this.InVariableNames.Select(x => visitor.GetValue(x)).ToList();
				new Process {
					Element = this.Document.DocumentElement,
					IsFirst = false
				}.AcceptNode(visitor);
			}
			visitor.OnEnded(this);
		}

		public override string ToString() { return base.ToString() + " " + PartnerLink; }
	}
}

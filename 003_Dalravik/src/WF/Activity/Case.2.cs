/*
 * A case branch of a workflow document: it visits its child elements in document order, building
 * an activity object for each known element name. Elements with other names are passed over. Its
 * Condition is only shown in ToString and is not evaluated here.
 */
using System.Xml;

namespace Dalravik.WF.Activity
{
	public class Case : BaseActivity
	{
		internal const string NODE_NAME				=	"case";
		internal const string ATTR_CONDITION			=	"condition";

		public	string	Condition	{ get; internal set; }

		public override void AcceptNode(ActivityVisitor visitor)
		{
		    visitor.OnStarted(this);
			
			foreach ( XmlNode kid in Element.ChildNodes )
			{
				if ( kid.Name.Equals( "invoke" ) )
					( new Invoke(){ Element = kid }).AcceptNode(visitor);

				else if ( kid.Name.Equals( Expression.NODE_NAME ) )
					( new Expression(){ Element = kid } ).AcceptNode(visitor);

				else if ( kid.Name.Equals( "switch" ) )
					( new Switch(){ Element = kid } ).AcceptNode(visitor);

				else if ( kid.Name.Equals( "sequence" ) )
					( new Sequence(){ Element = kid } ).AcceptNode(visitor);

				else if ( kid.Name.Equals( InvokeWF.NODE_NAME ) )
					( new InvokeWF(){ Element = kid } ).AcceptNode(visitor);
			}
		    
            visitor.OnEnded(this);
		}

		public override string ToString()
		{
			return base.ToString() + " " + Condition;
		}
	}
}

/*
 * An expression activity: it reads the value attribute of each function child and, unless the
 * activity is skipped, evaluates each one in order as an XPath expression against the visitor's
 * variables and functions. The function list is filled before OnStarted, so listeners already see
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using Dalravik.LINQ;
using static Dalravik.WF.LINQ;

namespace Dalravik.WF.Activity
{
	public class Expression : BaseActivity
	{
		internal const string NODE_NAME				=	"expression";
		const string NODE_FUNCTION				=	"function";

		const string ATTR_VALUE					=	"value";

		public	List<string>	Functions	{ get; private set; } = new List<string>();

		public override void AcceptNode(ActivityVisitor visitor)
		{
			Functions	=	Element.getChildNodes()
						.Where( x => x.Name.Equals( NODE_FUNCTION ) )
						.Select( x => x.attrValue( ATTR_VALUE ) ).ToList();
			
			visitor.OnStarted(this);
			
			if ( !Skip )
				Functions.ForEach( x => visitor.evalExpression( x ) );

			visitor.OnEnded(this);
		}
		
		public override string ToString()
		{
			return base.ToString() + " " + Functions.logOf(",");
		}
	}
}

/*
 * Abstract base for expression visitors that build SQL text, carrying the command text, dialect
 * and collected arguments.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;

namespace Dalravik.SQL
{
  internal abstract class VisitorParent : ExpressionVisitor 
  {
    protected override Expression VisitMember(MemberExpression node)
    {
      return Visit(Expression.Equal(node, Expression.Constant(true)));
    }

    public Ztring Cmd { get; set; }
    public String Dialect { get; set; }
    public List<ArgValue> Args { get; set; }
    /// <summary>
    /// Derived from the argument count, so parameter numbering starts at zero and advances with
    /// each added argument.
    /// </summary>
    public int ParamNo { get { return Args.Count; } }
  }
}

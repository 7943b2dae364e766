/*
 * Walks a lambda body and records each equality as a member-name-to-value entry in Added; a bare
 * member becomes "= true", and a Not over an operand passing LinqExp.isXprop becomes "= false".
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;

namespace Dalravik.SQL
{
  internal class VisitorUpdate : ExpressionVisitor
  {
    protected override Expression VisitMember(MemberExpression node)
    {
      return Visit(Expression.Equal(node, Expression.Constant(true)));
    }

    protected override Expression VisitUnary(UnaryExpression node)
    {
      if (LinqExp.nodeTypeNot(node) && LinqExp.isXprop(node.Operand))
      {
        return Visit(Expression.Equal(node.Operand, Expression.Constant(false)));
      }
      return base.VisitUnary(node);
    }

    protected override Expression VisitBinary(BinaryExpression node)
    {
      if (LinqExp.nodeTypeEqual(node))
      {
        // Equality nodes are not descended into; a repeated name overwrites, so x.A == 1 && x.A ==
        // 2 leaves A mapped to 2.
        Added[LinqExp.getMemberName(node.Left)] = LinqExp.valueOf(node.Right);
        return node;
      }
      return base.VisitBinary(node);
    }

    public Dictionary<String,Object> Added { get; } = new Dictionary<String,Object>();
  }
}

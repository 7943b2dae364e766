using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Dalravik.SQL
{
  /// <summary>
  /// A Where lambda as SQL in Cmd: comparisons of x.Prop with values, joined by AND, OR and NOT;
  /// each value goes to Args as a parameter.
  /// </summary>
  internal class VisitorWhere : VisitorParent
  {
    static readonly Dictionary<ExpressionType, string> ops = new Dictionary<ExpressionType, string>
    {
      [ExpressionType.Equal] = "=", [ExpressionType.NotEqual] = "<>", [ExpressionType.LessThan] = "<",
      [ExpressionType.LessThanOrEqual] = "<=", [ExpressionType.GreaterThan] = ">", [ExpressionType.GreaterThanOrEqual] = ">=",
      [ExpressionType.AndAlso] = "AND", [ExpressionType.OrElse] = "OR",
    };

    protected override Expression VisitBinary(BinaryExpression node)
    {
      if (!ops.TryGetValue(node.NodeType, out var op)) throw new NotSupportedException($"Where: {node}");
      if (LinqExp.nodeTypeAndAlso(node) || LinqExp.nodeTypeOrElse(node))
      {
        Cmd.Add("(");
        Visit(node.Left);
        Cmd.Add($" {op} ");
        Visit(node.Right);
        Cmd.Add(")");
        return node;
      }
      var l = Operand(node.Left);
      var r = Operand(node.Right);
      // A null value compares by IS (NOT) NULL.
      if (l == null || r == null) Cmd.Add($"{l ?? r} IS {(LinqExp.nodeTypeEqual(node) ? "" : "NOT ")}NULL");
      else Cmd.Add($"{l} {op} {r}");
      return node;
    }

    protected override Expression VisitUnary(UnaryExpression node)
    {
      if (!LinqExp.nodeTypeNot(node)) return base.VisitUnary(node);
      Cmd.Add("NOT (");
      Visit(node.Operand);
      Cmd.Add(")");
      return node;
    }

    protected override Expression VisitMethodCall(MethodCallExpression node) => throw new NotSupportedException($"Where: {node}");

    /// <summary>
    /// x.Prop as its column, anything else as the parameter of its value; null for a null value.
    /// </summary>
    string Operand(Expression e)
    {
      while (LinqExp.nodeTypeConvert(e)) e = LinqExp.toUnary(e).Operand;
      if (LinqExp.isXprop(e)) return $"`{LinqExp.getMemberName(e)}`";
      var v = LinqExp.valueOf(e);
      if (v == null) return null;
      var a = new ArgValue(Dialect, ParamNo, v);
      Args.Add(a);
      return a.Name;
    }
  }
}

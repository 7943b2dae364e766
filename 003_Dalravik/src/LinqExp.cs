/*
 * Helpers for LINQ expression trees. They build simple lambdas: an equality predicate on a named
 * property, and a compiled property getter. They also take trees apart by unwrapping lambdas and
 * conversions to reach a member's name or type, or a node's runtime value. The remaining methods
 * are null-tolerant node-type tests and casts, plus element-type lookup for sequence-typed
 * expressions. The is* and nodeType* tests return false for null, so callers can chain them on
 * optional subtrees such as the owner of a static member.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik
{
    internal static class LinqExp
    {
        /// <summary>
        /// True when no predicate is given or its body is a constant, as in x =&gt; true, so
        /// callers can treat the filter as absent.
        /// </summary>
        public static bool isNullOrConst<T>(this Expression<Func<T, bool>> source)
            => source == null || source.Body.isConst();
        public static Expression<Func<T, bool>> BuildExpWhere<T>(string name, object value)
        {
            // The property is found by name in a cached per-type map, and its PropertyInfo is used
            // directly rather than looked up again by name.
            var pi = ReflectionExt.getCachedPropMapIC(typeof(T))[name];

            ParameterExpression param = Expression.Parameter(typeof(T), "x");
            var property = Expression.Property(param, pi);
            // The value is converted to the property type first because Expression.Equal throws
            // InvalidOperationException when the operand types have no equality operator in
            // common.
            var valueExp = Expression.Constant(DalravikExt.change(pi.PropertyType, value));
            return Expression.Lambda<Func<T, bool>>(Expression.Equal(property, valueExp), param);
        }
        internal static Func<T, TProp> BuildFuncProp<T, TProp>(string propName)
        {
            ParameterExpression param = Expression.Parameter(typeof(T), "x");
            // The getter is compiled on each call, so callers should keep the returned delegate;
            // Expression.Property throws ArgumentException when T has no property of that name.
            return Expression.Lambda<Func<T, TProp>>(Expression.Property(param, propName), param).Compile();
        }

        public static string debugView(this Expression exp)
        {
            // Reads Expression's non-public DebugView property through reflection, using binding
            // flags made from BindOpts.Private.
            return typeof(Expression).GetProperty("DebugView", DalravikExt.toBinding(BindOpts.Private))
                .GetValue(exp, null) as string;
        }

        public static string getMemberName(this Expression exp)
        {
            // Lambdas and unary nodes are unwrapped recursively, so x => (object)x.Id goes from
            // lambda to Convert to member and yields "Id".
            if (exp.isMember())
                return exp.toMember().Member.Name;
            if (exp.isLambda())
                return exp.toLambda().Body.getMemberName();
            if (exp.isUnary())
                return exp.toUnary().Operand.getMemberName();
            // A bare parameter, as in x => x, names no member and yields an empty string.
            if (exp.isParameter())
                return string.Empty;
            throw new Exception("getMemberName fail " + exp);
        }

        public static Type getMemberType(this Expression exp)
        {
            // For a member node this is the member's own type; a Convert around it is unwrapped,
            // so x => (object)x.Age gives the type of Age, not object.
            if (exp.isMember())
                return exp.Type;
            if (exp.isUnary())
                return exp.toUnary().Operand.getMemberType();
            if (exp.isLambda())
                return exp.toLambda().Body.getMemberType();
            throw new Exception("getMemberType fail " + exp);
        }
        public static IEnumerable<ParameterExpression> getParameters(this Expression exp)
            => exp.toLambda().Parameters;

        public static object valueOf(this Expression exp)
        {
            try
            {
                switch (exp.NodeType)
                {
                    case ExpressionType.Constant:
                        return exp.toConst().Value;
                    // Conversions are unwrapped, so the operand's value is returned without the
                    // conversion being applied.
                    case ExpressionType.Convert:
                    case ExpressionType.ConvertChecked:
                        return exp.toUnary().Operand.valueOf();
                    default:
                        // Any other node, such as a captured local in a closure, is wrapped in a
                        // parameterless lambda, then compiled and invoked to get its current
                        // value.
                        return Expression.Lambda(exp).Compile().DynamicInvoke();
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported as an AssertException that carries the node type and
                // expression text.
                throw new AssertException($"Expression ValueOf fail:{ex.Message},{exp.NodeType},{exp}");
            }
        }

        /// <summary>
        /// source is x.Prop
        /// </summary>
        public static bool isXprop(this Expression source)
            => source.nodeTypeMemberAccess() && source.toMember().Expression.nodeTypeParameter();

        static bool isParameter(this Expression exp) => exp is ParameterExpression;

        public static bool nodeTypeParameter(this Expression exp) => exp?.NodeType == ExpressionType.Parameter;

        public static bool isBinary(this Expression exp) => exp is BinaryExpression;

        public static bool isCall(this Expression exp) => exp is MethodCallExpression;

        public static MethodCallExpression toCall(this Expression exp)
        {
            // The check comes before the cast; toLambda, toUnary and toMember have no check and
            // return null on a mismatch.
            exp.isCall().assertTrue("Cast error, expect MethodCallExpression:{0}", exp);
            return exp as MethodCallExpression;
        }

        public static bool nodeTypeLambda(this Expression exp) => exp?.NodeType == ExpressionType.Lambda;

        static bool isLambda(this Expression exp) => exp is LambdaExpression;
        public static LambdaExpression toLambda(this Expression exp) => exp as LambdaExpression;

        public static bool isUnary(this Expression exp) => exp is UnaryExpression;

        public static UnaryExpression toUnary(this Expression exp) => exp as UnaryExpression;

        public static bool isMember(this Expression exp) => exp is MemberExpression;

        public static MemberExpression toMember(this Expression exp) => exp as MemberExpression;

        public static bool nodeTypeMemberAccess(this Expression exp) => exp?.NodeType == ExpressionType.MemberAccess;

        public static bool isConst(this Expression exp) => exp is ConstantExpression;

        public static ConstantExpression toConst(this Expression exp)
        {
            exp.isConst().assertTrue("Cast error, expect ConstantExpression:{0}", exp);
            return exp as ConstantExpression;
        }
        public static Type getElementType(this Expression source)
        {
            // int[] and List<int> both give int; a string or any non-sequence type is returned
            // unchanged.
            var seqType = source.Type;
            var ienum = FindIEnumerable(seqType);
            if (ienum == null)
            {
                return seqType;
            }
            return ienum.GetTypeInfo().GetGenericArguments()[0];
        }

        static Type FindIEnumerable(Type? seqType)
        {
            // Strings implement IEnumerable<char> but are treated here as scalars.
            if (seqType == null || seqType.isString())
            {
                return null;
            }
            if (seqType.GetTypeInfo().IsArray)
            {
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            }
            if (seqType.GetTypeInfo().IsGenericType)
            {
                var args = seqType.GetTypeInfo().GetGenericArguments();
                // Each type argument is tried as a candidate element type. Dictionary<K,V> fails
                // for both K and V, so it falls through to the interface search.
                foreach (var arg in args)
                {
                    var ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.GetTypeInfo().IsAssignableFrom(seqType))
                        return ienum;
                }
            }
            var interfaces = seqType.GetTypeInfo().GetInterfaces();
            if (interfaces?.Length != 0)
            {
                // The search recurses into each interface, so IEnumerable<KeyValuePair<K,V>> is
                // found for a dictionary; the first match wins.
                foreach (var tinf in interfaces)
                {
                    var ienum = FindIEnumerable(tinf);
                    if (ienum != null)
                        return ienum;
                }
            }
            // Base types are searched last, and the search stops at object.
            if (seqType.GetTypeInfo().BaseType is not null
                && seqType.GetTypeInfo().BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.GetTypeInfo().BaseType);
            }
            return null;
        }

        public static bool nodeTypeEqual(this Expression exp) => exp?.NodeType == ExpressionType.Equal;

        public static bool nodeTypeOrElse(this Expression exp) => exp?.NodeType == ExpressionType.OrElse;

        public static bool nodeTypeAndAlso(this Expression exp) => exp?.NodeType == ExpressionType.AndAlso;

        public static bool nodeTypeNot(this Expression exp) => exp?.NodeType == ExpressionType.Not;

        public static bool nodeTypeQuote(this Expression exp) => exp?.NodeType == ExpressionType.Quote;

        public static bool nodeTypeConvert(this Expression exp) => exp?.NodeType == ExpressionType.Convert;
    }
}

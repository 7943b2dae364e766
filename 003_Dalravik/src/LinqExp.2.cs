/*
 * Extension helpers over System.Linq.Expressions trees. They test and cast nodes, walk through
 * lambda and unary wrappers to reach a member, evaluate subexpressions to values, build equality
 * predicates and compiled property getters, and find a sequence's element type. The recursive
 * helpers peel Lambda, Unary or Convert layers until they reach a member, parameter or constant.
 * All methods are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik
{
    internal static class LinqExp
    {
        /// <summary>
        /// True for a null predicate or one whose body is a constant, such as x =&gt; true; x =&gt;
        /// x.Id == 1 gives false.
        /// </summary>
        public static bool isNullOrConst<T>(this Expression<Func<T, bool>> source)
        {
            return source == null || isConst(source.Body);
        }

        public static Expression<Func<T, bool>> BuildExpWhere<T>(string name, object value)
        {
            // Looks the property up by lowercased name, so "id" finds Id. Building the dictionary
            // throws if two public properties differ only by case, and the lookup throws if the
            // name is absent.
            var prop= ReflectionExt.getCachedPubProps(typeof(T)).ToDictionary(x=>x.Name.ToLower())[name.ToLower()];
            ParameterExpression item = Expression.Parameter(typeof(T), "x");
            MemberExpression member = Expression.Property(item, name);
            // The value is converted to the property's type first because Expression.Equal throws
            // when its two operand types differ.
            ConstantExpression constant = Expression.Constant(prop.PropertyType.change(value));
            BinaryExpression body = Expression.Equal(member, constant);
            return Expression.Lambda<Func<T, bool>>(body, new ParameterExpression[] { item });
        }

        /// <summary>
        /// Each call compiles a new delegate. TProp must match the property's type, or
        /// Expression.Lambda throws.
        /// </summary>
        internal static Func<T, TProp> BuildFuncProp<T, TProp>(string propName)
        {
            var p1 = Expression.Parameter(typeof(T), "x");
            var p1Props = Expression.Property(p1, propName);
            var p = Expression.Lambda<Func<T, TProp>>(p1Props, p1);
            var f = p.Compile();
            return f;
        }

        public static string debugView(this Expression exp)
        {
            // Reads the non-public DebugView property of Expression through reflection, with the
            // bindings from BindOpts.Private.
            var src = typeof(Expression).GetProperty("DebugView", BindOpts.Private.toBinding());
            var val = src.GetValue(exp, null) as string;
            return val;
        }

        /// <summary>
        /// Peels wrappers until a member is found. For x =&gt; (object)x.Age the path is Lambda,
        /// then Convert (a unary), then MemberAccess, giving "Age". A bare parameter (x =&gt; x)
        /// gives an empty string, and any other node throws.
        /// </summary>
        public static string getMemberName(this Expression exp)
        {
            if (isMember(exp))
                return toMember(exp).Member.Name;
            if (isLambda(exp))
                return getMemberName(toLambda(exp).Body);
            if (isUnary(exp))
                return getMemberName(toUnary(exp).Operand);

            if (isParameter(exp))
                return string.Empty;
            throw new Exception($"getMemberName fail {exp}");
        }

        /// <summary>
        /// Follows the same path as getMemberName but returns the member's type; unlike it, a bare
        /// parameter throws here.
        /// </summary>
        public static Type getMemberType(this Expression exp)
        {
            if (isMember(exp))
                return exp.Type;
            if (isUnary(exp))
                return getMemberType(toUnary(exp).Operand);
            if (isLambda(exp))
                return getMemberType(toLambda(exp).Body);
            throw new Exception($"getMemberType fail {exp}");
        }

        public static IEnumerable<ParameterExpression> getParameters(this Expression exp)
        {
            // toLambda yields null for a non-lambda node, so such input fails here with a
            // NullReferenceException.
            return toLambda(exp).Parameters;
        }

        public static object valueOf(this Expression exp)
        {
            try
            {
                // Constants return their value directly. A Convert is skipped, so the operand's
                // value comes back unconverted: a (long) cast over an int constant yields an int.
                switch (exp.NodeType)
                {
                    case ExpressionType.Constant:
                        return toConst(exp).Value;
                    case ExpressionType.Convert:
                    case ExpressionType.ConvertChecked:
                        return valueOf(toUnary(exp).Operand);
                    default:
                        // Anything else is wrapped in a parameterless lambda, compiled and
                        // invoked. This fails if the node refers to a lambda parameter, and such
                        // failures are rethrown below.
                        return Expression.Lambda(exp).Compile().DynamicInvoke();
                }
            }
            catch (Exception ex)
            {
                throw new AssertException($"Expression ValueOf fail:{ex.Message},{exp.NodeType},{exp}");
            }
        }

        public static bool isXprop(this Expression source)
        {
            // True for x.Prop where x is a parameter; x.A.B is false because its inner expression
            // is itself a member access.
            return source.nodeTypeMemberAccess() && toMember(source).Expression.nodeTypeParameter();
        }

        static bool isParameter(this Expression exp)
        {
            return exp is ParameterExpression;
        }

        public static bool nodeTypeParameter(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.Parameter;
        }

        public static bool isBinary(this Expression exp)
        {
            return exp is BinaryExpression;
        }

        public static bool isCall(this Expression exp)
        {
            return exp is MethodCallExpression;
        }

        public static MethodCallExpression toCall(this Expression exp)
        {
            // Unlike toLambda, toUnary and toMember, which return null on a mismatch, this cast is
            // asserted first.
            exp.isCall().assertTrue("Cast error, expect MethodCallExpression:{0}", exp);
            return exp as MethodCallExpression;
        }

        public static bool nodeTypeLambda(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.Lambda;
        }

        static bool isLambda(this Expression exp)
        {
            return exp is LambdaExpression;
        }

        public static LambdaExpression toLambda(this Expression exp)
        {
            return exp as LambdaExpression;
        }

        public static bool isUnary(this Expression exp)
        {
            return exp is UnaryExpression;
        }

        public static UnaryExpression toUnary(this Expression exp)
        {
            return exp as UnaryExpression;
        }

        public static bool isMember(this Expression exp)
        {
            return exp is MemberExpression;
        }

        public static MemberExpression toMember(this Expression exp)
        {
            return exp as MemberExpression;
        }

        public static bool nodeTypeMemberAccess(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.MemberAccess;
        }

        public static bool isConst(this Expression exp)
        {
            return exp is ConstantExpression;
        }

        public static ConstantExpression toConst(this Expression exp)
        {
            exp.isConst().assertTrue("Cast error, expect ConstantExpression:{0}", exp);
            return exp as ConstantExpression;
        }

        public static Type getElementType(this Expression source)
        {
            // For List<int> or int[] this gives int. A string, or a type with no IEnumerable<T>,
            // gives back its own type.
            var seqType = source.Type;
            var ienum = FindIEnumerable(seqType);
            if (ienum == null) return seqType;
            return ienum.GetTypeInfo().GetGenericArguments()[0];
        }

        /// <summary>
        /// The search order is: arrays, then the type's own generic arguments, then its interfaces
        /// recursively, then base types. For Dictionary&lt;string,int&gt; neither
        /// IEnumerable&lt;string&gt; nor IEnumerable&lt;int&gt; fits, so the interface walk finds
        /// IEnumerable&lt;KeyValuePair&lt;string,int&gt;&gt;. Strings are excluded so they are not
        /// treated as sequences of char.
        /// </summary>
        static Type FindIEnumerable(Type seqType)
        {
            if (seqType == null || seqType.isString())
                return null;
            var ti = seqType.GetTypeInfo();
            if (ti.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(ti.GetElementType());
            if (ti.IsGenericType)
            {
                foreach (var arg in ti.GetGenericArguments())
                {
                    var enumerable = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (enumerable.GetTypeInfo().IsAssignableFrom(seqType)) return enumerable;
                }
            }
            var interfaces = ti.GetInterfaces();
            if (interfaces?.Length > 0)
            {
                foreach (var it in interfaces)
                {
                    var enumerable = FindIEnumerable(it);
                    if (enumerable != null) return enumerable;
                }
            }
            if (ti.BaseType != null && ti.BaseType != typeof(object))
                return FindIEnumerable(ti.BaseType);
            return null;
        }

        /// <summary>
        /// These NodeType checks use ?., so a null expression gives false rather than throwing.
        /// </summary>
        public static bool nodeTypeEqual(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.Equal;
        }

        public static bool nodeTypeOrElse(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.OrElse;
        }

        public static bool nodeTypeAndAlso(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.AndAlso;
        }

        public static bool nodeTypeNot(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.Not;
        }

        public static bool nodeTypeQuote(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.Quote;
        }

        public static bool nodeTypeConvert(this Expression exp)
        {
            return exp?.NodeType == ExpressionType.Convert;
        }
    }
}

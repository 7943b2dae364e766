/*
 * Pulls the MethodInfo and the evaluated argument values out of a lambda whose body is a single
 * method call and returns them as a tuple.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Dalravik.LINQ {
    internal static class ExpressionExt {

        /// <summary>
        /// The call must be made on the lambda parameter itself. x =&gt; x.Run(5, name) yields Run
        /// and [5, current value of name], while static calls or calls on other objects throw
        /// ArgumentException.
        /// </summary>
        public static (MethodInfo method, object[] args)
            getMethodArgs<T>(this Expression<Action<T>> source) {

            if(source.Body is MethodCallExpression callExpr) {

                if (callExpr.Object is ParameterExpression p && p.Type == typeof(T) ) {

                    MethodInfo method = callExpr.Method;
                    object[] args =
                        callExpr.Arguments
                                .Select(a => EvalArg(a))
                                .ToArray();

                    return (method, args);
                }
            }

            throw new ArgumentException("Expression must be a method call on the lambda parameter of type T");
        }

        public static (object target, MethodInfo method, object[] args)
            getTargetMethodArgs(this Expression<Action> source) {

            if(source.Body is MethodCallExpression callExpr) {

                object target = EvalTarget(callExpr);

                MethodInfo method = callExpr.Method;
                object[] args = callExpr.Arguments
                                        .Select(a => EvalArg(a))
                                        .ToArray();

                return (target, method, args);
            }

            throw new ArgumentException("Expression must be a method call");
        }

        /// <summary>
        /// Constants are returned as they are. Any other argument is compiled into a parameterless
        /// lambda and run, so captured variables are read at the moment of this call.
        /// </summary>
        static object EvalArg(Expression expr) {

            if (expr is ConstantExpression c)
                return c.Value;

            var lambda = Expression.Lambda(expr);
            return lambda.Compile().DynamicInvoke();
        }

        static object EvalTarget(MethodCallExpression callExpr) {

            // A null Object means a static method, which gives a null target.
            if (callExpr.Object is null) return null;

            if (callExpr.Object is ConstantExpression c)
                return c.Value;

            var lambda = Expression.Lambda(callExpr.Object);
            return lambda.Compile().DynamicInvoke();
        }
    }
}

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Dalravik.LINQ
{
	/// <summary>
	/// Expression.Lambda 표현에 대한 확장 메소드
	/// </summary>
	internal static class ExpressionExt
	{
		/// <summary>
		/// expression lambda로 표현한 메서드를 가져옵니다.
		/// </summary>
		/// <typeparam name="T">target type</typeparam>
		/// <param name="source">Actor로 표현한 메서드 내용</param>
		/// <see cref="https://stackoverflow.com/a/1417465/7702329"/>
		/// <example>C#
		/// source.getMethodArgs&lt;StatisticsAdd&lt;StagedBuilding&gt;&gt;(
		///	(a) => a.add_update(it, Dalravik.Datetime.Instance.toElapsedMiliseconds(dt))
		/// );
		///		</example>
		/// <returns></returns>
		public static (MethodInfo methodInfo, object[] args) getMethodArgs<T>(this Expression<System.Action<T>> source)
		{
			// Only a direct method call is accepted as the body, and line 48 also requires it to
			// be an instance call on the lambda parameter itself. A static call or a call on any
			// other object throws.
			var call = source.Body as MethodCallExpression;
			if ( call?.Object is ParameterExpression pe && pe.Type == typeof(T) )
			{
				var method = call.Method;
				/// argument value imple
				var arr = call.Arguments.Select(a => EvalArg(a)).ToArray();
				return (method, arr);
			}
			else
				throw new ArgumentException("Expression must be a method call on the lambda parameter of type T");
		}

		/// <summary>
		/// expression lambda로 표현한 객체 및 메서드 정보를 가져옵니다.
		/// </summary>
		/// <typeparam name="T">target type</typeparam>
		/// <param name="source">Actor로 표현한 메서드 내용</param>
		/// <see cref="https://stackoverflow.com/a/1417465/7702329"/>
		/// <example>C#(Logger, IntializeServices)
		/// source.getTargetMethodArgs(
		///	(l) => l.Init(new LoggingGeneralOption(), ConfigList.Entries['debug'])
		/// );
		/// </example>
		/// <returns></returns>
		public static (object target, MethodInfo methodInfo, object[] args) getTargetMethodArgs(this Expression<System.Action> source)
		{
			// Unlike getMethodArgs, the lambda has no parameter, so the call may be on any
			// instance or be static.
			var callExpr = source.Body as MethodCallExpression;
			if ( callExpr != null )
			{
				/// Target assign
				var targetObj = EvalTarget(callExpr);
				/// MethodInfo
				var methodInfo = callExpr.Method;
				/// argument assgin
				var arr = callExpr.Arguments.Select(a => EvalArg(a)).ToArray();
				return (targetObj, methodInfo, arr);
			}
			else
				throw new ArgumentException("Expression must be a method call");
		}
		
		/// <summary>
		/// 호출 메서드 argument의 값을 설정합니다.
		/// </summary>
		/// <param name="expr"></param>
		/// <returns></returns>
		private static object EvalArg(Expression expr)
		{
			/// expression 내용 object로 출력
			if ( expr is ConstantExpression ce ) return ce.Value;
			/// evaluate some exp
			return Expression.Lambda(expr).Compile().DynamicInvoke();
		}

		/// <summary>
		/// 호출할 메서드의 instance 를 가져옵니다.
		/// </summary>
		/// <param name="callExpr"></param>
		/// <returns></returns>
		private static object EvalTarget(MethodCallExpression callExpr)
		{
			// A static method has no Object expression, so the target comes back as null.
			if ( callExpr.Object != null )
			{
				/// 계수가 비어있지 않음(object 값 설정 필요)
				if ( callExpr.Object is ConstantExpression ce ) return ce.Value;
				/// evaluate some exp
				else return Expression.Lambda(callExpr.Object).Compile().DynamicInvoke();
			}
			else
				/// 비어 있으면 static(null)
				return null;
		}
	}
}

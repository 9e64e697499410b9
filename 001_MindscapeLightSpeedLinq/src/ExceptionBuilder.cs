/*
 * Builds, but does not throw, the exceptions reported for LINQ features that cannot be translated.
 * Each method formats a resource message with the invariant culture, filling in a method name, an
 * operator type or an expression, and returns the exception so the caller can throw it.
 */
using System;
using System.Reflection;

namespace Mindscape.LightSpeed.Linq
{
	static class ExceptionBuilder
	{
		internal static Exception MethodNotSupported(MemberInfo method)
		{
			string message = StringUtils.FormatInvariant(Properties.Resources.UnsupportedMethod, method.Name);
			return new NotSupportedException(message);
		}

		internal static Exception MethodNotSupportedInComplexQuery(MemberInfo method)
		{
			string message = StringUtils.FormatInvariant(Properties.Resources.UnsupportedMethodInComplexQuery, method.Name);
			return new NotSupportedException(message);
		}

		internal static Exception OverloadNotSupported(MemberInfo method)
		{
			string message = StringUtils.FormatInvariant(Properties.Resources.UnsupportedMethodOverload, method.Name);
			return new NotSupportedException(message);
		}

		internal static Exception BinaryOperatorNotSupported(System.Linq.Expressions.ExpressionType operatorType)
		{
			string message = StringUtils.FormatInvariant(Properties.Resources.UnsupportedBinaryOperator, operatorType);
			return new NotSupportedException(message);
		}

		/// <summary>
		/// Returns an ArgumentException rather than a NotSupportedException, with argumentName as
		/// the offending parameter name.
		/// </summary>
		internal static ArgumentException ExpressionDoesNotRepresentChildCollection(System.Linq.Expressions.LambdaExpression expression, string argumentName)
		{
			string error = StringUtils.FormatInvariant(Properties.Resources.NotChildCollectionExpression, expression);
			return new ArgumentException(error, argumentName);
		}
	}
}

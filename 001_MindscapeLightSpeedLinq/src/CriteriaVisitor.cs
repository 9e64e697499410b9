/*
 * Rewrites LINQ expression trees so that a member which has a static lambda field named after it
 * (member name plus "Expression") is replaced by that lambda's body. The shared visitor finds the
 * lambda through a per-type cache built by reflection. It then visits the lambda itself, so
 * enriched members used inside it are expanded too. If the receiver is a member access, the
 * lambda's first parameter is replaced by that receiver. For method calls, the remaining lambda
 * parameters are then bound by position to the call's arguments. The type cache is shared across
 * threads and guarded by a lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq
{
	internal class CriteriaVisitor : ExpressionVisitor
	{
		/// <summary>
		/// The constructor is private, so Instance is the only CriteriaVisitor ever created.
		/// </summary>
		private CriteriaVisitor() { }

		public static readonly CriteriaVisitor Instance = new CriteriaVisitor();

		/// <summary>
		/// Looks up the member's lambda and runs it through this same visitor before returning it,
		/// which expands nested enriched members recursively; returns null when the declaring type
		/// has no matching field.
		/// </summary>
		private LambdaExpression GetTransformedExpression(MemberInfo member)
		{
			LambdaExpression memberExpression = EnrichmentModel.GetEnrichmentModel(member.DeclaringType).GetQueryExpression(member);
			if (memberExpression == null)
			{
				return null;
			}

			var visitedExpression = Visit(memberExpression);

			return visitedExpression as LambdaExpression;
		}

		protected override Expression VisitMemberAccess(MemberExpression member)
		{
			LambdaExpression memberExpression = GetTransformedExpression(member.Member);
			if (memberExpression != null)
			{
				// With a member-access receiver such as o.Customer in o.Customer.Total, the
				// lambda's first parameter becomes o.Customer; otherwise the body is returned with
				// its own parameter left in place.
				if (member.Expression.NodeType == ExpressionType.MemberAccess)
				{
					Expression replacedParameters = Substitute(memberExpression, member.Expression);
					return replacedParameters;
				}
				else
				{
					return memberExpression.Body;
				}
			}
			else
			{
				return base.VisitMemberAccess(member);
			}
		}

		protected override Expression VisitMethodCall(MethodCallExpression methodCall)
		{
			LambdaExpression methodCallExpression = GetTransformedExpression(methodCall.Method);
			if (methodCallExpression != null)
			{
				// Starts from the bare body and swaps in the receiver only when it is a member
				// access, mirroring VisitMemberAccess.
				Expression transformedMethodCall = methodCallExpression.Body;
				if (methodCall.Object.NodeType == ExpressionType.MemberAccess)
				{
					transformedMethodCall = Substitute(methodCallExpression, methodCall.Object);
				}

				// Parameter 0 of the lambda stands for the instance, so argument i is bound to
				// parameter i + 1; for example, a lambda (x, n) => ... called as c.M(5) maps n to
				// 5.
				var ev = new PartialEvalVisitor(methodCallExpression.Parameters, methodCall.Arguments);
				Expression evald = ev.Visit(transformedMethodCall);
				return evald;
			}
			else
			{
				return base.VisitMethodCall(methodCall);
			}
		}

		/// <summary>
		/// Matches parameters by name, not identity, so every parameter in the body sharing the
		/// first parameter's name is replaced with substitution.
		/// </summary>
		public static Expression Substitute(LambdaExpression lambda, Expression substitution)
		{
			var parSubVisitor = new ParameterSubstitutingVisitor(lambda.Parameters.First().Name, substitution);
			Expression unParamedbody = parSubVisitor.Visit(lambda.Body);
			return unParamedbody;
		}

		private class EnrichmentModel
		{
			/// <summary>
			/// One model per type, shared by all callers; every access goes through the lock in
			/// GetEnrichmentModel.
			/// </summary>
			private static readonly Dictionary<Type, EnrichmentModel> _models = new Dictionary<Type, EnrichmentModel>();

			/// <summary>
			/// Keys are MemberInfo and values are LambdaExpression; a missing key reads back as
			/// null.
			/// </summary>
			private readonly ListDictionary _queryableEnrichments = new ListDictionary();

			/// <summary>
			/// Builds and stores the model under the lock on first request, so reflection over a
			/// type runs once per type.
			/// </summary>
			public static EnrichmentModel GetEnrichmentModel(Type type)
			{
				EnrichmentModel model;
				lock (_models)
				{
					if (!_models.TryGetValue(type, out model))
					{
						model = new EnrichmentModel();
						model.MapQueryableEnrichments(type);
						_models[type] = model;
					}
				}

				return model;
			}

			/// <summary>
			/// Scans instance properties and methods, public and non-public; properties are mapped
			/// before methods.
			/// </summary>
			private void MapQueryableEnrichments(Type type)
			{
				var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				foreach (MemberInfo property in properties)
				{
					MapQueryableEnrichment(type, property);
				}

				var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				foreach (MemberInfo value in methods)
				{
					MapQueryableEnrichment(type, value);
				}
			}

			/// <summary>
			/// Property Total is paired with static field TotalExpression; overloads share a name,
			/// so each overload maps to the same field, and values that are not a LambdaExpression
			/// are skipped.
			/// </summary>
			private void MapQueryableEnrichment(Type type, MemberInfo member)
			{
				FieldInfo expressionField = type.GetField(member.Name + "Expression", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (expressionField != null)
				{
					var value = expressionField.GetValue(null) as LambdaExpression;
					if (value != null)
					{
						_queryableEnrichments[member] = value;
					}
				}
			}

			/// <summary>
			/// Returns null for a member without a stored lambda, which callers treat as "not
			/// enriched".
			/// </summary>
			public LambdaExpression GetQueryExpression(MemberInfo member)
			{
				return _queryableEnrichments[member] as LambdaExpression;
			}
		}

		/// <summary>
		/// Replaces each parameter that has a bound argument expression and leaves all other
		/// parameters unchanged.
		/// </summary>
		private class PartialEvalVisitor : ExpressionVisitor
		{
			private readonly ListDictionary _eval = new ListDictionary();

			/// <summary>
			/// Requires parameters to hold at least values.Count + 1 entries, because the first
			/// parameter is skipped.
			/// </summary>
			public PartialEvalVisitor(IList<ParameterExpression> parameters, IList<Expression> values)
			{
				for (int i = 0; i < values.Count; i++)
				{
					_eval[parameters[i + 1]] = values[i];
				}
			}

			protected override Expression VisitParameter(ParameterExpression parameter)
			{
				var sub = _eval[parameter] as Expression;
				return sub ?? parameter;
			}
		}

		/// <summary>
		/// Swaps every parameter carrying the given name for a fixed replacement expression.
		/// </summary>
		private class ParameterSubstitutingVisitor : ExpressionVisitor
		{
			private readonly string _parameterName;
			private readonly Expression _replacement;

			public ParameterSubstitutingVisitor(string parameterName, Expression replacement)
			{
				_parameterName = parameterName;
				_replacement = replacement;
			}

			protected override Expression VisitParameter(ParameterExpression parameter)
			{
				if (parameter.Name == _parameterName)
				{
					return _replacement;
				}

				return base.VisitParameter(parameter);
			}
		}
	}
}

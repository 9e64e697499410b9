using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Operators;
using Mindscape.LightSpeed.Linq.PredicateMethods;
using System.Diagnostics.CodeAnalysis;

namespace Mindscape.LightSpeed.Linq
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	internal static class TranslatableExpressions
	{
		/// <summary>
		/// A dictionary of MethodInfo.ToString() keys for methods that
		/// are translatable, with the value being a helper for the method.
		/// </summary>
		private static MemberDictionary<QueryMethodBase> _translatableMethods;

		/// <summary>
		/// A collection of non-function properties that
		/// are translatable, e.g. String.Length
		/// </summary>
		private static MemberDictionary<PredicatePropertyBase> _translatableProperties;

		/// <summary>
		/// A collection of operators that are translatable to SQL
		/// </summary>
		private static Dictionary<ExpressionType, BinaryOperatorBase> _translatableBinaryOperators;

		/// <summary>
		/// Simple cache of type names; avoids retrieving their members every time we're
		/// testing for translatability.
		/// </summary>
		private static Dictionary<string, bool> _typesWhosePropertiesRequireTranslation;

		/// <summary>
		/// A static constructor to initialize our sets of translatable methods
		/// and properties.
		/// </summary>
		static TranslatableExpressions()
		{
			RegisterTranslatableMethods();
			RegisterTranslatableProperties();
			RegisterTranslatableBinaryOperators();
		}

		/// <summary>
		/// Gets the helper that translates the supplied method into a query that can be sent to the database.
		/// </summary>
		/// <param name="method">The MethodInfo for the MethodCallExpression to translate.</param>
		/// <returns>The helper for the method; throws if the method cannot be translated</returns>
		internal static QueryMethodBase TranslateMethod(MethodInfo method)
		{
			try
			{
				return _translatableMethods.Lookup(method);
			}
			catch (KeyNotFoundException)
			{
				throw ExceptionBuilder.MethodNotSupported(method);
			}
		}

		/// <summary>
		/// Gets the helper that translates the supplied binary operator into a query to be sent to the database
		/// </summary>
		/// <param name="expressionType">The node type of the binary expression</param>
		/// <returns>The helper for the operator; throws if the operator cannot be translated</returns>
		internal static BinaryOperatorBase TranslateBinaryOperator(ExpressionType expressionType) {
			try {
				return _translatableBinaryOperators[expressionType];
			}
			catch (KeyNotFoundException) {
				throw ExceptionBuilder.BinaryOperatorNotSupported(expressionType);
			}
		}

		internal static PredicatePropertyBase TranslateProperty(MemberInfo member)
		{
			try
			{
				return _translatableProperties.Lookup(member);
			}
			catch (KeyNotFoundException)
			{
				throw ExceptionBuilder.MethodNotSupported(member);
			}
		}

		/// <summary>
		/// Populates the set of Methods (LINQ and CLR) that we can translate
		/// </summary>
		private static void RegisterTranslatableMethods()
		{
			_translatableMethods = new MemberDictionary<QueryMethodBase>();
			RegisterTranslatableSqos();
			RegisterTranslatableExtensionOperators();
			RegisterTranslatableClrMethods();
		}

		private static void RegisterTranslatableClrMethods()
		{
			Register(new Abs());
			Register(new Acos());
			Register(new Asin());
			Register(new Atan());
			Register(new Atan2());
			Register(new Ceiling());
			Register(new CompareString());
			Register(new Contains());
			Register(new Cos());
			Register(new EndsWith());
			Register(new Exp());
			Register(new Floor());
			Register(new LikeString());
			Register(new Log());
			Register(new Log10());
			Register(new Max());
			Register(new Min());
			Register(new Replace());
			Register(new Sign());
			Register(new Sin());
			Register(new Sqrt());
			Register(new StartsWith());
			Register(new Substring());
			Register(new Tan());
			Register(new ToLower());
			Register(new ToUpper());
			Register(new Trim());
		}

		private static void RegisterTranslatableExtensionOperators()
		{
			Register(new QueryExtensions.WithAggregate());
			Register(new QueryExtensions.IncludeDeleted());
		}

		private static void RegisterTranslatableSqos()
		{
			Register(new Sqo.All());
			Register(new Sqo.Any());
			Register(new Sqo.Average());
			Register(new Sqo.Cast());
			Register(new Sqo.Contains());
			Register(new Sqo.Count());
			Register(new Sqo.DefaultIfEmpty());
			Register(new Sqo.Distinct());
			Register(new Sqo.Except());
			Register(new Sqo.First());
			Register(new Sqo.FirstOrDefault());
			Register(new Sqo.Intersect());
			Register(new Sqo.LongCount());
			Register(new Sqo.Max());
			Register(new Sqo.Min());
			Register(new Sqo.OrderBy());
			Register(new Sqo.OrderByDescending());
			Register(new Sqo.Select());
			Register(new Sqo.SelectMany());
			Register(new Sqo.Single());
			Register(new Sqo.SingleOrDefault());
			// We don't support SkipWhile or TakeWhile because they're non-deterministic.
			Register(new Sqo.Skip());
			Register(new Sqo.Sum());
			Register(new Sqo.Take());
			Register(new Sqo.ThenBy());
			Register(new Sqo.ThenByDescending());
			Register(new Sqo.Union());
			Register(new Sqo.Where());
		}

		private static void Register(QueryMethodBase queryOperator)
		{
			foreach (string key in queryOperator.LookupKey)
			{
				_translatableMethods[key] = queryOperator;
			}
		}

		/// <summary>
		/// Populates the set of properties (string.length) that we can translate
		/// </summary>
		private static void RegisterTranslatableProperties()
		{
			_translatableProperties = new MemberDictionary<PredicatePropertyBase>();
			_typesWhosePropertiesRequireTranslation = new Dictionary<string, bool>();

			Register(new Length());
			Register(new Date());
			Register(new Year());
			Register(new Month());
			Register(new Day());
			Register(new Hour());
			Register(new Minute());
			Register(new Second());
		}

		private static void Register(PredicatePropertyBase predicateProperty)
		{
			foreach (string key in predicateProperty.LookupKey)
			{
				_translatableProperties[key] = predicateProperty;
			}

			foreach (string key in predicateProperty.DeclaringTypeName)
			{
				_typesWhosePropertiesRequireTranslation[key] = true;
			}
		}

		internal static bool ShouldTranslateProperty(MemberInfo member)
		{
			return _typesWhosePropertiesRequireTranslation.ContainsKey(member.DeclaringType.FullName);
		}

		/// <summary>
		/// Populates the dictionary of translatable LINQ expression node types.
		/// </summary>
		private static void RegisterTranslatableBinaryOperators()
		{
			_translatableBinaryOperators = new Dictionary<ExpressionType, BinaryOperatorBase>();

			Register(new EqualOperator());
			Register(new NotEqualOperator());
			Register(new LessThanOperator());
			Register(new LessThanOrEqualOperator());
			Register(new GreaterThanOperator());
			Register(new GreaterThanOrEqualOperator());
			Register(new AndOperator());
			Register(new OrOperator());
			Register(new AddOperator());
			Register(new SubtractOperator());
			Register(new MultiplyOperator());
			Register(new DivideOperator());
			Register(new ModulusOperator());
			Register(new CoalesceOperator());
		}

		private static void Register(BinaryOperatorBase binaryOperator)
		{
			foreach (ExpressionType key in binaryOperator.ExpressionTypes)
			{
				_translatableBinaryOperators[key] = binaryOperator;
			}
		}

		/// <summary>
		/// A small helper class to make the locally used dictionaries look neater
		/// </summary>
		private class MemberDictionary<TValue> : Dictionary<string, TValue>
		{
			/// <summary>
			/// Gets the translatable method.
			/// </summary>
			/// <param name="member">The member.</param>
			internal TValue Lookup(MemberInfo member)
			{
				var key = StringUtils.FormatInvariant("{0}.{1}", member.DeclaringType.FullName, member.Name);
				return this[key];
			}

		}
	}
}

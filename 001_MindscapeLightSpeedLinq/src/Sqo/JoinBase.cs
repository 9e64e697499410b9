/*
 * Turns the key selectors of a LINQ join into join conditions for a query plan.
 * ExtractAliasMappings picks left and right aliases and records them under each key selector's
 * parameter name in the left plan's alias map. ExtractJoinConditions then reads each key selector
 * as named attribute paths and pairs left and right entries by name. For any path that steps
 * through associations, it adds inner joins to the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Translations;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Loading;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using QueryExpression = Mindscape.LightSpeed.Querying.QueryExpression;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal abstract class JoinBase : CombiningSqo
	{
		public JoinBase(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{}

		#region Helper Methods

		protected static EntityTypeAliasMapping ExtractAliasMappings(MethodCallExpression expression, LinqQueryPlanExpression lhs, LinqQueryPlanExpression rhs)
		{
			EntityTypeAliasMapping mapping = Merge(lhs, rhs);
			
			// When both sides came out with the same alias, the right side takes a fresh one from
			// the left query's mappings.
			if (mapping.Lhs == mapping.Rhs)
			{
				mapping.Rhs = lhs.Query.Mappings.NextAlias;
			}

			// Arguments 2 and 3 are the outer and inner key selector lambdas of Queryable.Join.
			string lhsParameter = ExtractParameterName(ExpressionUtils.GetLambda(expression.Arguments[2]));
			string rhsParameter = ExtractParameterName(ExpressionUtils.GetLambda(expression.Arguments[3]));

			// Overwriting instead of calling Add keeps a reused parameter name from throwing; if
			// both selectors share one name, the right alias written next wins.
			if (lhs.EntityTypeAliasMap.ContainsKey(lhsParameter))
			{
				lhs.EntityTypeAliasMap[lhsParameter] = mapping.Lhs;
			}
			else
			{
				lhs.EntityTypeAliasMap.Add(lhsParameter, mapping.Lhs);
			}

			if (lhs.EntityTypeAliasMap.ContainsKey(rhsParameter))
			{
				lhs.EntityTypeAliasMap[rhsParameter] = mapping.Rhs;
			}
			else
			{
				lhs.EntityTypeAliasMap.Add(rhsParameter, mapping.Rhs);
			}

			return mapping;
		}
		
		/// <summary>
		/// Pairs key members by name: new { a.X, a.Y } against new { b.X, b.Y } gives the
		/// conditions X=X and Y=Y, and a name on only one side is dropped; single keys both land
		/// under Key.
		/// </summary>
		protected IList<JoinCondition> ExtractJoinConditions(LinqQueryPlanExpression plan, Expression lhsCriteriaExpression, Expression rhsCriteriaExpression, Selectable rhsSelectable)
		{
			Dictionary<string, IAttributePathExpression> lhsCriterion = ExtractJoinCriteria(plan, lhsCriteriaExpression);
			Dictionary<string, IAttributePathExpression> rhsCriterion = ExtractJoinCriteria(plan, rhsCriteriaExpression);

			List<JoinCondition> result = new List<JoinCondition>();
			foreach (string property in lhsCriterion.Keys.Intersect(rhsCriterion.Keys))
			{
				// The left side takes the entity type of its own path; the right side uses
				// rhsSelectable when one is given.
				result.Add(
					new JoinCondition(
						ProcessJoinConditionExpression(plan, lhsCriterion[property], Querying.Selectable.FromType(lhsCriterion[property].EntityType)),
						ProcessJoinConditionExpression(plan, rhsCriterion[property], rhsSelectable ?? Querying.Selectable.FromType(rhsCriterion[property].EntityType))));
			}
			return result;
		}

		private static JoinConditionExpression ProcessJoinConditionExpression(LinqQueryPlanExpression plan, IAttributePathExpression expression, Selectable selectable)
		{
			// A dotted path reaches through other fields, so joins may be added and the condition
			// targets the type where the path ends.
			if (expression.AttributePath.Contains("."))
			{
				Type entityType = selectable.SelectionType;
				string aliasOverride = null;
				string attributePath = ExtractJoinsForJoinCriteria(plan, expression, ref entityType, ref aliasOverride);

				return new JoinConditionExpression(Querying.Selectable.FromType(entityType), aliasOverride, attributePath);
			}

			return new JoinConditionExpression(selectable, expression.AttributePath);			
		}

		private Dictionary<string, IAttributePathExpression> ExtractJoinCriteria(LinqQueryPlanExpression plan, Expression expression)
		{
			NewExpression newExpression = ExtractNewExpression(expression);
			if (newExpression != null)
			{
				Dictionary<string, IAttributePathExpression> result = new Dictionary<string, IAttributePathExpression>();
				for (int i = 0; i < newExpression.Members.Count; i++)
				{
					// Stripping get_ gives accessor-method members the same key as property
					// members.
					result.Add(newExpression.Members[i].Name.Replace("get_", string.Empty), ConvertToQueryExpression(plan, newExpression.Arguments[i]) as IAttributePathExpression);
				}
				return result;
			}

			// A key that is not a new expression is stored under the single name Key.
			return new Dictionary<string, IAttributePathExpression> { { "Key", ConvertToQueryExpression(plan, expression) as IAttributePathExpression } };
		}

		private NewExpression ExtractNewExpression(Expression expression)
		{
			UnaryExpression unary = expression as UnaryExpression;
			LambdaExpression lambda = expression as LambdaExpression;
			NewExpression newExpression = expression as NewExpression;

			if (newExpression != null)
			{
				return newExpression;
			}

			if (unary != null)
			{
				return ExtractNewExpression(unary.Operand);
			}

			if (lambda != null)
			{
				return ExtractNewExpression(lambda.Body);
			}

			return null;
		}

		private static string ExtractJoinsForJoinCriteria(LinqQueryPlanExpression plan, IAttributePathExpression criteria, ref Type entityType, ref string aliasOverride)
		{
			string propertyName = string.Empty;
			TypeModel typeModel = TypeModel.GetTypeModel(entityType);
			AssociationModel associationModel = null;

			string[] attributePath = criteria.AttributePath.Split('.');
			// Each segment before the last must be an association, which adds an inner join and
			// moves to its target type, or a value object, which keeps the segment in the path.
			// For A.B.C, with A an association and B a value object, one join is added and B.C is
			// returned.
			for (int i = 0; i < attributePath.Length - 1; ++i)
			{
				FieldModel fieldModel = typeModel.FindFieldModel(attributePath[i]);
				associationModel = fieldModel as AssociationModel;
				if (associationModel != null)
				{
					string newAlias = plan.Query.Mappings.NextAlias;
					plan.Query.Mappings.Add(associationModel.TargetType, newAlias);
					
					Querying.Join join = Querying.Join.Inner(typeModel.Type, associationModel.TargetType, associationModel.FKFieldModel.FieldName, associationModel.ReverseAssociationModel.ChildFieldName);
					foreach (JoinCondition condition in join.Conditions)
					{
						// this is a little hack to make sure we use the alias that we expect to get back out
						condition.Rhs.Alias = newAlias;
					}
					// Only the last association's alias survives, so the condition points at the
					// table at the path's end.
					aliasOverride = newAlias;
					plan.AddJoin(join);

					typeModel = associationModel.TargetTypeModel;
				}
				else if (fieldModel is ICompositeFieldModel)
				{
					propertyName += attributePath[i] + '.';
				}
				else
				{
					throw new LightSpeedException("Can't join using path " + criteria.AttributePath + ": " + attributePath[i] + " is not a value object or association");
				}
			}

			propertyName += attributePath[attributePath.Length - 1];
			entityType = typeModel.Type;
			return propertyName;
		}

		#endregion
	}
}

/*
 * Turns a LINQ aggregate call into a calculation on a query plan, with each subclass supplying
 * only the SQL function name. Evaluate visits the source, requires a single-query plan and marks
 * it for calculation. It takes the attribute to aggregate from the selector argument or, without
 * one, from the last projector. ExtractTargetAttribute reduces that expression to one identifier,
 * and TryDeriveEntityOriginAttribute traces members of projected, non-entity types back to the
 * expression that built them. ApplyCriteria handles an aggregate nested inside criteria by adding
 * a correlated subexpression over a child collection or, in a grouped plan, wrapping the attribute
 * in the function.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal abstract class Aggregate : ScalarCriteriaSqo
	{
        /// <summary>
        /// Called both for a top-level calculation and for a nested subexpression, so one override
        /// names the function for both paths.
        /// </summary>
        protected abstract string GetSqlFunction(DataProvider provider);

        public Aggregate(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        /// <summary>
        /// Arguments[0] is always the source; an optional Arguments[1] is the selector, and three
        /// or more arguments throw.
        /// </summary>
        public override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
        {
            // The argument may be various things.  Process the 1st arg as a query
            // expression before we decide what to do with it.

            LinqQueryPlanExpression plan = visitor.Visit(expression.Arguments[0]) as LinqQueryPlanExpression;

            List<Expression> arguments = new List<Expression>() { Expression.Constant( null, typeof( IQueryable<> ).MakeGenericType( expression.Arguments[ 0 ].Type.GetGenericArguments()[0] ) ) };
            arguments.AddRange( expression.Arguments.Skip( 1 ) );

            // Calculation settings belong to a single query, so any other plan kind is refused
            // before the plan is changed.
            if( !( plan is SingleQueryPlan ) )
                throw ExceptionBuilder.MethodNotSupportedInComplexQuery( expression.Method );

            switch (expression.Arguments.Count)
            {
                case 1:
				{
                    {
                    	plan.Action      = LinqQueryExecutionAction.Calculate;
                    	plan.Calculation = GetSqlFunction(_unitOfWork.Context.DataProvider);

                    	// Without a selector, the value must come from an earlier Select; with no
                    	// projectors there is no column to aggregate.
                    	if (plan.Projectors.Count == 0)
                            throw new NotSupportedException();

                    	// The last projector is the one nearest the aggregate call, e.g.
                    	// q.Select(e => e.Price).Sum() aggregates Price.
                    	plan.CalculationAttribute = ExtractTargetAttribute(plan.Projectors[plan.Projectors.Count - 1].Body, plan);
                    	ExtractJoinsForCalculation(plan, plan.Projectors[plan.Projectors.Count - 1].Body);
                    }

                    break;
				}
                case 2:
				{
					plan.Action						= LinqQueryExecutionAction.Calculate;
					plan.Calculation				= GetSqlFunction(_unitOfWork.Context.DataProvider);
					// With a selector such as Sum(e => e.Total), the lambda is unwrapped to
					// e.Total, and the joins that path needs are added.
					plan.CalculationAttribute		= ExtractTargetAttribute(expression.Arguments[1], plan);
					ExtractJoinsForCalculation(plan, expression.Arguments[1]);

					break;
				}
                default:
					throw ExceptionBuilder.OverloadNotSupported(expression.Method);
            }

            return plan;
        }

		/// <param name="expression">Should have a body like e => e.Something</param>
        private IdentifierExpression ExtractTargetAttribute(Expression expression, LinqQueryPlanExpression plan)
        {
            UnaryExpression unaryExpression		= expression as UnaryExpression;
			MemberExpression memberExpression	= expression as MemberExpression;
            LambdaExpression lambdaExpression	= expression as LambdaExpression;
            ParameterExpression paramExpression = expression as ParameterExpression;

            if (unaryExpression != null)
                return ExtractTargetAttribute(unaryExpression.Operand, plan);
            else if (lambdaExpression != null)
                return ExtractTargetAttribute(lambdaExpression.Body, plan);
            else if (memberExpression != null && TypeHelper.IsEntityType(memberExpression.Member.ReflectedType))
                return new IdentifierExpression(memberExpression.Expression.Type, memberExpression.Member.Name);
            else if (memberExpression != null && !TypeHelper.IsEntityType(memberExpression.Member.ReflectedType))
                return TryDeriveEntityOriginAttribute(memberExpression, plan);
            else if (paramExpression != null && plan.Projectors.Count > 0)
                return ExtractTargetAttribute(plan.Projectors[plan.Projectors.Count - 1].Body, plan);
            else
			{
				// Any other shape goes to the general criteria extractor, and only a plain
				// identifier result is accepted.
				QueryExpression criteria = ExtractCriteria(plan, expression);
				IdentifierExpression targetAttribute = criteria as IdentifierExpression;

				if (targetAttribute == null)
					throw new LightSpeedException( Resources.AggregateNotLightSpeedProperty );

				return targetAttribute;
			}
        }

        /// <summary>
        /// Searches the projectors for a constructor call or object initializer that produces the
        /// member's declaring type. With neither, it asks the projection builder for an attribute
        /// path and keeps any functions applied along that path.
        /// </summary>
        private IdentifierExpression TryDeriveEntityOriginAttribute(MemberExpression expression, LinqQueryPlanExpression plan)
        {
            // See if there's a "new {...}" in the expression and find our member
            IList<LambdaExpression> types = plan.Projectors;
            MemberInfo member = expression.Member;

            NewExpression newExpression = LocateNewExpression(member.DeclaringType, types);
            if (newExpression == null)
            {
                IAttributePathExpression attPathExpression = new ProjectionQueryExpressionBuilder(plan, _unitOfWork).CreateProjectionQueryExpression(expression) as IAttributePathExpression;
                if (attPathExpression != null)
                    return new IdentifierExpression(attPathExpression.EntityType, attPathExpression.AttributePath, attPathExpression.Functions);
                else
                    throw new LightSpeedException( Resources.AggregateNotFoundOnAnonymousType );
            }

            // The constructor parameter whose name matches the member gives the index of the
            // argument to use, e.g. new { Total = e.Price } maps Total to argument 0, e.Price.
            int i = 0;
            foreach (ParameterInfo parameter in newExpression.Constructor.GetParameters())
            {
                if (parameter.Name == member.Name)
                {
                    QueryExpression resolvedExpression = ExtractCriteria(plan, newExpression.Arguments[i]);

                    IdentifierExpression identifierExpression = resolvedExpression as IdentifierExpression;
                    if (identifierExpression == null)
						throw new LightSpeedException( Resources.AggregateNotLightSpeedProperty );

                    return identifierExpression;
                }

                ++i;
            }

            // When no constructor parameter matched, the member may be set in an object
            // initializer; only plain assignments are accepted, and other binding kinds throw.
            MemberInitExpression memberInitExpression = LocateMemberInitExpression(member.DeclaringType, types);
            if (memberInitExpression != null)
            {
                foreach (MemberBinding binding in memberInitExpression.Bindings)
                {
                    if (binding.Member.Name == member.Name)
                    {
                        MemberAssignment assignment = binding as MemberAssignment;
                        if (assignment != null)
                        {
                            QueryExpression resolvedExpression = ExtractCriteria(plan, assignment.Expression);
                            IdentifierExpression identifierExpression = resolvedExpression as IdentifierExpression;
                            if (identifierExpression == null)
                                throw new LightSpeedException( Resources.AggregateNotLightSpeedProperty );

                            return identifierExpression;
                        }
                        else
                        {
							throw new NotSupportedException();
                        }
                    }
                }
            }

            // Reached when neither a constructor parameter nor a binding has the member's name.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the first projector in chain order whose body creates the type, also taking the
        /// constructor call out of an object initializer; null if none matches.
        /// </summary>
        private static NewExpression LocateNewExpression(Type type, IList<LambdaExpression> projectionChain)
        {
            foreach (LambdaExpression lambdaExp in projectionChain)
            {
                if (lambdaExp.Body is NewExpression && lambdaExp.Body.Type == type)
                    return lambdaExp.Body as NewExpression;
                else if (lambdaExp.Body is MemberInitExpression && lambdaExp.Body.Type == type)
                    return (lambdaExp.Body as MemberInitExpression).NewExpression;
            }

            return null;
        }

		private static MemberInitExpression LocateMemberInitExpression(Type type, IList<LambdaExpression> projectionChain)
		{
			foreach (LambdaExpression lambdaExp in projectionChain)
			{
				if (lambdaExp.Body is MemberInitExpression && lambdaExp.Body.Type == type)
					return lambdaExp.Body as MemberInitExpression;
			}

			return null;
		}

        /// <summary>
        /// Used when the aggregate sits inside criteria, e.g. Where(c =&gt; c.Orders.Sum(o =&gt;
        /// o.Total) &gt; 100): applyTo is the collection path Orders and the single argument is the
        /// selector.
        /// </summary>
        internal override QueryExpression ApplyCriteria(LinqQueryPlanExpression plan, QueryExpression applyTo, params Expression[] arguments)
        {
			if (arguments.Length != 1)
				throw ExceptionBuilder.OverloadNotSupported(Member);

            IAttributePathExpression collectionBeingAggregatedOver = (IAttributePathExpression) applyTo;

			QueryExpression criteriaExpression	= ExtractCriteria(plan, arguments[0]);
			IAttributePathExpression target		= (IAttributePathExpression) criteriaExpression;

			// "GroupBy(...).Where(g => g.Sum(...) > x)": the aggregate is over each group's rows
			if (collectionBeingAggregatedOver == null && plan is GroupResultsPlan)
				return ((IdentifierExpression) criteriaExpression).AddFunction(GetSqlFunction(_unitOfWork.Context.DataProvider), 0);

            // The collection path and the target path are joined, so Orders and Total give
            // Orders.Total; functions on the target are then reapplied in order.
            PathExpression pathExpression	= new PathExpression(collectionBeingAggregatedOver.AttributePath + "." + target.AttributePath);

            Type entityType						= collectionBeingAggregatedOver.EntityType;
            // The reverse of the collection's association supplies the child's foreign-key field
            // that correlates the subexpression to the parent row; First throws if no association
            // has the collection's field name (compared case-insensitively).
            AssociationModel associationModel	= TypeModel.GetTypeModel(entityType).AssociationModels.First(am => am.FieldName.Equals(collectionBeingAggregatedOver.AttributePath, StringComparison.OrdinalIgnoreCase)).ReverseAssociationModel;

			foreach (FunctionExpression function in target.Functions)
			{
				pathExpression = pathExpression.Function(function.ImplicitArgumentIndex, function.Name, function.Arguments.ToArray());
			}

			QueryExpression subexpressionReference;

            // The subexpression is named from the prefix plus the target path, e.g. Average and
            // Total give AverageTotal, and the outer query then refers to it as an attribute of
            // that name.
            QuerySubexpression subexpression = plan.Query.Subexpressions.Add(SubexpressionPrefix + target.AttributePath,
                                                                             pathExpression.Function(GetSqlFunction(_unitOfWork.Context.DataProvider)),
                                                                             associationModel.FKFieldModel.FieldName,
                                                                             true);
            subexpressionReference = Entity.Attribute(subexpression.Name);

            return subexpressionReference;
        }

		/// <summary>
		/// Defaults to the runtime class name; a subclass can override it to change the
		/// subexpression names it produces.
		/// </summary>
		protected virtual string SubexpressionPrefix
		{
			get
			{
				return GetType().Name;
			}
		}
	}
}

/*
 * Shared handling for Any- and All-style operators, where each subclass decides the execution
 * action, what a call without a predicate means, and whether predicates are negated and operators
 * inverted. At top level, Evaluate visits the source, requires a single-query plan, ANDs any
 * predicate into the query's criteria and sets the action. Nested inside criteria, ApplyCriteria
 * turns the lambda into a query expression and re-roots each attribute path under the collection
 * path taken from applyTo. Logical trees are walked so that every leaf predicate gets the prefix
 * and the subclass's inversion.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal abstract class AnyAllBase : ScalarCriteriaSqo
	{
		protected abstract LinqQueryExecutionAction EvaluationAction
		{
			get;
		}

		/// <summary>
		/// Hooks used by ApplyCriteria: ApplyZeroArguments handles a call with no predicate,
		/// ProcessSimple handles expressions that are not predicate, logical or negated, and the
		/// negate and invert hooks are applied to each predicate and operator that is rebuilt.
		/// </summary>
		protected abstract QueryExpression ApplyZeroArguments(IAttributePathExpression pathExpression);
		protected abstract IAttributePathExpression ProcessSimple(Type entityType, string prefix, QueryExpression qx);
		protected abstract QueryExpression NegateIfRequired(QueryExpression expression);
		protected abstract LogicalOperator InvertIfRequired(LogicalOperator op);
		protected abstract RelationalOperator InvertIfRequired(RelationalOperator op);

		protected AnyAllBase(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		public sealed override LinqQueryPlanExpression Evaluate(ExpressionVisitor visitor, MethodCallExpression expression)
		{
			// The argument may be various things.  Process the 1st arg as a query
			// expression before we decide what to do with it.

			LinqQueryPlanExpression plan = visitor.Visit( expression.Arguments[ 0 ] ) as LinqQueryPlanExpression;

			if( !( plan is SingleQueryPlan ) )
				throw ExceptionBuilder.MethodNotSupportedInComplexQuery( expression.Method );

			// With a predicate such as Any(e => e.Active), the criteria pass through the negate
			// hook and are ANDed with any existing criteria, so earlier Where filters still apply.
			if( expression.Arguments.Count == 2 )
			{
				// We need to process the criteria as well and use that
				// as the criteria for the outer join.
				QueryExpression criteria = NegateIfRequired( ExtractArgumentBasedCriteria( plan, plan.Projectors, expression.Arguments[ 1 ] ) );
				if( plan.Query.QueryExpression != null )
					plan.Query.QueryExpression = plan.Query.QueryExpression & criteria;
				else
					plan.Query.QueryExpression = criteria;
			}

			plan.Action = EvaluationAction;

			return plan;
		}

		/// <summary>
		/// A path in applyTo plus a dot becomes the prefix for every attribute in the predicate, so
		/// Orders with o =&gt; o.Total &gt; 5 gives Orders.Total &gt; 5; a null applyTo leaves the
		/// prefix empty and the entity type null.
		/// </summary>
		internal sealed override QueryExpression ApplyCriteria( LinqQueryPlanExpression plan, QueryExpression applyTo, params Expression[] arguments )
		{
			IAttributePathExpression pathExpression = ( IAttributePathExpression ) applyTo;
			string prefix = ( pathExpression == null ? string.Empty : pathExpression.AttributePath + "." );
			Type entityType = ( pathExpression == null ? null : pathExpression.EntityType );

			if( arguments.Length == 0 )
			{
				return ApplyZeroArguments( pathExpression );
			}

			if( arguments.Length > 1 || !arguments[ 0 ].IsLambda() )
				throw ExceptionBuilder.OverloadNotSupported( Member );

			LambdaExpression lambda = arguments[ 0 ].GetLambda();

			QueryExpression qx = new ProjectionQueryExpressionBuilder( plan, _unitOfWork ).CreateProjectionQueryExpression( lambda.Body, false );

			// If we generated a LiftedPath, then the general path processing so far
			// will end up as a descendant path, and we need to apply this to our prefix
			// to determine where our parent path expression should be rooted.

			LiftedPathExpression liftedPath = qx as LiftedPathExpression;
			// Each traversal in a lifted path extends the prefix, e.g. Orders. with traversal
			// Lines gives Orders.Lines., and the target expression is then processed as usual.
			if( liftedPath != null )
			{
				// The traversal so far needs to be mapped from the descendant path into our parent query object
				foreach( IdentifierExpression traversal in liftedPath.TraversalExpressions )
				{
					prefix += traversal.Name + ".";
				}

				qx = liftedPath.TargetExpression;
			}

			// A null expression means the lambda only navigated, so the result tests that the
			// prefix path exists, with its trailing dot removed: Orders.Lines. becomes
			// Orders.Lines.
			if( object.ReferenceEquals( qx, null ) )
			{
				return Entity.Attribute( prefix.Substring( 0, prefix.Length - 1 ) ).Exists();
			}

			PredicateExpression predicateExpression = qx as PredicateExpression;
			LogicalExpression logicalExpression = qx as LogicalExpression;

			if( predicateExpression != null )
			{
				var qex = ApplyPrefixToPredicateExpression( entityType, prefix, predicateExpression );
				return NegateIfRequired( qex );
			}

			if( logicalExpression != null )
			{
				return ApplyCriteriaForLogicalExpression( entityType, prefix, logicalExpression );
			}

			var negatedExpression = qx as NegatedExpression;

			if( negatedExpression != null )
			{
				var expression = negatedExpression.QueryExpression as IAttributePathExpression;

				// Only a negated boolean attribute is handled, e.g. o => !o.Shipped becomes
				// Shipped equal to false.
				if( expression != null && lambda.Body.Type == typeof( bool ) )
				{
					return new PredicateExpression( new IdentifierExpression( expression.EntityType, expression.AttributePath, expression.Functions ), RelationalOperator.EqualTo )
					{
						RhsExpressions = { new LiteralExpression( false ) }
					};
				}

				throw new NotSupportedException( "This type of negated expression is not supported in an Any or All expression" );
			}

			IAttributePathExpression simpleExpression = ProcessSimple( entityType, prefix, qx );

			// When the subclass result has no entity type, the first of Arguments supplies one if
			// it is a member access.
			if( simpleExpression.EntityType == null && Arguments != null && Arguments.Count > 0 )
			{
				simpleExpression = this.RebaseForEntityType( simpleExpression, Arguments.First() );
			}

			return simpleExpression as QueryExpression;
		}

		/// <summary>
		/// Only a member access yields a type, its declaring type; any other expression leaves the
		/// path unchanged.
		/// </summary>
		private IAttributePathExpression RebaseForEntityType( IAttributePathExpression original, Expression expression )
		{
			var memberExpression = expression as MemberExpression;
			if( memberExpression != null )
			{
				return new PathExpression( memberExpression.Member.DeclaringType, original.AttributePath, original.Functions );
			}

			return original;
		}

		/// <summary>
		/// Rebuilds an AND/OR tree recursively. Each side may be a logical expression, a predicate,
		/// or a lifted path whose target is a predicate, and that path's traversals extend only its
		/// own side's prefix. Other shapes throw. The operator passes through InvertIfRequired and
		/// the whole result through NegateIfRequired.
		/// </summary>
		private QueryExpression ApplyCriteriaForLogicalExpression( Type entityType, string prefix, LogicalExpression logex )
		{
			PredicateExpression lhsPredicate = logex.Lhs as PredicateExpression;
			PredicateExpression rhsPredicate = logex.Rhs as PredicateExpression;
			LogicalExpression lhsLogical = logex.Lhs as LogicalExpression;
			LogicalExpression rhsLogical = logex.Rhs as LogicalExpression;
			string lhsPrefix = prefix;
			string rhsPrefix = prefix;

			if( lhsPredicate == null && logex.Lhs is LiftedPathExpression )
			{
				lhsPredicate = ( ( LiftedPathExpression ) logex.Lhs ).TargetExpression as PredicateExpression;

				foreach( IAttributePathExpression apex in ( ( LiftedPathExpression ) logex.Lhs ).TraversalExpressions )
				{
					lhsPrefix += apex.AttributePath + ".";
				}
			}

			if( rhsPredicate == null && logex.Rhs is LiftedPathExpression )
			{
				rhsPredicate = ( ( LiftedPathExpression ) logex.Rhs ).TargetExpression as PredicateExpression;

				foreach( IAttributePathExpression apex in ( ( LiftedPathExpression ) logex.Rhs ).TraversalExpressions )
				{
					rhsPrefix += apex.AttributePath + ".";
				}
			}


			QueryExpression lhs = null;
			QueryExpression rhs = null;

			if( lhsLogical != null )
			{
				lhs = ApplyCriteriaForLogicalExpression( entityType, lhsPrefix, lhsLogical );
			}
			else if( lhsPredicate != null )
			{
				lhs = ApplyPrefixToPredicateExpression( entityType, lhsPrefix, lhsPredicate );
			}
			else
			{
				throw new NotSupportedException( "Cannot use " + logex.Lhs + " as part of a logical expression in an Any or All expression" );
			}

			if( rhsLogical != null )
			{
				rhs = ApplyCriteriaForLogicalExpression( entityType, rhsPrefix, rhsLogical );
			}
			else if( rhsPredicate != null )
			{
				rhs = ApplyPrefixToPredicateExpression( entityType, rhsPrefix, rhsPredicate );
			}
			else
			{
				throw new NotSupportedException( "Cannot use " + logex.Rhs + " as part of a logical expression in an Any or All expression" );
			}

			LogicalExpression e = new LogicalExpression( lhs, InvertIfRequired( logex.Operator ), rhs );

			return NegateIfRequired( e );
		}

		/// <summary>
		/// Keeps the right-hand values as they are, replacing only the path and the possibly
		/// inverted operator.
		/// </summary>
		private QueryExpression ApplyPrefixToPredicateExpression( Type entityType, string prefix, PredicateExpression predex )
		{
			IAttributePathExpression expr = predex.IdentifierExpression;

			PathExpression p = ApplyPrefixToPath( entityType, prefix, expr );
			RelationalOperator op = InvertIfRequired( predex.Operator );

			return PathExpression.BuildExpression( p, op, predex.RhsExpressions.ToArray() );
		}

		/// <summary>
		/// Typed by entityType when it is known. Each function on the descendant path is reapplied
		/// in order with its implicit argument index and arguments.
		/// </summary>
		protected static PathExpression ApplyPrefixToPath( Type entityType, string prefix, IAttributePathExpression descendantPath )
		{
			PathExpression pe = entityType == null ? Entity.Attribute( prefix + descendantPath.AttributePath ) : Entity.Attribute( entityType, prefix + descendantPath.AttributePath );

			foreach( var fx in descendantPath.Functions )
			{
				pe = pe.Function( fx.ImplicitArgumentIndex, fx.Name, fx.Arguments.ToArray() );
			}

			return pe;
		}
	}
}

/*
 * A plan is a custom Expression node that stands for one LightSpeed Query plus how to run it and
 * what to do with its rows afterwards. Query operator classes get a plan by visiting their source
 * argument, change it in place through AddCriteria, AddJoin, UpdatePageWith and the settable
 * properties, and return it, so several operators in one LINQ chain keep adding to the same Query.
 * Subclasses run the plan through ExecuteImmediate or compile it; ProjectOnClient and ConvertType
 * do the client-side work on what comes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Projection;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Plan
{
    /// <summary>
    /// The plan a LINQ expression is turned into: the query to run, what to do with it, and what to do with its results.
    /// </summary>
    internal abstract class LinqQueryPlanExpression : Expression
    {
        /// <summary>
        /// The Query instance is changed in place by every Add and Update method below, not
        /// replaced.
        /// </summary>
        private readonly Query _query;
        private readonly ExpressionType _nodeType;
        private readonly Dictionary<string, string> _entityTypeAliasMap = new Dictionary<string, string>();
        private readonly List<UnresolvedExpressionWithParameter> _unresolvedExpressions = new List<UnresolvedExpressionWithParameter>();
        private readonly List<SubSelectProjectionMapping> _subSelectProjectionMappings = new List<SubSelectProjectionMapping>();

        /// <summary>
        /// Projectors still to be run on the client, in the order they were added.
        /// </summary>
        protected readonly List<LambdaExpression> _projectors = new List<LambdaExpression>();
        protected readonly ExternalProjectionDataContainer _externalProjectionData = new ExternalProjectionDataContainer();

        protected LinqQueryPlanExpression(Query query, ExpressionType nodeType)
        {
            _query = query;
            _nodeType = nodeType;
            // A new plan finds rows until an operator sets another action.
            Action = LinqQueryExecutionAction.Find;
            RangeVariables = new List<RangeVariable>();
        }

        public override ExpressionType NodeType
        {
            // A node type that ExpressionVisitor.Visit does not list falls to its default case, so
            // a plan is passed through a visitor unchanged.
            get { return _nodeType; }
        }

        public override Type Type
        {
            // Once ReturnType is set, for example by a Select or GroupBy, it takes over from the
            // entity type.
            get { return ReturnType ?? EntityType; }
        }

        internal virtual Query Query
        {
            get { return _query; }
        }

        internal Type EntityType
        {
            get { return Query.EntityType; }
        }

        internal LinqQueryExecutionAction Action { get; set; }

        internal ProjectedShape ProjectedShape { get; set; }

        /// <summary>The element type of the results.</summary>
        internal Type ReturnType { get; set; }

        /// <summary>Results not of this type are dropped after the query runs (OfType).</summary>
        internal Type FilterType { get; set; }

        /// <summary>
        /// Compared with "SUM" in ConvertType to decide what an empty aggregate returns.
        /// </summary>
        internal string Calculation { get; set; }

        internal IdentifierExpression CalculationAttribute { get; set; }

        internal bool AllowDefaultValues { get; set; }

        internal DistinctResults DistinctResults { get; set; }

        internal SupplyDefaults SupplyDefaults { get; set; }

        internal LimitToSingleResult LimitResults { get; set; }

        internal IList<LambdaExpression> Projectors
        {
            get { return _projectors; }
        }

        internal IList<RangeVariable> RangeVariables { get; set; }

        /// <summary>Lambda parameter name to entity type alias.</summary>
        internal Dictionary<string, string> EntityTypeAliasMap
        {
            get { return _entityTypeAliasMap; }
        }

        internal List<UnresolvedExpressionWithParameter> UnresolvedExpressions
        {
            get { return _unresolvedExpressions; }
        }

        internal IList<SubSelectProjectionMapping> SubSelectProjectionMappings
        {
            get { return _subSelectProjectionMappings; }
        }

        internal virtual bool CanBeProjectedNatively
        {
            get { return true; }
        }

        public abstract object ExecuteImmediate(IUnitOfWork unitOfWork, Type returnType);

        /// <summary>
        /// The base plan cannot be compiled; both Compile methods throw unless a subclass overrides
        /// them.
        /// </summary>
        public virtual CompiledQuery<IList<T>> CompileFind<T>(IUnitOfWork unitOfWork)
        {
            throw new NotSupportedException("This query cannot be compiled as a find");
        }

        public virtual CompiledQuery<T> CompileScalar<T>(IUnitOfWork unitOfWork)
        {
            throw new NotSupportedException("This query cannot be compiled as a scalar");
        }

        internal void AddJoin(Join join)
        {
            // A second join is combined with the first through And rather than replacing it.
            Query.Join = Query.Join == null ? join : Query.Join.And(join);
        }

        internal void AddCriteria(QueryExpression criteria)
        {
            // Criteria are ANDed, so Where(a).Where(b) gives a & b.
            Query.QueryExpression = Query.QueryExpression == null ? criteria : Query.QueryExpression & criteria;
        }

        /// <summary>
        /// Merges a Skip or Take into the query's page, keeping the order in which LINQ applies them.
        /// </summary>
        internal void UpdatePageWith(Page page)
        {
            Page current = Query.Page;
            // A first Skip or Take is stored as given.
            if (current == null)
            {
                Query.Page = page;
                return;
            }

            // Skips add up, and a later skip also uses up part of any earlier limit.
            // Skip(10).Take(5) then Skip(2): offset 12, limit max(0, 5 - 2) = 3; a Take(1) after
            // that keeps offset 12 and limit min(3, 1) = 1.
            int offset = current.SkipCount + page.SkipCount;
            int? limit = current.PageSize;
            if (limit != null)
            {
                // Clamped at zero, so skipping past an earlier Take leaves an empty page rather
                // than a negative size.
                limit = Math.Max(0, limit.Value - page.SkipCount);
            }
            if (page.PageSize != null)
            {
                limit = limit == null ? page.PageSize : Math.Min(limit.Value, page.PageSize.Value);
            }

            Page merged = Page.Offset(offset);
            // With no limit on either page only the offset is kept.
            Query.Page = limit == null ? merged : merged.LimitTo(limit.Value);
        }

        /// <summary>
        /// Records the members a Select projects, so that later criteria on them can be traced back to the entity.
        /// </summary>
        internal void ExtractRangeVariables(Expression selector, RangeVariableScope scope, IUnitOfWork unitOfWork)
        {
            // Both anonymous types (new { ... }) and object initializers (new T { ... }) are read;
            // any other selector body records nothing.
            LambdaExpression lambda = TypeHelper.ExtractLambda(selector);
            var newExpression = lambda.Body as NewExpression;
            var memberInit = lambda.Body as MemberInitExpression;

            if (memberInit != null)
            {
                newExpression = memberInit.NewExpression;
                foreach (var binding in memberInit.Bindings)
                {
                    var assignment = binding as MemberAssignment;
                    if (assignment != null)
                    {
                        // Only plain assignments are recorded; nested member or list bindings are
                        // skipped.
                        AddRangeVariable(lambda.Body.Type, assignment.Member.Name, assignment.Expression, scope);
                    }
                }
            }

            if (newExpression != null && newExpression.Members != null)
            {
                for (int i = 0; i < newExpression.Members.Count; i++)
                {
                    // Members[i] names the anonymous-type property that Arguments[i] fills.
                    AddRangeVariable(lambda.Body.Type, newExpression.Members[i].Name, newExpression.Arguments[i], scope);
                }
            }
        }

        private void AddRangeVariable(Type declaringType, string name, Expression source, RangeVariableScope scope)
        {
            var member = source as MemberExpression;
            // Two shapes are recorded. A projected entity, x or x.Customer, becomes a range
            // variable of that entity's type with no identifier. A member of an entity parameter,
            // x.Name, becomes an identifier Name on x's type. Computed values and deeper paths
            // such as x.A.B are not recorded.
            if (TypeHelper.IsEntityType(source.Type) && (member != null || source is ParameterExpression))
            {
                RangeVariables.Add(new RangeVariable { DeclaringType = declaringType, Name = name, EntityType = source.Type, Scope = scope });
            }
            else if (member != null && member.Expression is ParameterExpression && TypeHelper.IsEntityType(member.Expression.Type))
            {
                RangeVariables.Add(new RangeVariable
                {
                    DeclaringType = declaringType,
                    Name = name,
                    EntityType = member.Expression.Type,
                    Identifier = new IdentifierExpression(member.Expression.Type, member.Member.Name),
                    Scope = scope
                });
            }
        }

        protected object Project(IList source, IList<LambdaExpression> projectors)
        {
            // Runs the given projectors through ProjectOnClient.
            return ProjectOnClient(source, projectors);
        }

        /// <summary>
        /// Runs the remaining projections on the client, each over the results of the one before.
        /// </summary>
        internal static IList ProjectOnClient(IList source, IEnumerable<LambdaExpression> projectors)
        {
            // With no projectors the source list itself comes back. With x => x.Name then s =>
            // s.Length, a list of entities becomes a list of strings and then a list of ints, each
            // list typed by its projector's body type.
            IList result = source;
            foreach (var projector in projectors)
            {
                // Compiled again on every call and invoked through DynamicInvoke for each item.
                Delegate projection = projector.Compile();
                var projected = TypeUtils.CreateListOfType(projector.Body.Type);
                foreach (var item in result)
                {
                    projected.Add(projection.DynamicInvoke(item));
                }
                result = projected;
            }
            return result;
        }

        protected static T UncheckedCast<T>(object value)
        {
            return (T)value;
        }

        /// <summary>
        /// Converts the result of a calculation to the type LINQ returns for it.
        /// </summary>
        protected object ConvertType(object value, Type type)
        {
            // Nullable targets are converted to their underlying type: a SUM read back as decimal
            // for an int? result gives an int.
            Type targetType = Nullable.GetUnderlyingType(type) ?? type;
            if (value != null && !(value is DBNull))
            {
                return System.Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
            }

            // An empty result for a reference or nullable type is null.
            if (!type.IsValueType || targetType != type)
            {
                return null;
            }

            // A SUM over no rows gives the value type's default, 0.
            if (Calculation == "SUM")
            {
                return Activator.CreateInstance(type);
            }

            // Any other calculation over no rows into a non-nullable value type throws, as LINQ's
            // Min, Max and Average do.
            throw new InvalidOperationException(Resources.SequenceContainsNoElements);
        }
    }
}

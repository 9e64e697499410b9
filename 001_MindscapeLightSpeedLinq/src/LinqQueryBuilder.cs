/*
 * Turns a LINQ expression tree, already partly evaluated by the provider, into a query plan. A
 * method call is matched by name to an Sqo object, which gets this builder along with the call and
 * returns the plan for that step. An IQueryable constant, the start of the chain, becomes a Find
 * plan over its element type. An entity-collection member also becomes a Find plan of its own.
 */
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Sqo;
using Mindscape.LightSpeed.Querying;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// Turns a LINQ query expression into a query plan: the root query becomes a plan over its entity type,
    /// and each query operator called on it is handed to its Sqo class.
    /// </summary>
    internal sealed class LinqQueryBuilder : ExpressionVisitor
    {
        /// <summary>
        /// Gives the unit of work to each Sqo. It also supplies the view name for roots whose own
        /// provider is not a LinqQueryProvider.
        /// </summary>
        private readonly LinqQueryProvider _provider;

        public LinqQueryBuilder(LinqQueryProvider provider)
        {
            _provider = provider;
        }

        protected override Expression VisitConstant(ConstantExpression constant)
        {
            IQueryable root = constant.Value as IQueryable;
            if (root == null)
            {
                // Any other constant, such as a captured value the provider has already evaluated,
                // stays as it is.
                return constant;
            }

            // The root's own provider supplies the view name, so a query started through a
            // provider with a view reads that view.
            LinqQueryProvider provider = root.Provider as LinqQueryProvider ?? _provider;
            return CreateRootPlan(root.ElementType, provider.ViewName);
        }

        private static SingleQueryPlan CreateRootPlan(System.Type elementType, string viewName)
        {
            return new SingleQueryPlan(new Query(elementType) { ViewName = viewName })
            {
                // A root begins as a Find whose return type is the element type itself, for
                // example Order for a query over orders.
                Action = LinqQueryExecutionAction.Find,
                ReturnType = elementType
            };
        }

        // a child collection read by SelectMany's collection selector (t => t.Players) is a query over its entities
        protected override Expression VisitMemberAccess(MemberExpression member)
        {
            System.Type elementType = Utils.TypeHelper.GetElementType(member.Type);
            // Only a collection-typed member whose element is an entity becomes a root, and such a
            // root has no view name. Every other member is visited normally.
            return elementType != member.Type && Utils.TypeHelper.IsEntityType(elementType) ? CreateRootPlan(elementType, null) : base.VisitMemberAccess(member);
        }

        protected override Expression VisitMethodCall(MethodCallExpression methodCall)
        {
            SqoBase sqo = CreateSqo(methodCall, _provider.UnitOfWork);
            if (sqo == null)
            {
                // A name with no Sqo and no scalar translator ends the build with a not-supported
                // error naming the method.
                throw ExceptionBuilder.MethodNotSupported(methodCall.Method);
            }

            // The base visit is not called, so the call's source and arguments are reached only
            // through the Sqo, which receives this builder.
            return sqo.Evaluate(this, methodCall);
        }

        private static SqoBase CreateSqo(MethodCallExpression methodCall, IUnitOfWork unitOfWork)
        {
            // Matching is on the method name alone, not the declaring type. Single and First pass
            // a flag marking their OrDefault forms.
            switch (methodCall.Method.Name)
            {
                case "Where": return new Where(unitOfWork);
                case "Select": return new Select(unitOfWork);
                case "SelectMany": return new SelectMany(unitOfWork);
                case "Join": return new Sqo.Join(unitOfWork);
                case "GroupJoin": return new GroupJoin(unitOfWork);
                case "OrderBy": return new OrderBy(unitOfWork);
                case "OrderByDescending": return new OrderByDescending(unitOfWork);
                case "ThenBy": return new ThenBy(unitOfWork);
                case "ThenByDescending": return new ThenByDescending(unitOfWork);
                case "Reverse": return new Reverse(unitOfWork);
                case "Skip": return new Skip(unitOfWork);
                case "SkipWhile": return new SkipWhile(unitOfWork);
                case "Take": return new Take(unitOfWork);
                case "TakeWhile": return new TakeWhile(unitOfWork);
                case "Single": return new Single(unitOfWork, false);
                case "SingleOrDefault": return new Single(unitOfWork, true);
                case "First": return new First(unitOfWork, false);
                case "FirstOrDefault": return new First(unitOfWork, true);
                case "Distinct": return new Distinct(unitOfWork);
                case "GroupBy": return new GroupBy(unitOfWork);
                case "DefaultIfEmpty": return new DefaultIfEmpty(unitOfWork);
                case "Concat": return new Concat(unitOfWork);
                case "Union": return new Union(unitOfWork);
                case "Intersect": return new Intersect(unitOfWork);
                case "OfType": return new OfType(unitOfWork);
                case "SequenceEqual": return new SequenceEqual(unitOfWork);
                case "IncludeDeleted": return new IncludeDeleted(unitOfWork);
                case "IncludeFiltered": return new IncludeFiltered(unitOfWork);
                case "WithAggregate": return new WithAggregate(unitOfWork);
                case "WithViewName": return new WithViewName(unitOfWork);
                case "WithHints": return new WithHints(unitOfWork);
                case "WithProviderOptions": return new WithProviderOptions(unitOfWork);
                case "Remove": return new Remove(unitOfWork);
                // Names not listed go to the scalar translators, and a null from them leads to the
                // error above.
                default: return ScalarCriteriaSqo.GetTranslator(methodCall.Method, unitOfWork);
            }
        }
    }
}

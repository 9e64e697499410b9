/*
 * Collects the state of one LINQ query while the translator walks its expression tree, then runs
 * it. Translator callbacks push and pop QueryExpression fragments on an operand stack, so each
 * operator combines what its operands left on top of it. Type contexts form a chain used to
 * resolve members, and post-processors are queued to transform the raw result. Execute must come
 * last: it turns the single remaining stack entry into the Query's filter, hands the Query and
 * unit of work to the chosen Strategy, and then applies the post-processors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
    // Applies Translator and Strategy, and stores other state (execution options)
    internal class LinqQueryExecutionPlan
    {
        private readonly Query _query = new Query();
        /// <summary>
        /// Operand stack shared with the translator. Visiting a subexpression pushes its fragment,
        /// and the caller pops it right after, so a complete filter leaves exactly one entry here.
        /// </summary>
        private readonly Stack<QueryExpression> _expressionStack = new Stack<QueryExpression>();
        /// <summary>
        /// PostProcess runs these with the last registered first, and empties the stack as it goes.
        /// </summary>
        private readonly Stack<Func<object, object>> _postProcessors = new Stack<Func<object, object>>();

        private QueryStrategy _strategy;
        private TypeContext _currentTypeContext;
        private IUnitOfWork _unitOfWork;

        public LinqQueryExecutionPlan(IUnitOfWork unitOfWork, string viewName)
        {
            _unitOfWork = unitOfWork;
            _query.ViewName = viewName;
        }

        internal IUnitOfWork UnitOfWork
        {
            get
            {
                return _unitOfWork;
            }
        }

        internal void SetTypeContext(TypeContext typeContext)
        {
            // Links the new context to the previous one, building a chain whose newest entry is
            // current; ResolveSelectorPropertyName looks one step down this chain.
            typeContext.InnerTypeContext = _currentTypeContext;
            _currentTypeContext = typeContext;
        }


        private void LoadFinalQueryExpression()
        {
            // With zero entries or several entries left, no filter is set and
            // Query.QueryExpression keeps whatever it already had.
            if (_expressionStack.Count == 1)
            {
                // PopPredicate turns a lone boolean member such as u => u.IsActive into IsActive =
                // true. The resolver then works against the entity type that the translator set
                // from the query root.
                QueryExpression expression = PopPredicate();
                var pathResolver = new DeferredPathResolver(Query.EntityType);
                Query.QueryExpression = pathResolver.Visit(expression);
            }
        }

        internal string ResolveMember(MemberInfo mi)
        {
            // Assumes SetTypeContext has already run; with no current context this dereferences
            // null.
            return _currentTypeContext.ResolveMember(mi, Query.EntityType);
        }

        internal string ResolveSelectorPropertyName(MethodCallExpression selectExpression, string defaultName)
        {
            if (selectExpression != null)
            {
                // Argument 1 is taken as the selector lambda, e.g. x => x.Total. If its body is a
                // supported member access, the member name ("Total") is returned; otherwise
                // defaultName is returned, as it also is for a null call.
                LambdaExpression propertySelector = selectExpression.ArgumentAsLambda(1);
                if (_currentTypeContext != null && _currentTypeContext.InnerTypeContext != null)
                {
                    propertySelector = _currentTypeContext.InnerTypeContext.ElideSubexpressions(propertySelector);
                }
                
                var selectorMemberExpression = propertySelector.Body as MemberExpression;
                if (selectorMemberExpression != null && ProjectionBuilder.IsSupportedMemberExtractor(selectorMemberExpression))
                {
                    return selectorMemberExpression.Member.Name;
                }
            }

            return defaultName;
        }

        internal QueryExpression Pop()
        {
            // Returns null on an empty stack instead of throwing, so callers get null when a
            // subexpression pushed nothing.
            if (_expressionStack.Count == 0)
            {
                return null;
            }

            return _expressionStack.Pop();
        }

        internal QueryExpression PopPredicate()
        {
            if (_expressionStack.Count == 0)
            {
                return null;
            }

            QueryExpression e = _expressionStack.Pop();

            // Bare identifiers and paths are not predicates by themselves, so each is compared
            // with the literal true.
            if ((e is DeferredPathExpression || e is DeferredIdentifierExpression || e is IdentifierExpression || e is PathExpression || e is LiftedPathExpression))
            {
                return new DeferredPredicateExpression(e, RelationalOperator.EqualTo, new LiteralExpression(true));
            }
            
            return e;
        }

        internal void Push(QueryExpression expression)
        {
            _expressionStack.Push(expression);
        }

        internal void PushPredicateExpression(QueryExpression leftHandSide, RelationalOperator relationalOperator, QueryExpression rightHandSide)
        {
            // Only identifier or path left sides yield a predicate; any other left side pushes
            // nothing.
            var identifierExpression = leftHandSide as DeferredIdentifierExpression;
            if (identifierExpression != null)
            {
                var pred = new DeferredPredicateExpression(identifierExpression, relationalOperator, rightHandSide);
                Push(pred);
                return;
            }

            var pathExpression = leftHandSide as DeferredPathExpression;
            // object.Equals checks the reference against null without going through any operator
            // overloads on the expression types.
            if (!Equals(pathExpression, null))
            {
                QueryExpression pred = new DeferredPredicateExpression(pathExpression, relationalOperator, rightHandSide);
                Push(pred);
            }
        }

        internal void PushBinaryFunctionExpression(string function, QueryExpression leftHandSide, QueryExpression rightHandSide)
        {
            // The function wraps whichever operand can carry it. The left side gets index 0 with
            // the right side as an extra argument; otherwise the right side gets index 1 with the
            // left side as the argument. If neither operand can carry it, a LightSpeedException is
            // thrown.
            IFunctionWrappableExpression fwe = leftHandSide as IFunctionWrappableExpression;
            if (fwe != null)
            {
                IFunctionWrappableExpression func = fwe.AddFunction(function, 0, rightHandSide);
                Push((QueryExpression)func);
                return;
            }

            fwe = rightHandSide as IFunctionWrappableExpression;
            if (fwe != null)
            {
                IFunctionWrappableExpression func = fwe.AddFunction(function, 1, leftHandSide);
                Push((QueryExpression)func);
                return;
            }

            string message = StringUtils.FormatInvariant(Resources.FunctionBeingAppliedToNonFunctionWrappableExpressions, leftHandSide, rightHandSide);
            throw new LightSpeedException(message);
        }

        internal void PushPredicateParameterReference()
        {
            // we will do our best to map the projection... use property from last projector
            string propertyName = null;
            ProjectionStrategy projectionStrategy = Strategy as ProjectionStrategy;
            if (projectionStrategy != null)
            {
                // Keeps the name from the last projector whose body is a member access, so x =>
                // x.Id followed by x => x.Name gives Name. If none is found, nothing is pushed.
                foreach (var projector in projectionStrategy.Projectors)
                {
                    var me = projector.Body as MemberExpression;
                    if (me != null)
                    {
                        propertyName = me.Member.Name;
                    }
                }
            }

            if (propertyName != null)
            {
                Push(new DeferredIdentifierExpression(_currentTypeContext, propertyName));
            }
        }

        /// <summary>
        /// Pushes a member chain expression with a nested member expression (e.g., u.Store.Books where Book is a relationship property on Store)
        /// </summary>
        /// <param name="memberChain"></param>
        internal void PushMemberChain(IList<MemberInfo> memberChain)
        {
            var pathExpression = new DeferredPathExpression(_currentTypeContext, memberChain);
            Push(pathExpression);
        }

        internal void RegisterPostProcessor(Func<object, object> postProcessor)
        {
            _postProcessors.Push(postProcessor);
        }

        private object PostProcess(Object result)
        {
            // Stack order means registering A and then B yields A(B(result)). Popping empties the
            // stack, so a later call applies none.
            while (_postProcessors.Count > 0)
            {
                Func<object, object> pp = _postProcessors.Pop();
                result = pp(result);
            }

            return result;
        }

        internal object Execute()
        {
            // The filter must be loaded before the strategy runs. Strategy is dereferenced here,
            // so it must already be set.
            LoadFinalQueryExpression();
            object result = Strategy.Execute(Query, _unitOfWork);
            return PostProcess(result);
        }

        internal Query Query
        {
            get { return _query; }
        }

        internal QueryStrategy Strategy
        {
            get { return _strategy; }
            set { _strategy = value; }
        }
    }
}

/*
 * Runs several inner query plans in order and folds their list results into one, using the set
 * operation named by Action: concatenation, union or intersection. Each inner plan executes
 * immediately against the same unit of work with its own return type, and the first result seeds
 * the fold. For sequence equality, the first two results are compared and the boolean is returned
 * at once. With no inner plans the result is null.
 */
using System.Collections.Generic;
using System.Collections;
using Mindscape.LightSpeed.Querying;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Utils;
using System;

namespace Mindscape.LightSpeed.Linq.Plan
{
    internal sealed class MultipleQueryPlan : LinqQueryPlanExpression
    {
        /// <summary>
        /// Inner plans are filled through InnerPlans, and their order sets the order of the fold.
        /// </summary>
        readonly List<LinqQueryPlanExpression> _innerPlans = new List<LinqQueryPlanExpression>();

        public MultipleQueryPlan(Query query) : base(query, (ExpressionType)1301)
        {
        }
        
        internal List<LinqQueryPlanExpression> InnerPlans { get { return _innerPlans; } }

        public override object ExecuteImmediate(IUnitOfWork unitOfWork, Type returnType)
        {
            var elementType = TypeHelper.GetElementType(returnType);
            IList reducedSequence = null;

            foreach (var plan in _innerPlans)
            {
                // A result that is not an IList becomes null through the as cast.
                var sequence = plan.ExecuteImmediate(unitOfWork, plan.ReturnType) as IList;

                // The first plan's list is taken unchanged, so with one inner plan Action is never
                // checked.
                if (reducedSequence == null)
                {
                    reducedSequence = sequence;
                }
                else
                {
                    switch(Action)
                    {
                        case LinqQueryExecutionAction.Concat: 
                            reducedSequence = SetHelper.Concat(elementType, reducedSequence, sequence);
                            break;
                        case LinqQueryExecutionAction.Union:
                            reducedSequence = SetHelper.Union(elementType, reducedSequence, sequence);
                            break;
                        case LinqQueryExecutionAction.Intersect:
                            reducedSequence = SetHelper.Intersect(elementType, reducedSequence, sequence);
                            break;
                        case LinqQueryExecutionAction.SequenceEqual:
                            return SetHelper.AreEqual(reducedSequence, sequence);
                        default:
                            throw new NotSupportedException("Invalid Action for a MultipleQueryPlan");
                    }
                }
            }

            return reducedSequence;
        }
    }
}

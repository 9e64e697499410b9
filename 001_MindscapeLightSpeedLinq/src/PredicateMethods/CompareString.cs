/*
 * Translates the Visual Basic CompareString helper by visiting and popping its first two arguments
 * only. It pushes a PredicateMethodExpression that records both operands. VisitBinary later
 * unwraps this expression when it is the left side of a comparison, so the two strings end up
 * compared directly.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class CompareString : PredicateMethodBase
    {
        internal override IEnumerable<string> DeclaringTypeName
        {
            get { yield return "Microsoft.VisualBasic.CompilerServices.Operators"; }
        }

        internal override void OnVisit(LinqQueryTranslator visitor, MethodCallExpression expression)
        {
            visitor.Visit(expression.Arguments[0]);
            var lhsQueryExpression = visitor.Plan.Pop();

            visitor.Visit(expression.Arguments[1]);
            var rhsQueryExpression = visitor.Plan.Pop();

            PredicateMethodExpression me = new PredicateMethodExpression();
            me.Lhs = lhsQueryExpression;
            me.Rhs = rhsQueryExpression;
            me.Method = PredicateMethod.VisualBasicStringCompare;

            visitor.Plan.Push(me);
        }
    }
}

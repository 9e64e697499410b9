/*
 * Trace takes an expression tree and returns without doing anything; the class derives from
 * ExpressionVisitor but overrides nothing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
    internal class LinqExpressionTracer : ExpressionVisitor
    {
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "expr", Justification = "Used if TRACE_LINQ_EXPRESSIONS defined")]
        internal static void Trace(Expression expr)
        {
        }
    }
}

/*
 * Searches an expression tree for a subexpression whose type is assignable to a given type. Find
 * creates a new finder for each call, visits the tree, and returns the recorded match, or null
 * when nothing matches.
 */
using System;
using Mindscape.LightSpeed.Linq.Plan;
using System.Linq.Expressions;
using ExpressionVisitor = Mindscape.LightSpeed.Linq.Plan.ExpressionVisitor;

namespace Mindscape.LightSpeed.Linq.Utils
{
    sealed class TypedSubtreeFinder : ExpressionVisitor
    {
        private TypedSubtreeFinder(Type type)
        {
            this.type = type;
        }

        public static Expression Find(Expression expression, Type type)
        {
            TypedSubtreeFinder finder = new TypedSubtreeFinder(type);
            finder.Visit(expression);
            return finder.root;
        }

        private Expression root;
        private Type type;

        internal override Expression Visit(Expression exp)
        {
            Expression expr = base.Visit(exp);
            // Only the first match is kept, and the test uses the expression that base.Visit
            // returns rather than the input.
            if (this.root == null && expr != null && this.type.IsAssignableFrom(expr.Type))
            {
                this.root = expr;
            }
            return expr;
        }
    }
}

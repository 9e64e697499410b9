/*
 * Four cases naming how grouped query results are handled.
 */
using System;
using System.Linq.Expressions;

namespace Mindscape.LightSpeed.Linq.Plan
{
    internal enum GroupResultsTypeHandler
    {
        Standard,
        Entity,
        Char,
        GenericType
    }
}

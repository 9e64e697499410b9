/*
 * Reduces an interim query result to one value for single-element operators. One flag chooses
 * whether an empty result yields a default or throws. The other chooses whether more than one
 * element throws or the first element is taken.
 */
using System;
using System.Collections;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Plan
{
    internal class LimitToSingleResult
    {
        public Boolean ThrowOnMultipleResults { get; set; }
        public Boolean SupplyDefault { get; set; }

        internal Object ApplyTo(Object interimResult, Type returnType)
        {
            // A list is judged by its count; with ThrowOnMultipleResults false, a three-element
            // list gives its first element.
            if (interimResult is IList)
            {
                var interimResultAsList = ((IList)interimResult);
                switch (interimResultAsList.Count)
                {
                    case 0:
                        if (SupplyDefault)
                            return TypeHelper.GetDefault(returnType);
                        else
                            throw new InvalidOperationException("Sequence contains no elements");
                            
                    case 1:
                        return interimResultAsList[0];
                    default:
                        if (ThrowOnMultipleResults)
                            throw new InvalidOperationException("Sequence contains more than one element");
                        else
                            return interimResultAsList[0];
                }
            }
            else
            {
                // if we're not a collection, then who knows, maybe deferred execution changes things?
                if (interimResult == null)
                {
                    // A null non-list result is treated as an empty sequence, and any other
                    // non-list value is returned as it is.
                    if (SupplyDefault)
                        return TypeHelper.GetDefault(returnType);
                    
                    throw new InvalidOperationException("Sequence contains no elements");
                }
                else
                    return interimResult;
            }
        }
    }
}

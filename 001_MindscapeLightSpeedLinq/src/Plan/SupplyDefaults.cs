/*
 * Fills in a default for an empty interim result: an empty list gains one element, a null scalar
 * is replaced, and a zero count becomes one. The default is SpecifiedDefault when set, otherwise
 * the helper's default for returnType.
 */
using System;
using System.Collections;
using Mindscape.LightSpeed.Linq.Utils;
using System.Globalization;

namespace Mindscape.LightSpeed.Linq.Plan
{
    internal sealed class SupplyDefaults
    {
        internal object SpecifiedDefault { get; set; }

        internal object ApplyTo(object interimResult, LinqQueryExecutionAction action, Type returnType)
        {
            if (interimResult is IList)
            {
                var interimResultAsList = ((IList)interimResult);
                if (interimResultAsList.Count == 0)
                {
                    // The list is changed in place, so the same list object, now holding one
                    // element, is returned.
                    interimResultAsList.Add(SpecifiedDefault ?? TypeHelper.GetDefault(returnType));
                }
            }
            else
            {
                if (action == LinqQueryExecutionAction.Count)
                {
                    var resultAsLong = Convert.ToInt64(interimResult, CultureInfo.InvariantCulture);
                    // A zero count becomes 1, matching the single element an empty list receives
                    // above; any other count is returned unchanged.
                    if (resultAsLong == 0)
                        return 1;
                    else
                        return interimResult;
                }
                else
                {
                    if (interimResult == null)
                        return SpecifiedDefault ?? TypeHelper.GetDefault(returnType);
                    else
                        return interimResult;
                }
            }

            return interimResult;
        }
    }
}

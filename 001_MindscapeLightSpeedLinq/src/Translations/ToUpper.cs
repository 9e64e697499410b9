/*
 * Translates a parameterless ToUpper call into the UPPER function wrapped around the target
 * expression; passing any argument throws NotSupportedException.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
    using System;

    using Mindscape.LightSpeed.Querying;

    internal class ToUpper : TranslatableMethod
    {
        public override QueryExpression Apply(QueryExpression applyTo, DataProvider provider, params QueryExpression[] arguments)
        {
            if (arguments.Length > 0)
            {
                throw new NotSupportedException();
            }

            // The target must implement IFunctionWrappableExpression, or this cast throws.
            return (QueryExpression)((IFunctionWrappableExpression)applyTo).AddFunction("UPPER", 0, TranslatableMethod.NoArguments);
        }
    }
}

/*
 * Maps a reflected property from a LINQ expression to its query translator, choosing first by
 * declaring type and then by upper-cased property name; GetTranslator sets Member on any non-null
 * result. Unknown properties give null, with no fallback lookup.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
    using System;
    using System.Reflection;

    internal static class TranslatableProperties
    {
        private static TranslatableProperty GetTranslatorCore(PropertyInfo property)
        {
            // Translate to a function
            if (property.DeclaringType == typeof(string))
            {
                // String supports only Length; any other string property returns null.
                switch (property.Name.ToUpperInvariant())
                {
                    case "LENGTH":   
                        return new Length();
                }
                return null;
            }
            else if (property.DeclaringType == typeof(DateTime))
            {
                // DateTime supports Date and the calendar and clock parts down to seconds;
                // Millisecond, DayOfWeek and the rest yield null.
                switch (property.Name.ToUpperInvariant())
                {
                    case "DATE":
                        return new Date();
                    case "DAY":
                        return new Day();
                    case "HOUR":
                        return new Hour();
                    case "MINUTE":
                        return new Minute();
                    case "MONTH":
                        return new Month();
                    case "SECOND":
                        return new Second();
                    case "YEAR":
                        return new Year();
                }

                return null;
            }
            else if (property.DeclaringType.IsGenericType &&
                     property.DeclaringType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                // Nullable<T>.HasValue and Value are translated; Value maps to a translator that
                // passes the expression through unchanged.
                switch (property.Name.ToUpperInvariant())
                {
                    case "HASVALUE":
                        return new HasValue();
                    case "VALUE":
                        return new Value();
                }

                return null;
            }
            else if (property.DeclaringType.FullName.StartsWith("System.Data", StringComparison.OrdinalIgnoreCase))
            {
                // Any type whose full name starts with System.Data, compared ignoring case,
                // supports only Value, again as a pass-through.
                switch (property.Name.ToUpperInvariant())
                {
                    case "VALUE":
                        return new Value();
                }

                return null;
            }

            // Properties on any other declaring type are not translatable.
            return null;
        }

        internal static TranslatableProperty GetTranslator(PropertyInfo property)
        {
            var result = GetTranslatorCore(property);
            if (result != null)
            {
                result.Member = property;
            }

            return result;
        }
    }
}

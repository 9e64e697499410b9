/*
 * Maps a reflected method from a LINQ expression to the object that translates it into a query
 * function. GetTranslator calls GetTranslatorCore, which matches the method name
 * case-insensitively and, for shared names such as Contains, Max or ToString, also checks the
 * declaring type. Names with no case here fall back to a lookup of registered server functions. A
 * null result means the method cannot be translated, and only non-null results get their Member
 * set to the method.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;

    using Mindscape.LightSpeed.Querying;

    using MethodInfo = System.Reflection.MethodInfo;

    internal static class TranslatableMethods
    {
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Simple switch statement")]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Simple switch statement")]
        private static TranslatableMethod GetTranslatorCore(MethodInfo method)
        {
            // Upper-casing with the invariant culture makes the match case-insensitive, so
            // contains and CONTAINS land in the same case.
            switch (method.Name.ToUpperInvariant())
            {
                case "ABS":
                    return new Abs();
                case "ACOS":
                    return new Acos();
                case "ADDDAYS":
                    return new AddDays();
                case "ADDHOURS":
                    return new AddHours();
                case "ADDMILLISECONDS":
                    return new AddMilliseconds();
                case "ADDMINUTES":
                    return new AddMinutes();
                case "ADDMONTHS":
                    return new AddMonths();
                case "ADDSECONDS":
                    return new AddSeconds();
                case "ADDYEARS":
                    return new AddYears();
                case "ASIN":
                    return new Asin();
                case "ATAN":
                    return new Atan();
                case "ATAN2":
                    return new Atan2();
                case "CEILING":
                    return new Ceiling();
                case "COMPARESTRING":
                    return new CompareString();
                    
                // Only string.CompareTo is translated; on any other type this returns null
                // straight away and skips the server function lookup below, as do the other
                // type-checked cases that end in return null.
                case "COMPARETO":
                    if (method.DeclaringType == typeof(string))
                    {
                        return new StringCompareTo();
                    }

                    return null;
                    
                case "CONCAT":
                    if (method.DeclaringType == typeof(string))
                    {
                        return new ConcatString();
                    }

                    return null;

                case "CONTAINS":
                    if (method.DeclaringType == typeof(string))
                    {
                        return new Contains();
                    }

                    // Queryable.Contains yields null rather than a translator.
                    if (method.DeclaringType == typeof(Queryable))
                    {
                        return null;
                    }

                    // An Enumerable.Contains whose single type argument is char, such as one
                    // called on a string seen as a character sequence, is handled like string
                    // Contains; any other element type goes to SequenceContains.
                    if (method.DeclaringType == typeof(Enumerable))
                    {
                        var typeArguments = method.GetGenericArguments();
                        if (typeArguments.Length == 1 && typeArguments[0] == typeof(char))
                        {
                            return new Contains();
                        }
                        else
                        {
                            return new SequenceContains();
                        }
                    }

                    // Contains declared on any other type, for example an instance method of a
                    // collection class, goes to CollectionContains.
                    return new CollectionContains();

                case "COS":
                    return new Cos();
                case "ENDSWITH":
                    return new EndsWith();
                case "EQUALS":
                    return new EqualsMethod();
                case "EXP":
                    return new Exp();
                case "FLOOR":
                    return new Floor();
                // Matches the method reflected as get_Chars, the getter of the string indexer, so
                // s[i] can be translated.
                case "GET_CHARS":
                    return new GetChars();
                case "ISNULLOREMPTY":
                    return new IsNullOrEmpty();
                case "LIKESTRING":
                    return new LikeString();
                case "LOG":
                    return new Log();
                case "LOG10":
                    return new Log10();
                // Only System.Math.Max is handled; a Max from another type, such as the LINQ
                // aggregate, returns null.
                case "MAX":
                    if (method.DeclaringType == typeof(System.Math))
                    {
                        return new Max();
                    }

                    return null;
                case "MIN":
                    if (method.DeclaringType == typeof(System.Math))
                    {
                        return new Min();
                    }

                    return null;
                // Only the Parameter method declared on CompiledQuery is translated.
                case "PARAMETER":
                    if (method.DeclaringType == typeof(CompiledQuery))
                    {
                        return new CompiledQueryParameter();
                    }

                    return null;
                case "REPLACE":
                    return new Replace();
                case "SIGN":
                    return new Sign();
                case "SIN":
                    return new Sin();
                case "SQRT":
                    return new Sqrt();
                case "STARTSWITH":
                    return new StartsWith();
                case "SUBSTRING":
                    return new Substring();
                case "TAN":
                    return new Tan();
                case "TOINT32":
                    return new ConvertToInt32();
                case "TOLOWER":
                    return new ToLower();
                case "TOSTRING":
                    // Convert.ToString gets its own translator; ToString declared on any other
                    // type uses the general ToString translator.
                    if (method.DeclaringType == typeof(System.Convert))
                    {
                        return new ConvertToString();
                    }

                    return new ToString();
                case "TOUPPER":
                    return new ToUpper();
                case "TRIM":
                    return new Trim();
            }

            // Names not listed above are looked up as registered server functions; a
            // KeyNotFoundException from the lookup means none is registered, and the method ends
            // with null.
            try
            {
                var serverFunction = ServerFunctionDescriptor.GetServerFunction(method);
                return new UserTranslatableMethod(serverFunction);
            }
            catch (KeyNotFoundException)
            {
            }

            return null;
        }

        /// <summary>
        /// Member is set only on a non-null result; since every path in GetTranslatorCore creates a
        /// new instance, assigning Member never changes a translator handed out by an earlier call.
        /// </summary>
        internal static TranslatableMethod GetTranslator(MethodInfo method)
        {
            var result = GetTranslatorCore(method);
            if (result != null)
            {
                result.Member = method;
            }

            return result;
        }
    }
}

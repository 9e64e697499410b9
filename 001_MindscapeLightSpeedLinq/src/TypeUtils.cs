/*
 * Reflection helpers for working with runtime types: a type's default value, the IEnumerable<T> a
 * type implements and its element type, typed lists built at runtime, conversion into possibly
 * nullable targets, checks for Entity-typed properties, and lookup of a generic method by exact
 * parameter types. FindIEnumerable is the shared core, used by GetElementType and
 * IsEntityCollectionType. All members are static and share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// Utility methods for operating on Types
    /// </summary>
    internal static class TypeUtils
    {
        /// <summary>
        /// Closes Defaulter&lt;T&gt; over the runtime type and reads its private static Default
        /// property through InvokeMember, so an int yields a boxed 0, a bool a boxed false, and any
        /// reference type null.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Type.InvokeMember", Justification = "NonPublic method being reflected is private to this class")]
        internal static object Default(this Type type)
        {
            Type helperType = typeof(Defaulter<>).MakeGenericType(type);
            return helperType.InvokeMember("Default", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetProperty, null, null, null, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lets default(T) be evaluated for a Type known only at runtime.
        /// </summary>
        private static class Defaulter<T>
        {
            internal static T Default { get { return default(T); } }
        }

        /// <summary>
        /// Returns T of the IEnumerable&lt;T&gt; the type implements, or the input type itself when
        /// none is found; int[] gives int, while string gives string.
        /// </summary>
        internal static Type GetElementType(Type seqType)
        {
            Type ienum = FindIEnumerable(seqType);

            if (ienum == null) return seqType;

            return ienum.GetGenericArguments()[0];
        }

        /// <summary>
        /// Searches in a fixed order and returns the first hit: null and string are excluded
        /// (string would otherwise give IEnumerable&lt;char&gt;), then arrays, then the type's own
        /// generic arguments, then each interface recursively, then the base type chain.
        /// </summary>
        private static Type FindIEnumerable(Type seqType)
        {
            if (seqType == null || seqType == typeof(string))
                return null;

            if (seqType.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());

            if (seqType.IsGenericType)
            {
                // For List<Order> the argument Order gives IEnumerable<Order>, which List<Order>
                // is assignable to, so it is returned at once.
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    var elementType = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (elementType.IsAssignableFrom(seqType))
                    {
                        return elementType;
                    }
                }
            }

            Type[] ifaces = seqType.GetInterfaces();

            if (ifaces != null && ifaces.Length > 0)
            {
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);

                    if (ienum != null) return ienum;
                }
            }

            // The walk stops before object because object implements no IEnumerable<T>.
            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }

            return null;
        }

        /// <summary>
        /// Returns a new empty List&lt;targetType&gt; typed as the non-generic IList, so callers
        /// can fill it without knowing the element type at compile time.
        /// </summary>
        internal static IList CreateListOfType(Type targetType)
        {
            // Create a List<targetType> object
            return (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(targetType));
        }

        /// <summary>
        /// For a Nullable&lt;U&gt; target, DBNull becomes null and other values are converted to U
        /// with invariant culture and then wrapped. Non-nullable targets go straight to
        /// Convert.ChangeType, so "42" with target int? gives a boxed 42.
        /// </summary>
        internal static object NullableSafeConvert(object value, Type targetType)
        {
            Type nullable = Nullable.GetUnderlyingType(targetType);
            var convertNullable = nullable != null;

            if (convertNullable)
            {
                if (value == DBNull.Value)
                {
                    return null;
                }

                var nonNullableValue = Convert.ChangeType(value, nullable, CultureInfo.InvariantCulture);
                // Calls the Nullable<U>(U) constructor; boxing the result yields a boxed U.
                return Activator.CreateInstance(targetType, nonNullableValue);
            }

            return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when the named public property's type derives from Entity, or is a collection whose
        /// element type does. Both a missing property and an ambiguous name return false.
        /// </summary>
        internal static bool IsEntityProperty(Type type, String propertyName)
        {
            try
            {
                PropertyInfo property = type.GetProperty(propertyName);

                if (property == null)
                {
                    // Just no such property
                    return false;
                }

                Type targetType = property.PropertyType;

                return typeof(Entity).IsAssignableFrom(targetType) || IsEntityCollectionType(property.PropertyType);
            }
            catch (AmbiguousMatchException)
            {
                // Property name was ambiguous, ignore this for now.
                return false;
            }            
        }

        /// <summary>
        /// String and non-enumerable types give false. Passing the found IEnumerable&lt;X&gt; to
        /// GetElementType yields X.
        /// </summary>
        internal static bool IsEntityCollectionType(Type type)
        {
            var seqType = FindIEnumerable(type);
            if (seqType == null)
            {
                // Not enumerable, so not a collection type
                return false;
            }

            // Extract the Enumerable type to see whether it is an entity type
            var elementType = GetElementType(seqType);
            return typeof(Entity).IsAssignableFrom(elementType);
        }

        /// <summary>
        /// Scans public methods for a generic definition with the given name, generic parameter
        /// count and parameter count. Each parameter type must equal the matching argument type
        /// exactly, with no assignability. The first match in GetMethods order is returned, and
        /// null if none matches.
        /// </summary>
        internal static MethodInfo GetMethod(Type type, string name, int typeParameterCount, Type[] argumentTypes)
        {
            foreach (MethodInfo method in type.GetMethods())
            {
                if (method.Name == name && method.IsGenericMethodDefinition)
                {
                    if (method.GetGenericArguments().Length == typeParameterCount)
                    {
                        if (method.GetParameters().Length == argumentTypes.Length)
                        {
                            var parameters = method.GetParameters();

                            if (parameters.Length == argumentTypes.Length)
                            {
                                var hasMismatch = false;
                                for (int i = 0; i < argumentTypes.Length; i++)
                                {
                                    if (parameters[i].ParameterType != argumentTypes[i])
                                    {
                                        hasMismatch = true;
                                        break;
                                    }
                                }

                                if (!hasMismatch)
                                {
                                    return method;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}

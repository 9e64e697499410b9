/*
 * Reflection and expression helpers. They find the element type of a sequence, peel unary and
 * lambda wrappers off expressions to reach lambdas and result types, recognise entity, grouping,
 * through-association and anonymous types, and convert raw database values to target types.
 * NullableSafeConvert handles null and DBNull for nullable targets and passes real conversion to
 * NonNullableConvert, which tries enum, Guid-from-string, the context's provider adapter and
 * finally Convert.ChangeType, in that order. No state is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Plan;

namespace Mindscape.LightSpeed.Linq.Utils
{
    internal static class TypeHelper
    {
        #region type stuff

        /// <summary>
        /// Returns null for null and for string, so text is not treated as a char sequence. Arrays
        /// map straight to their element type; a generic type is tried against each of its own
        /// arguments; otherwise interfaces and then base classes are searched recursively. Example:
        /// Dictionary&lt;K,V&gt; matches neither IEnumerable&lt;K&gt; nor IEnumerable&lt;V&gt;
        /// through its arguments and is resolved via its interfaces to
        /// IEnumerable&lt;KeyValuePair&lt;K,V&gt;&gt;.
        /// </summary>
        public static Type FindIEnumerable(Type seqType)
        {
            if (seqType == null || seqType == typeof(string))
                return null;
            if (seqType.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            if (seqType.IsGenericType)
            {
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                    {
                        return ienum;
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
            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }
            return null;
        }

        /// <summary>
        /// Non-sequence types, string included, come back unchanged: List&lt;Order&gt; gives Order,
        /// int gives int.
        /// </summary>
        public static Type GetElementType(Type seqType)
        {
            Type ienum = FindIEnumerable(seqType);
            if (ienum == null) return seqType;
            return ienum.GetGenericArguments()[0];
        }

        public static bool IsNullableType(Type type)
        {
            return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// A null type, reference types and Nullable&lt;T&gt; give null; other value types are
        /// instantiated, giving 0 for int or false for bool.
        /// </summary>
        public static object GetDefault(Type type)
        {

            if (type == null) return null;
            bool isNullable = !type.IsValueType || TypeHelper.IsNullableType(type);
            return isNullable ? null : Activator.CreateInstance(type);
        }

        /// <summary>
        /// Peels unary nodes and lambdas down to the body. Because Convert is unary too, the type
        /// before conversion is reported: for x =&gt; (object)x.Age the result is int, not object.
        /// </summary>
        public static Type ExtractReturnType(Expression expression)
        {
            var unary = expression as UnaryExpression;
            var lambda = expression as LambdaExpression;
            var member = expression as MemberExpression;

            if (unary != null)
            {
                return ExtractReturnType(unary.Operand);
            }

            if (lambda != null)
            {
                return ExtractReturnType(lambda.Body);
            }

            if (member != null)
            {
                return member.Type;
            }

            return expression.Type;
        }

        /// <summary>
        /// Looks through Quote and other unary nodes; returns null when no lambda is reached.
        /// </summary>
        public static LambdaExpression ExtractLambda(Expression expression)
        {
            var unary = expression as UnaryExpression;
            if (unary != null)
            {
                return ExtractLambda(unary.Operand);
            }

            var lambda = expression as LambdaExpression;
            if (lambda != null)
            {
                return lambda;
            }

            return null;
        }

        /// <summary>
        /// Uses the lambda body's type, so the expression must contain a lambda.
        /// </summary>
        public static Type ExtractEntityType(Expression expression)
        {
            LambdaExpression lambda = TypeHelper.ExtractLambda(expression);

            return ExtractEntityType(lambda.Body.Type);
        }

        /// <summary>
        /// Follows generic arguments until an Entity subclass is reached; for a grouping interface
        /// the element argument, not the key, is followed, so IGrouping&lt;int, Order&gt; gives
        /// Order. A chain that never reaches an entity, such as IQueryable&lt;int&gt;, throws
        /// NotSupportedException.
        /// </summary>
        public static Type ExtractEntityType(Type type)
        {
            if (typeof(Entity).IsAssignableFrom(type))
            {
                return type;
            }

            if (type.IsGenericType && typeof(IQueryable<>).IsAssignableFrom(type.GetGenericTypeDefinition()))
            {
                return ExtractEntityType(type.GetGenericArguments()[0]);
            }

            if (type.IsGenericType && typeof(IEnumerable<>).IsAssignableFrom(type.GetGenericTypeDefinition()))
            {
                return ExtractEntityType(type.GetGenericArguments()[0]);
            }

            if (type.IsGenericType && typeof(EntityCollection<>).IsAssignableFrom(type.GetGenericTypeDefinition()))
            {
                return ExtractEntityType(type.GetGenericArguments()[0]);
            }

            if (type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition().Name.StartsWith("IGrouping", StringComparison.OrdinalIgnoreCase))
            {
                return ExtractEntityType(type.GetGenericArguments()[1]);
            }

            throw new NotSupportedException("Not an entity type");
        }

        /// <summary>
        /// Matches by name on any generic type, interface or class, unlike the interface-only
        /// grouping test above.
        /// </summary>
        public static bool IsGroupingType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition().Name.StartsWith("IGrouping", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Sequence wrappers are followed to their element type, an EntityCollection counts
        /// whatever its argument, and null gives false.
        /// </summary>
        internal static bool IsEntityType(Type type)
        {
            if (type == null)
                return false;

            if (typeof(Entity).IsAssignableFrom(type))
            {
                return true;
            }

            if (type.IsGenericType)
            {
                Type openType = type.GetGenericTypeDefinition();

                if ((((typeof(IQueryable<>).IsAssignableFrom(openType)) || (typeof(IEnumerable<>).IsAssignableFrom(openType))
                    || (typeof(IOrderedEnumerable<>).IsAssignableFrom(openType))) || (typeof(IOrderedQueryable<>).IsAssignableFrom(openType))))
                {
                    return IsEntityType(type.GetGenericArguments()[0]);
                }

                if (typeof(EntityCollection<>).IsAssignableFrom(openType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Non-generic types give false; generic ones are tested by their open definition against
        /// ThroughAssociation&lt;,&gt;.
        /// </summary>
        internal static bool IsThroughAssociation(Type type)
        {
            if (type.IsGenericType)
            {
                Type openType = type.GetGenericTypeDefinition();
                return typeof(ThroughAssociation<,>).IsAssignableFrom(openType);
            }

            return false;
        }
        
        /// <summary>
        /// The type must have a parameterless constructor and implement IList; entities are added
        /// one at a time in source order.
        /// </summary>
        public static IList ConvertToTypedList(this IList<Entity> source, Type type)
        {
            var outputList = Activator.CreateInstance(type) as IList;

            foreach (Entity entity in source)
            {
                outputList.Add(entity);
            }

            return outputList;
        }


        #region nullables

        /// <summary>
        /// String and Nullable&lt;T&gt; targets map null and DBNull to null; non-nullable targets
        /// pass every value, DBNull included, to NonNullableConvert. For int? and a long 5, the
        /// value is converted to int 5 and wrapped, and boxing the Nullable then yields a plain
        /// boxed int.
        /// </summary>
        internal static object NullableSafeConvert(LightSpeedContext context, object value, Type targetType)
        {
            Type nullableType = Nullable.GetUnderlyingType(targetType);
            bool isNullable = nullableType != null || targetType == typeof(string);

            if (isNullable)
            {
                if (value == DBNull.Value || value == null)
                {
                    return null;
                }

                if (nullableType == null)
                {
                    return NonNullableConvert(context, value, targetType);
                }

                object convertedInner = NonNullableConvert(context, value, nullableType);
                return Activator.CreateInstance(targetType, convertedInner);
            }

            return NonNullableConvert(context, value, targetType);
        }

        /// <summary>
        /// Enums are converted first to their underlying integral type and then to the enum, so a
        /// long 2 becomes the enum value 2 even if no member is defined for it.
        /// </summary>
        internal static object NonNullableConvert(LightSpeedContext context, object value, Type targetType)
        {
            if (targetType.IsEnum)
            {
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(targetType),
                                           CultureInfo.InvariantCulture);
                return Enum.ToObject(targetType, value);
            }

            if (targetType == typeof(Guid) && value is string)
            {
                return new Guid((string)value);
            }

            // A null context or adapter skips this step; otherwise the adapter decides whether it
            // handles this value and target pair.
            if (context != null && context.DataProviderAdapter != null && context.DataProviderAdapter.CanConvert(value, targetType))
            {
                return context.DataProviderAdapter.ConvertValue(value, targetType);
            }

            // The invariant culture makes string parsing, such as decimal separators, independent
            // of the thread culture.
            return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }
        #endregion

        /// <summary>
        /// All four tests must hold: compiler-generated, generic, a name containing AnonymousType,
        /// and a name starting with &lt;&gt; or VB$. A null type throws ArgumentException.
        /// </summary>
        internal static bool IsAnonymousType(Type type)
        {
            if (type == null)
            {
                throw new ArgumentException("type");
            }

            if (Attribute.IsDefined(type, typeof(CompilerGeneratedAttribute), false)
                        && type.IsGenericType && type.Name.Contains("AnonymousType")
                        && (type.Name.StartsWith("<>") || type.Name.StartsWith("VB$")))
            {
                return true;
            }

            return false;
        }
        #endregion    
}
}

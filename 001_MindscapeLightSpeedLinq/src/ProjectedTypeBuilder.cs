/*
 * Base for builders that turn each data record into a projected object. LoadConstructorArguments
 * must run first: it stores the projected field expressions, adds each non-literal one to the
 * query projection and records its reader column. GetValue then reads a value by its position in
 * that list. Literals are returned directly, and column values go through the matching field-map
 * function and a nullable-aware conversion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Logging;

namespace Mindscape.LightSpeed.Linq
{
	internal class ProjectedTypeBuilder
	{
		private ReadOnlyCollection<QueryExpression> _valueExpressions;
        /// <summary>
        /// One mapping function per projected value, in the same order as the value expressions.
        /// </summary>
        private readonly Func<Object, Object>[] _fieldMap;
        /// <summary>
        /// Maps a value's position to its reader column; literal positions have no entry.
        /// </summary>
        private readonly Dictionary<Int32, Int32> _usageIndexToReaderIndex = new Dictionary<int, int>();
		
		protected ProjectedTypeBuilder(IEnumerable<Func<Object, Object>> fieldMap)
		{
            _fieldMap = fieldMap.ToArray();
		}

		internal void LoadConstructorArguments(Query query, IList<QueryExpression> projectedFields)
		{
			_valueExpressions = new ReadOnlyCollection<QueryExpression>(projectedFields);

			for (int i = 0; i < projectedFields.Count; i++)
			{
				QueryExpression fieldExpression = projectedFields[i];
				
				// compile-time constants (e.g. 1 and "a" string values) are not included in the query projection
				if (!(fieldExpression is LiteralExpression))
                {
                    int readerIndex = AddFieldToProjection(query.Projection, fieldExpression);
                    _usageIndexToReaderIndex[i] = readerIndex;
                }
			}
		}

		internal Object CreateInstanceFromReader(NewExpression newExpression, IDataRecord record)
		{
			// A NewExpression without a constructor, as for a value type created with no
			// arguments, uses the parameterless path.
			if (newExpression.Constructor == null)
			{
				return Activator.CreateInstance(newExpression.Type);
			}
			else
			{
				Object[] constructorParameters = new Object[newExpression.Arguments.Count];

				for (int i = 0; i < constructorParameters.Length; i++)
				{
					constructorParameters[i] = GetValue(i, record, newExpression.Arguments[i].Type);
				}

                return newExpression.Constructor.Invoke(constructorParameters);
			}
		}

        protected Object GetValue(Int32 expressionIndex, IDataRecord record, Type targetType)
        {
            var literal = _valueExpressions[expressionIndex] as LiteralExpression;
            if (literal != null)
                return literal.Value;

            var result = _fieldMap[expressionIndex](record[_usageIndexToReaderIndex[expressionIndex]]);
            result = TypeHelper.NullableSafeConvert(null, result, targetType);
            return result;
        }

		protected static Int32 AddFieldToProjection(ProjectionCollection projections, QueryExpression projectedField)
		{
			// An existing projection entry is reused, so repeated expressions share one column; if
			// the projection holds A and B and B is added again, index 1 is returned.
			int usage = projections.IndexOf(projectedField);
			if (usage < 0)
			{
				projections.Add(projectedField);
				return projections.Count - 1;
			}
			else
			{
				return usage;
			}
		}
	}
}

/*
 * Builds one anonymous-type result per data record by calling the projection's constructor with
 * values read through the inherited column mapping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq
{
	internal class AnonymousTypeBuilder : ProjectedTypeBuilder, IProjectionBuilder
	{
		private readonly NewExpression _expression;

        public AnonymousTypeBuilder(NewExpression expression, IEnumerable<Func<Object, Object>> fieldMap)
            : base(fieldMap)
		{
			_expression = expression;
		}

        /// <summary>
        /// Anonymous types take every value as a constructor argument, so no member assignment
        /// follows.
        /// </summary>
        public object Build(LightSpeedContext context, IDataRecord record)
		{
            return CreateInstanceFromReader(_expression, record);
		}
	}
}

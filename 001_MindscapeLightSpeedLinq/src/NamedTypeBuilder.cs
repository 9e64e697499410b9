/*
 * Builds a named type from a projection of the form new T(args) { Member = value }. The
 * constructor runs first with the argument values, then each assigned property or field is set
 * from the same record. Values sit in one flat sequence, constructor arguments first and bindings
 * after, which matches the order in which the projected fields were loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq
{
	internal class NamedTypeBuilder : ProjectedTypeBuilder, IProjectionBuilder
	{
		private readonly MemberInitExpression _expression;

        public NamedTypeBuilder(MemberInitExpression expression, IEnumerable<Func<Object, Object>> fieldMap)
            : base(fieldMap)
        {
			_expression = expression;
		}

		public object Build(LightSpeedContext context, IDataRecord record)
		{
            Object instance = CreateInstanceFromReader(_expression.NewExpression, record);

			InitialiseMembersFromReader(_expression, record, instance);

			return instance;
		}

		internal void InitialiseMembersFromReader(MemberInitExpression memberInit, IDataRecord record, object instance)
		{
			for (int i = 0; i < memberInit.Bindings.Count; i++)
			{
				// Bindings follow the constructor arguments in that flat order; for example, with
				// two arguments the first binding reads value index 2.
				int expressionIndex = i + memberInit.NewExpression.Arguments.Count;
				MemberAssignment memberBinding = memberInit.Bindings[i] as MemberAssignment;
				
				if (memberBinding != null)
				{
					if (memberBinding.Member is PropertyInfo)
					{
						var property = (PropertyInfo)memberBinding.Member;
						Object value = GetValue(expressionIndex, record, property.PropertyType);

                        property.SetValue(instance, value, null);
					}
					else
					{
						var field = (FieldInfo)memberBinding.Member;
						Object value = GetValue(expressionIndex, record, field.FieldType);

                        field.SetValue(instance, value);
					}
				}
			}
		}
	}
}

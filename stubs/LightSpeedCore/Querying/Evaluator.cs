// Stand-in for the ORM core: evaluation of attribute paths, function chains and predicates against in-memory entities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mindscape.LightSpeed.Model;

namespace Mindscape.LightSpeed.Querying
{
  internal static class Evaluator
  {
    // the single value of an expression for a row (a to-many path gives its first value)
    public static object Evaluate(QueryExpression expression, Row row)
    {
      return expression == null ? null : expression.Evaluate(row);
    }

    public static object EvaluateAttribute(AttributePathExpressionBase path, Row row)
    {
      return EvaluateValues(path, row).FirstOrDefault();
    }

    // every value of a path for a row, its functions applied; an aggregate function folds the values
    // (over the path's to-many values, or over the group's rows when the row stands for a group)
    public static List<object> EvaluateValues(IAttributePathExpression path, Row row)
    {
      var functions = path.Functions.ToList();
      int aggregateAt = functions.FindIndex(f => Functions.IsAggregate(f.Name));
      var before = aggregateAt < 0 ? functions : functions.Take(aggregateAt).ToList();
      IEnumerable<Row> sources = aggregateAt >= 0 && row.Group != null ? row.Group : new[] { row };
      var values = new List<object>();
      foreach (var source in sources)
      {
        foreach (object value in Values(path, source))
        {
          values.Add(ApplyFunctions(value, before, source));
        }
      }
      if (aggregateAt < 0)
      {
        return values;
      }
      var aggregate = functions[aggregateAt];
      object result = Functions.Aggregate(aggregate.Name, values);
      return new List<object> { ApplyFunctions(result, functions.Skip(aggregateAt + 1).ToList(), row) };
    }

    private static object ApplyFunctions(object value, IList<FunctionExpression> functions, Row row)
    {
      foreach (var function in functions)
      {
        var args = function.Arguments.Select(a => Evaluate(a, row)).ToList();
        if (function.ImplicitArgumentIndex >= 0)
        {
          args.Insert(Math.Min(function.ImplicitArgumentIndex, args.Count), value);
        }
        value = Functions.Apply(function.Name, args);
      }
      return value;
    }

    // the raw values reached along a path "A.B.C": to-one associations are followed, to-many ones give many values
    public static IEnumerable<object> Values(IAttributePathExpression path, Row row)
    {
      string[] segments = path.AttributePath.Split('.');
      if (segments.Length == 1 && row.Query != null && row.Query.Subexpressions[segments[0]] != null && row.Root != null)
      {
        var subexpression = row.Query.Subexpressions[segments[0]];
        var subRow = row.For(row.Resolve(path));
        subRow.Query = null;
        return new[] { Evaluate(subexpression.Expression, subRow) };
      }
      Entity start = row.Resolve(path);
      bool bound = row.Bindings != null && !path.Functions.Any(f => Functions.IsAggregate(f.Name));
      IEnumerable<object> current = new object[] { start };
      for (int i = 0; i < segments.Length; i++)
      {
        bool last = i == segments.Length - 1;
        string segment = segments[i];
        Entity child;
        if (bound && row.Bindings.TryGetValue((start, string.Join(".", segments, 0, i + 1)), out child))
        {
          current = new object[] { child };
          continue;
        }
        current = current.SelectMany(o => Step(o, segment, last, path, row.UnitOfWork)).ToList();
      }
      return current;
    }

    // a criteria tree holds for a row when some binding of its to-many path prefixes to one child each
    // (or to none when there are no children) makes it true: conditions on the same collection meet in one child,
    // as with a join; a negation quantifies the prefixes first seen inside it, giving NOT EXISTS
    public static bool Holds(QueryExpression expression, Row row)
    {
      var prefix = FreePrefixes(expression, row).FirstOrDefault();
      if (prefix.Item2 == null)
      {
        object value = expression.Evaluate(row);
        return value is bool && (bool)value;
      }
      var children = Values(new IdentifierExpression(prefix.Item2), row.For(prefix.Item1).WithBindings(row.Bindings)).Cast<Entity>().ToList();
      if (children.Count == 0)
      {
        children.Add(null);
      }
      return children.Any(child => Holds(expression, row.With(prefix, child)));
    }

    private static IEnumerable<(Entity, string)> FreePrefixes(QueryExpression expression, Row row)
    {
      var logical = expression as LogicalExpression;
      if (logical != null)
      {
        return FreePrefixes(logical.Lhs, row).Concat(FreePrefixes(logical.Rhs, row));
      }
      var predicate = expression as PredicateExpression;
      if (predicate != null)
      {
        return FreePrefixes(predicate.IdentifierExpression, row).Concat(predicate.RhsExpressions.SelectMany(r => FreePrefixes(r, row)));
      }
      var path = expression as AttributePathExpressionBase;
      if (path == null || path.Functions.Any(f => Functions.IsAggregate(f.Name)))
      {
        return Enumerable.Empty<(Entity, string)>();
      }
      return PathPrefixes(path, row).Concat(path.Functions.SelectMany(f => f.Arguments).SelectMany(a => FreePrefixes(a, row)));
    }

    private static IEnumerable<(Entity, string)> PathPrefixes(IAttributePathExpression path, Row row)
    {
      Entity start = row.Resolve(path);
      if (start == null)
      {
        yield break;
      }
      string[] segments = path.AttributePath.Split('.');
      TypeModel model = TypeModel.GetTypeModel(start.GetType());
      for (int i = 0; i < segments.Length && model != null; i++)
      {
        var association = model.FindFieldModel(segments[i]) as AssociationModel;
        if (association == null)
        {
          yield break;
        }
        var prefix = (start, string.Join(".", segments, 0, i + 1));
        if (association is ToManyModel && (row.Bindings == null || !row.Bindings.ContainsKey(prefix)))
        {
          yield return prefix;
        }
        model = association.TargetTypeModel;
      }
    }

    private static IEnumerable<object> Step(object source, string segment, bool last, IAttributePathExpression path, IUnitOfWork unitOfWork)
    {
      if (source == null)
      {
        return new object[] { null };
      }
      var entity = source as Entity;
      if (entity == null)
      {
        var member = (System.Reflection.MemberInfo)source.GetType().GetProperty(segment) ?? source.GetType().GetField(segment);
        if (member == null)
        {
          throw new LightSpeedException("Unknown member " + segment + " on " + source.GetType().Name);
        }
        var property = member as System.Reflection.PropertyInfo;
        return new[] { property != null ? property.GetValue(source) : ((System.Reflection.FieldInfo)member).GetValue(source) };
      }
      var field = TypeModel.GetTypeModel(entity.GetType()).FindFieldModel(segment);
      if (field == null)
      {
        if (path.EntityType != null && entity.GetType().IsAssignableFrom(path.EntityType))
        {
          return new object[] { null };
        }
        throw new LightSpeedException("Unknown attribute " + segment + " on " + entity.GetType().Name);
      }
      if (field is ToOneModel)
      {
        return last ? new[] { ((AssociationModel)field).FKFieldModel.GetValue(entity) } : Related(entity, segment, unitOfWork).DefaultIfEmpty().Cast<object>();
      }
      if (field is ToManyModel)
      {
        return Related(entity, segment, unitOfWork).Cast<object>();
      }
      return new[] { field.GetValue(entity) };
    }

    // the entities an association of an entity leads to, from the held entities (soft-deleted ones left out)
    public static IEnumerable<Entity> Related(Entity entity, string name, IUnitOfWork unitOfWork)
    {
      if (entity == null)
      {
        return Enumerable.Empty<Entity>();
      }
      var association = TypeModel.GetTypeModel(entity.GetType()).FindFieldModel(name) as AssociationModel;
      if (association == null)
      {
        throw new LightSpeedException(name + " is not an association of " + entity.GetType().Name);
      }
      var inMemory = unitOfWork as UnitOfWork;
      if (association is ToOneModel)
      {
        object id = association.FKFieldModel.GetValue(entity);
        if (id == null || inMemory == null)
        {
          var holder = (IEntityHolder)association.GetValue(entity);
          return holder.IsLazy || holder.Value == null ? Enumerable.Empty<Entity>() : new[] { holder.Value };
        }
        var target = inMemory.FindById(association.TargetType, id);
        return target == null ? Enumerable.Empty<Entity>() : new[] { target };
      }
      if (inMemory == null)
      {
        return ((IEnumerable)association.GetValue(entity)).Cast<Entity>();
      }
      var fk = association.FKFieldModel;
      object parentId = entity.IdValue;
      return inMemory.Entities.Where(e => association.TargetType.IsInstanceOfType(e) && !e.IsSoftDeleted && Querying.Values.Compare(fk.GetValue(e), parentId) == 0).ToList();
    }

    public static object EvaluatePredicate(PredicateExpression predicate, Row row)
    {
      var lhs = EvaluateValues(predicate.IdentifierExpression, row);
      if (predicate.Operator == RelationalOperator.In)
      {
        var set = predicate.RhsExpressions.SelectMany(r => RhsValues(r, row)).ToList();
        return lhs.Any(l => l != null && set.Any(s => Querying.Values.Compare(l, s) == 0));
      }
      var rhsExpression = predicate.RhsExpressions.Count == 0 ? null : predicate.RhsExpressions[0];
      var rhsPath = rhsExpression as IAttributePathExpression;
      var rhs = rhsPath != null ? EvaluateValues(rhsPath, row) : new List<object> { Evaluate(rhsExpression, row) };
      bool isNullTest = rhsExpression is LiteralExpression && rhs[0] == null;
      return lhs.Any(l => rhs.Any(r => Test(l, predicate.Operator, r, isNullTest)));
    }

    private static IEnumerable<object> RhsValues(QueryExpression expression, Row row)
    {
      object value = Evaluate(expression, row);
      var values = value as IEnumerable;
      if (values != null && !(value is string))
      {
        return values.Cast<object>();
      }
      return new[] { value };
    }

    private static bool Test(object lhs, RelationalOperator op, object rhs, bool isNullTest)
    {
      if (isNullTest && (op == RelationalOperator.EqualTo || op == RelationalOperator.NotEqualTo))
      {
        return (lhs == null) == (op == RelationalOperator.EqualTo);
      }
      if (lhs == null || rhs == null)
      {
        return false;
      }
      if (op == RelationalOperator.Like)
      {
        return Like(Convert.ToString(lhs, System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(rhs, System.Globalization.CultureInfo.InvariantCulture));
      }
      int c = Querying.Values.Compare(lhs, rhs).Value;
      switch (op)
      {
        case RelationalOperator.EqualTo:
          return c == 0;
        case RelationalOperator.NotEqualTo:
          return c != 0;
        case RelationalOperator.LessThan:
          return c < 0;
        case RelationalOperator.LessThanOrEqualTo:
          return c <= 0;
        case RelationalOperator.GreaterThan:
          return c > 0;
        default:
          return c >= 0;
      }
    }

    private static readonly Dictionary<string, Regex> _likePatterns = new Dictionary<string, Regex>();

    // LIKE with % and _ wildcards, \ escapes and [..] / [^..] character classes
    public static bool Like(string text, string pattern)
    {
      Regex regex;
      lock (_likePatterns)
      {
        if (!_likePatterns.TryGetValue(pattern, out regex))
        {
          var builder = new StringBuilder("^");
          for (int i = 0; i < pattern.Length; i++)
          {
            char c = pattern[i];
            if (c == '\\' && i + 1 < pattern.Length)
            {
              builder.Append(Regex.Escape(pattern[++i].ToString()));
            }
            else if (c == '%')
            {
              builder.Append(".*");
            }
            else if (c == '_')
            {
              builder.Append('.');
            }
            else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1)
            {
              int end = pattern.IndexOf(']', i + 1);
              string set = pattern.Substring(i + 1, end - i - 1);
              builder.Append('[').Append(set.StartsWith("^", StringComparison.Ordinal) ? "^" + set.Substring(1).Replace("\\", "\\\\") : set.Replace("\\", "\\\\")).Append(']');
              i = end;
            }
            else
            {
              builder.Append(Regex.Escape(c.ToString()));
            }
          }
          // The pattern is compiled without RegexOptions.IgnoreCase, so LIKE matches
          // case-sensitively here, character by character. A database's LIKE follows its
          // collation, which may ignore case.
          regex = new Regex(builder.Append('$').ToString(), RegexOptions.Singleline);
          _likePatterns[pattern] = regex;
        }
      }
      return regex.IsMatch(text);
    }
  }
}

// Stand-in for the ORM core: the query expression tree (criteria, attribute paths, functions) and its in-memory evaluation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mindscape.LightSpeed.Model;

namespace Mindscape.LightSpeed.Querying
{
  public enum RelationalOperator
  {
    EqualTo,
    NotEqualTo,
    LessThan,
    LessThanOrEqualTo,
    GreaterThan,
    GreaterThanOrEqualTo,
    In,
    Like
  }

  public enum LogicalOperator
  {
    And,
    Or
  }

  public abstract class QueryExpression
  {
    public static QueryExpression operator &(QueryExpression lhs, QueryExpression rhs)
    {
      return new LogicalExpression(lhs, LogicalOperator.And, rhs);
    }

    public static QueryExpression operator |(QueryExpression lhs, QueryExpression rhs)
    {
      return new LogicalExpression(lhs, LogicalOperator.Or, rhs);
    }

    public static QueryExpression operator !(QueryExpression operand)
    {
      return new NegatedExpression(operand);
    }

    public static bool operator true(QueryExpression operand)
    {
      return false;
    }

    public static bool operator false(QueryExpression operand)
    {
      return false;
    }

    public QueryExpression Rebase(LiftedPathExpression liftedPath)
    {
      var result = new LiftedPathExpression();
      foreach (var traversal in liftedPath.TraversalExpressions)
      {
        result.AddTraversal(traversal);
      }
      result.TargetExpression = liftedPath.TargetExpression == null ? this : liftedPath.TargetExpression & this;
      return result;
    }

    // the value of this expression for one row (a predicate gives a bool)
    internal virtual object Evaluate(Row row)
    {
      throw new NotSupportedException("The in-memory core cannot evaluate " + GetType().Name);
    }

    internal bool IsTrue(Row row)
    {
      return Evaluator.Holds(this, row);
    }
  }

  public abstract class QueryExpression<T> : QueryExpression where T : QueryExpression<T>
  {
  }

  public interface IAttributePathExpression
  {
    Type EntityType { get; }
    string EntityTypeAlias { get; set; }
    string AttributePath { get; }
    IEnumerable<FunctionExpression> Functions { get; }
    bool HasFunctions { get; }
    bool EqualExceptForAlias(IAttributePathExpression other);
    QueryExpression Clone();
  }

  public interface IFunctionWrappableExpression
  {
    IFunctionWrappableExpression AddFunction(string name, int implicitArgumentIndex, params QueryExpression[] arguments);
  }

  public class FunctionExpression
  {
    private readonly List<QueryExpression> _arguments;

    public FunctionExpression(string name)
      : this(name, 0, null)
    {
    }

    public FunctionExpression(string name, int implicitArgumentIndex, IEnumerable<QueryExpression> arguments)
    {
      Name = name;
      ImplicitArgumentIndex = implicitArgumentIndex;
      _arguments = arguments == null ? new List<QueryExpression>() : arguments.ToList();
    }

    public string Name { get; private set; }
    public int ImplicitArgumentIndex { get; private set; }
    public IEnumerable<QueryExpression> Arguments { get { return _arguments; } }
  }

  // common part of IdentifierExpression and PathExpression
  public abstract class AttributePathExpressionBase : QueryExpression, IAttributePathExpression
  {
    protected readonly List<FunctionExpression> _functions;

    protected AttributePathExpressionBase(Type entityType, string alias, string path, IEnumerable<FunctionExpression> functions)
    {
      EntityType = entityType;
      EntityTypeAlias = alias;
      AttributePath = path;
      _functions = functions == null ? new List<FunctionExpression>() : functions.ToList();
    }

    public Type EntityType { get; private set; }
    public string EntityTypeAlias { get; set; }
    public string AttributePath { get; private set; }
    public IEnumerable<FunctionExpression> Functions { get { return _functions; } }
    public bool HasFunctions { get { return _functions.Count > 0; } }

    public bool EqualExceptForAlias(IAttributePathExpression other)
    {
      return other != null && other.EntityType == EntityType && other.AttributePath == AttributePath
        && other.Functions.Select(f => f.Name).SequenceEqual(_functions.Select(f => f.Name));
    }

    public abstract QueryExpression Clone();

    public override bool Equals(object obj)
    {
      var other = obj as IAttributePathExpression;
      return other != null && other.GetType() == GetType() && EqualExceptForAlias(other) && other.EntityTypeAlias == EntityTypeAlias
        && other.Functions.SelectMany(f => f.Arguments).SequenceEqual(_functions.SelectMany(f => f.Arguments));
    }

    public override int GetHashCode()
    {
      return (AttributePath ?? string.Empty).GetHashCode();
    }

    internal override object Evaluate(Row row)
    {
      return Evaluator.EvaluateAttribute(this, row);
    }
  }

  public class IdentifierExpression : AttributePathExpressionBase, IFunctionWrappableExpression
  {
    public IdentifierExpression(string name)
      : this(null, null, name, null)
    {
    }

    public IdentifierExpression(string name, IEnumerable<FunctionExpression> functions)
      : this(null, null, name, functions)
    {
    }

    public IdentifierExpression(Type entityType, string name)
      : this(entityType, null, name, null)
    {
    }

    public IdentifierExpression(Type entityType, string name, IEnumerable<FunctionExpression> functions)
      : this(entityType, null, name, functions)
    {
    }

    public IdentifierExpression(Type entityType, string alias, string name, IEnumerable<FunctionExpression> functions)
      : base(entityType, alias, name, functions)
    {
    }

    public string Name { get { return AttributePath; } }

    public IdentifierExpression AddFunction(string name, int implicitArgumentIndex, params QueryExpression[] arguments)
    {
      return AddFunction(name, implicitArgumentIndex, (IEnumerable<QueryExpression>)arguments);
    }

    public IdentifierExpression AddFunction(string name, int implicitArgumentIndex, IEnumerable<QueryExpression> arguments)
    {
      var functions = new List<FunctionExpression>(_functions) { new FunctionExpression(name, implicitArgumentIndex, arguments) };
      return new IdentifierExpression(EntityType, EntityTypeAlias, AttributePath, functions);
    }

    IFunctionWrappableExpression IFunctionWrappableExpression.AddFunction(string name, int implicitArgumentIndex, params QueryExpression[] arguments)
    {
      return AddFunction(name, implicitArgumentIndex, arguments);
    }

    public override QueryExpression Clone()
    {
      return new IdentifierExpression(EntityType, EntityTypeAlias, AttributePath, _functions);
    }
  }

  public class PathExpression : AttributePathExpressionBase, IFunctionWrappableExpression
  {
    public PathExpression(string path)
      : this(null, null, path, null)
    {
    }

    public PathExpression(Type entityType, string path)
      : this(entityType, null, path, null)
    {
    }

    public PathExpression(Type entityType, string alias, string path)
      : this(entityType, alias, path, null)
    {
    }

    public PathExpression(Type entityType, string path, IEnumerable<FunctionExpression> functions)
      : this(entityType, null, path, functions)
    {
    }

    public PathExpression(Type entityType, string alias, string path, IEnumerable<FunctionExpression> functions)
      : base(entityType, alias, path, functions)
    {
    }

    public string Path { get { return AttributePath; } }

    public PathExpression Function(string name)
    {
      return Function(0, name);
    }

    public PathExpression Function(int implicitArgumentIndex, string name, params QueryExpression[] arguments)
    {
      var functions = new List<FunctionExpression>(_functions) { new FunctionExpression(name, implicitArgumentIndex, arguments) };
      return new PathExpression(EntityType, EntityTypeAlias, AttributePath, functions);
    }

    IFunctionWrappableExpression IFunctionWrappableExpression.AddFunction(string name, int implicitArgumentIndex, params QueryExpression[] arguments)
    {
      return Function(implicitArgumentIndex, name, arguments);
    }

    public QueryExpression In(object values)
    {
      var predicate = new PredicateExpression(ToIdentifier(), RelationalOperator.In);
      if (values is DeferredValue || values is string || !(values is IEnumerable))
      {
        predicate.AddLiteralExpression(values);
      }
      else
      {
        foreach (object value in (IEnumerable)values)
        {
          predicate.AddLiteralExpression(value);
        }
      }
      return predicate;
    }

    public QueryExpression In(params object[] values)
    {
      return In((object)values);
    }

    public QueryExpression Exists()
    {
      return new ExistsExpression(ToIdentifier());
    }

    public static QueryExpression BuildExpression(PathExpression path, RelationalOperator op, object[] rhs)
    {
      var predicate = new PredicateExpression(path.ToIdentifier(), op);
      foreach (object value in rhs)
      {
        var expression = value as QueryExpression;
        if (expression != null)
        {
          predicate.RhsExpressions.Add(expression);
        }
        else
        {
          predicate.AddLiteralExpression(value);
        }
      }
      return predicate;
    }

    public static QueryExpression operator ==(PathExpression path, object value)
    {
      return BuildExpression(path, RelationalOperator.EqualTo, new[] { value });
    }

    public static QueryExpression operator !=(PathExpression path, object value)
    {
      return BuildExpression(path, RelationalOperator.NotEqualTo, new[] { value });
    }

    public static QueryExpression operator <(PathExpression path, object value)
    {
      return BuildExpression(path, RelationalOperator.LessThan, new[] { value });
    }

    public static QueryExpression operator >(PathExpression path, object value)
    {
      return BuildExpression(path, RelationalOperator.GreaterThan, new[] { value });
    }

    public override bool Equals(object obj)
    {
      return base.Equals(obj);
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    public override QueryExpression Clone()
    {
      return new PathExpression(EntityType, EntityTypeAlias, AttributePath, _functions);
    }

    internal IdentifierExpression ToIdentifier()
    {
      return new IdentifierExpression(EntityType, EntityTypeAlias, AttributePath, _functions);
    }
  }

  public class LiteralExpression : QueryExpression
  {
    public LiteralExpression(object value)
    {
      Value = value;
    }

    public object Value { get; private set; }
    public bool EmitInline { get; set; }

    public override bool Equals(object obj)
    {
      var other = obj as LiteralExpression;
      return other != null && Equals(other.Value, Value);
    }

    public override int GetHashCode()
    {
      return Value == null ? 0 : Value.GetHashCode();
    }

    internal override object Evaluate(Row row)
    {
      var deferred = Value as DeferredValue;
      return deferred != null ? deferred.GetValue(row.Parameters) : Value;
    }
  }

  public class PredicateExpression : QueryExpression
  {
    private readonly List<QueryExpression> _rhsExpressions = new List<QueryExpression>();

    public PredicateExpression(IdentifierExpression identifierExpression, RelationalOperator op)
    {
      IdentifierExpression = identifierExpression;
      Operator = op;
    }

    public IdentifierExpression IdentifierExpression { get; private set; }
    public RelationalOperator Operator { get; private set; }
    public IList<QueryExpression> RhsExpressions { get { return _rhsExpressions; } }

    public void AddLiteralExpression(object value)
    {
      _rhsExpressions.Add(new LiteralExpression(value));
    }

    public void AddPathExpression(IdentifierExpression expression)
    {
      _rhsExpressions.Add(expression);
    }

    internal override object Evaluate(Row row)
    {
      return Evaluator.EvaluatePredicate(this, row);
    }
  }

  public class LogicalExpression : QueryExpression
  {
    public LogicalExpression(QueryExpression lhs, LogicalOperator op, QueryExpression rhs)
    {
      Lhs = lhs;
      Operator = op;
      Rhs = rhs;
    }

    public QueryExpression Lhs { get; private set; }
    public LogicalOperator Operator { get; private set; }
    public QueryExpression Rhs { get; private set; }

    internal override object Evaluate(Row row)
    {
      return Operator == LogicalOperator.And ? Lhs.IsTrue(row) && Rhs.IsTrue(row) : Lhs.IsTrue(row) || Rhs.IsTrue(row);
    }
  }

  public class NegatedExpression : QueryExpression
  {
    public NegatedExpression(QueryExpression expression)
    {
      QueryExpression = expression;
    }

    public QueryExpression QueryExpression { get; private set; }

    internal override object Evaluate(Row row)
    {
      return !QueryExpression.IsTrue(row);
    }
  }

  // there exists an entity reached along the traversals for which the target expression holds
  public class LiftedPathExpression : QueryExpression
  {
    private readonly List<IdentifierExpression> _traversals = new List<IdentifierExpression>();

    public void AddTraversal(IdentifierExpression traversal)
    {
      _traversals.Add(traversal);
    }

    public IList<IdentifierExpression> TraversalExpressions { get { return _traversals; } }
    public QueryExpression TargetExpression { get; set; }

    internal override object Evaluate(Row row)
    {
      IEnumerable<Entity> related = new[] { row.Resolve(_traversals.Count == 0 ? null : _traversals[0]) };
      foreach (var traversal in _traversals)
      {
        related = related.SelectMany(e => Evaluator.Related(e, traversal.Name, row.UnitOfWork)).ToList();
      }
      return related.Any(e => TargetExpression == null || TargetExpression.IsTrue(row.For(e)));
    }
  }

  internal sealed class ExistsExpression : QueryExpression
  {
    private readonly IdentifierExpression _path;

    public ExistsExpression(IdentifierExpression path)
    {
      _path = path;
    }

    internal override object Evaluate(Row row)
    {
      return Evaluator.Values(_path, row).Any(v => v != null);
    }
  }

  // "is" test: the row's entity is of the given type
  internal sealed class TypeTestExpression : QueryExpression
  {
    private readonly Type _type;

    public TypeTestExpression(Type type)
    {
      _type = type;
    }

    internal override object Evaluate(Row row)
    {
      return _type.IsInstanceOfType(row.Resolve(null));
    }
  }
}

// Stand-in for the ORM core: the query object and its parts (order, page, joins, mappings, projection, subexpressions).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mindscape.LightSpeed.Data;

namespace Mindscape.LightSpeed.Querying
{
  public class Query
  {
    private readonly ProjectionCollection _projection = new ProjectionCollection();
    private readonly EntityMap _mappings = new EntityMap();
    private readonly List<Query> _composedQueries = new List<Query>();
    private readonly Hints _hints = new Hints();
    private readonly QuerySubexpressionCollection _subexpressions = new QuerySubexpressionCollection();

    public Query()
    {
    }

    public Query(Type entityType)
    {
      EntityType = entityType;
    }

    public Query(Type entityType, QueryExpression queryExpression)
    {
      EntityType = entityType;
      QueryExpression = queryExpression;
    }

    public Type EntityType { get; set; }
    public QueryExpression QueryExpression { get; set; }
    public Order Order { get; set; }
    public Page Page { get; set; }
    public Join Join { get; set; }
    public LightSpeed.Group Group { get; set; }
    public bool Distinct { get; set; }
    public bool IncludeDeleted { get; set; }
    public bool IncludeFiltered { get; set; }
    public string ViewName { get; set; }
    public string AggregateName { get; set; }
    public string ComposeMethod { get; set; }
    public Query InnerQuery { get; set; }
    public ProviderOptions ProviderOptions { get; set; }
    public Hints Hints { get { return _hints; } }
    public ProjectionCollection Projection { get { return _projection; } }
    public EntityMap Mappings { get { return _mappings; } }
    public IList<Query> ComposedQueries { get { return _composedQueries; } }
    public QuerySubexpressionCollection Subexpressions { get { return _subexpressions; } }

    public CompiledQuery<IList<Entity>> CompileFind(IUnitOfWork unitOfWork)
    {
      return new DelegateCompiledQuery<IList<Entity>>((uow, parameters) => uow.Engine(parameters).Find(this));
    }

    public CompiledQuery<long> CompileCount(IUnitOfWork unitOfWork)
    {
      return new DelegateCompiledQuery<long>((uow, parameters) => uow.Engine(parameters).Count(this));
    }

    public CompiledQuery<object> CompileCalculate(IUnitOfWork unitOfWork, string function, IdentifierExpression attribute)
    {
      return new DelegateCompiledQuery<object>((uow, parameters) => uow.Engine(parameters).Calculate(function, attribute, this));
    }

    public CompiledQuery<IDataReader> CompileProject(IUnitOfWork unitOfWork)
    {
      return new DelegateCompiledQuery<IDataReader>((uow, parameters) => uow.Engine(parameters).Project(this));
    }
  }

  public class Order
  {
    private Order(QueryExpression expression, bool isDescending, Order previous)
    {
      Expression = expression;
      IsDescending = isDescending;
      Previous = previous;
    }

    public QueryExpression Expression { get; private set; }
    public bool IsDescending { get; private set; }
    public Order Previous { get; private set; }

    public static Order By(QueryExpression expression)
    {
      return new Order(expression, false, null);
    }

    public static Order By(string attribute)
    {
      return By(new IdentifierExpression(attribute));
    }

    public Order AndBy(QueryExpression expression)
    {
      return new Order(expression, false, this);
    }

    public Order Descending()
    {
      return new Order(Expression, true, Previous);
    }

    // keys from first to last
    internal IEnumerable<Order> Keys()
    {
      var keys = new List<Order>();
      for (Order o = this; o != null; o = o.Previous)
      {
        keys.Insert(0, o);
      }
      return keys;
    }
  }

  public class Page
  {
    private Page(int offset, int? pageSize)
    {
      SkipCount = offset;
      PageSize = pageSize;
    }

    public int? PageSize { get; private set; }
    public int SkipCount { get; private set; }

    public static Page Offset(int offset)
    {
      return new Page(offset, null);
    }

    public static Page Limit(int pageSize)
    {
      return new Page(0, pageSize);
    }

    public Page LimitTo(int pageSize)
    {
      return new Page(SkipCount, pageSize);
    }

    public Page AdvanceBy(int count)
    {
      return new Page(SkipCount + count, PageSize);
    }

    internal IEnumerable<T> Apply<T>(IEnumerable<T> rows)
    {
      rows = rows.Skip(SkipCount);
      return PageSize.HasValue ? rows.Take(PageSize.Value) : rows;
    }
  }

  public enum JoinType
  {
    Inner,
    Left,
    LeftOuter,
    CrossJoin,
    InnerJoin
  }

  public class Join
  {
    private readonly List<JoinCondition> _conditions;

    private Join(JoinType joinType, IEnumerable<JoinCondition> conditions)
    {
      JoinType = joinType;
      _conditions = conditions.ToList();
    }

    public JoinType JoinType { get; set; }
    public IList<JoinCondition> Conditions { get { return _conditions; } }
    public Join Previous { get; private set; }

    public static Join Inner(Type lhsType, Type rhsType, string lhsColumn, string rhsColumn)
    {
      return Inner(new[] { new JoinCondition(new JoinConditionExpression(Selectable.FromType(lhsType), lhsColumn), new JoinConditionExpression(Selectable.FromType(rhsType), rhsColumn)) });
    }

    public static Join Inner(Type lhsType, Query rhsQuery, string lhsColumn, string rhsColumn)
    {
      return Inner(new[] { new JoinCondition(new JoinConditionExpression(Selectable.FromType(lhsType), lhsColumn), new JoinConditionExpression(Selectable.FromQuery(rhsQuery), rhsColumn)) });
    }

    public static Join Inner(IList<JoinCondition> conditions)
    {
      return new Join(JoinType.Inner, conditions);
    }

    public static Join Outer(IList<JoinCondition> conditions)
    {
      return new Join(JoinType.LeftOuter, conditions);
    }

    public static Join CrossJoin(Type lhsType, Type rhsType)
    {
      return CrossJoin(lhsType, Selectable.FromType(rhsType));
    }

    public static Join CrossJoin(Type lhsType, Query rhsQuery)
    {
      return CrossJoin(lhsType, Selectable.FromQuery(rhsQuery));
    }

    private static Join CrossJoin(Type lhsType, Selectable rhs)
    {
      var condition = new JoinCondition(new JoinConditionExpression(Selectable.FromType(lhsType), null), new JoinConditionExpression(rhs, null));
      return new Join(JoinType.CrossJoin, new[] { condition });
    }

    public Join And(Join join)
    {
      Join first = join;
      while (first.Previous != null)
      {
        first = first.Previous;
      }
      first.Previous = this;
      return join;
    }

    // joins from first to last
    internal IEnumerable<Join> Chain()
    {
      var joins = new List<Join>();
      for (Join j = this; j != null; j = j.Previous)
      {
        joins.Insert(0, j);
      }
      return joins;
    }
  }

  public class JoinCondition
  {
    public JoinCondition(JoinConditionExpression lhs, JoinConditionExpression rhs)
    {
      Lhs = lhs;
      Rhs = rhs;
    }

    public JoinConditionExpression Lhs { get; private set; }
    public JoinConditionExpression Rhs { get; private set; }
  }

  public class JoinConditionExpression
  {
    public JoinConditionExpression(Selectable selectable, string path)
      : this(selectable, null, path)
    {
    }

    public JoinConditionExpression(Selectable selectable, string alias, string path)
    {
      Selectable = selectable;
      Alias = alias;
      ColumnName = path;
    }

    public Selectable Selectable { get; private set; }
    public Type SelectionType { get { return Selectable.SelectionType; } }
    public string Alias { get; set; }
    public string ColumnName { get; set; }
  }

  public class Selectable
  {
    private Selectable(Type selectionType)
    {
      SelectionType = selectionType;
    }

    public Type SelectionType { get; private set; }

    public static Selectable FromType(Type type)
    {
      return new Selectable(type);
    }

    public static Selectable FromQuery(Query query)
    {
      return new QuerySelectable(query);
    }

    public override bool Equals(object obj)
    {
      var other = obj as Selectable;
      return other != null && !(other is QuerySelectable) && other.SelectionType == SelectionType;
    }

    public override int GetHashCode()
    {
      return SelectionType == null ? 0 : SelectionType.GetHashCode();
    }

    public class QuerySelectable : Selectable
    {
      internal QuerySelectable(Query query)
        : base(query.EntityType)
      {
        Query = query;
      }

      public Query Query { get; private set; }
      public bool StripColumnAliases { get; set; }

      public override bool Equals(object obj)
      {
        return ReferenceEquals(this, obj);
      }

      public override int GetHashCode()
      {
        return Query.GetHashCode();
      }
    }
  }

  public class EntityMap : IEnumerable<KeyValuePair<string, Selectable>>
  {
    private readonly List<KeyValuePair<string, Selectable>> _entries = new List<KeyValuePair<string, Selectable>>();

    public int Count { get { return _entries.Count; } }

    public string NextAlias
    {
      get
      {
        int n = _entries.Count;
        while (Contains("t" + n))
        {
          n++;
        }
        return "t" + n;
      }
    }

    public string this[Type type]
    {
      get
      {
        foreach (var entry in _entries)
        {
          if (entry.Value.SelectionType == type)
          {
            return entry.Key;
          }
        }
        return null;
      }
    }

    public void Add(Type type)
    {
      Add(Selectable.FromType(type), NextAlias);
    }

    public void Add(Type type, string alias)
    {
      Add(Selectable.FromType(type), alias);
    }

    public void Add(Selectable selectable, string alias)
    {
      Remove(alias);
      _entries.Add(new KeyValuePair<string, Selectable>(alias, selectable));
    }

    public void Remove(Selectable selectable)
    {
      _entries.RemoveAll(e => e.Value.Equals(selectable));
    }

    public void Remove(string alias)
    {
      _entries.RemoveAll(e => e.Key == alias);
    }

    public bool Contains(string alias)
    {
      return _entries.Any(e => e.Key == alias);
    }

    public Selectable[] GetSelectables()
    {
      return _entries.Select(e => e.Value).ToArray();
    }

    public IEnumerator<KeyValuePair<string, Selectable>> GetEnumerator()
    {
      return _entries.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }

  public class ProjectionCollection : List<QueryExpression>
  {
  }

  public class QuerySubexpression
  {
    internal QuerySubexpression(string name, QueryExpression expression)
    {
      Name = name;
      Expression = expression;
    }

    public string Name { get; private set; }
    public QueryExpression Expression { get; private set; }
  }

  public class QuerySubexpressionCollection
  {
    private readonly List<QuerySubexpression> _items = new List<QuerySubexpression>();

    // the engine follows the expression's own path from the parent, so the join column and the flag are not kept
    public QuerySubexpression Add(string name, QueryExpression expression, string joinColumn, bool isAggregate)
    {
      _items.RemoveAll(s => s.Name == name);
      var subexpression = new QuerySubexpression(name, expression);
      _items.Add(subexpression);
      return subexpression;
    }

    public QuerySubexpression this[string name]
    {
      get { return _items.FirstOrDefault(s => s.Name == name); }
    }
  }

  public class Hints
  {
  }
}

namespace Mindscape.LightSpeed.Querying.Group
{
  public enum QueryMode
  {
    Auto,
    Normal
  }
}

// Stand-in for the ORM core: the in-memory query engine. It answers queries from the entities a UnitOfWork holds,
// evaluating criteria, joins, grouping, order, paging and projections row by row, with no SQL and no database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mindscape.LightSpeed.Model;

namespace Mindscape.LightSpeed.Querying
{
  // one row of a query: its root entity, the entities bound to join aliases, and the group it stands for (if grouped)
  internal sealed class Row
  {
    public QueryEngine Engine { get; set; }
    public Query Query { get; set; }
    public Entity Root { get; set; }
    public Dictionary<string, Entity> Aliases { get; set; }
    public Dictionary<string, Type> AliasTypes { get; set; }
    public List<Row> Group { get; set; }

    // the child each to-many path prefix (from a start entity) stands for while a criteria tree is tested
    public Dictionary<(Entity, string), Entity> Bindings { get; set; }

    public IUnitOfWork UnitOfWork { get { return Engine.UnitOfWork; } }
    public IDictionary<string, object> Parameters { get { return Engine.Parameters; } }

    public Entity Resolve(IAttributePathExpression path)
    {
      Entity entity;
      if (path != null && path.EntityTypeAlias != null && Aliases != null && Aliases.TryGetValue(path.EntityTypeAlias, out entity))
      {
        return entity;
      }
      Type type = path == null ? null : path.EntityType;
      if (type == null || Root == null || type.IsInstanceOfType(Root))
      {
        return Root;
      }
      if (Aliases != null)
      {
        foreach (var bound in Aliases.Values)
        {
          if (type.IsInstanceOfType(bound))
          {
            return bound;
          }
        }
        if (AliasTypes.Values.Contains(type))
        {
          return null;
        }
      }
      return Root.GetType().IsAssignableFrom(type) ? null : Root;
    }

    public Row For(Entity entity)
    {
      return new Row { Engine = Engine, Query = Query, Root = entity };
    }

    public Row WithBindings(Dictionary<(Entity, string), Entity> bindings)
    {
      Bindings = bindings;
      return this;
    }

    public Row With((Entity, string) prefix, Entity child)
    {
      var row = Copy();
      row.Group = Group;
      row.Bindings = Bindings == null ? new Dictionary<(Entity, string), Entity>() : new Dictionary<(Entity, string), Entity>(Bindings);
      row.Bindings[prefix] = child;
      return row;
    }

    public Row Copy()
    {
      return new Row { Engine = Engine, Query = Query, Root = Root, Aliases = Aliases == null ? null : new Dictionary<string, Entity>(Aliases), AliasTypes = AliasTypes };
    }
  }

  internal sealed class QueryEngine
  {
    private readonly UnitOfWork _unitOfWork;

    public QueryEngine(UnitOfWork unitOfWork, CompiledQueryParameters parameters)
    {
      _unitOfWork = unitOfWork;
      Parameters = parameters ?? new CompiledQueryParameters();
    }

    public IUnitOfWork UnitOfWork { get { return _unitOfWork; } }
    public IDictionary<string, object> Parameters { get; private set; }

    public IList<Entity> Find(Query query)
    {
      var roots = Rows(query, false).Select(r => r.Root);
      return (query.Distinct ? roots.Distinct() : roots).ToList();
    }

    public EntityTuple Find(Query query, EntityMap mappings)
    {
      if (mappings.Count == 0)
      {
        mappings = new EntityMap();
        mappings.Add(query.EntityType);
      }
      var tuple = new EntityTuple(mappings);
      foreach (var row in Rows(query, false))
      {
        tuple.AddRow(mappings.Select(m => Bound(row, m.Key, m.Value.SelectionType)).ToList());
      }
      return tuple;
    }

    private static Entity Bound(Row row, string alias, Type type)
    {
      Entity entity;
      if (row.Aliases != null && row.Aliases.TryGetValue(alias, out entity))
      {
        return entity;
      }
      return type.IsInstanceOfType(row.Root) ? row.Root : null;
    }

    public Entity FindOne(Query query)
    {
      return Find(query).FirstOrDefault();
    }

    public Entity FindById(Type type, object id)
    {
      // Only entities already held by the unit of work are searched here, and soft-deleted ones
      // are left out. The ORM itself reads from the database, so an entity that was never loaded
      // into or added to this unit of work is not found.
      return _unitOfWork.Entities.FirstOrDefault(e => type.IsInstanceOfType(e) && !e.IsSoftDeleted && Values.Compare(e.IdValue, id) == 0);
    }

    public long Count(Query query)
    {
      var rows = Rows(query, query.Group != null);
      if (query.Distinct && query.Projection.Count > 0)
      {
        return rows.Select(r => new RowKey(query.Projection.Select(p => Evaluator.Evaluate(p, r)))).Distinct().LongCount();
      }
      return rows.Count;
    }

    public object Calculate(string function, IdentifierExpression attribute, Query query)
    {
      var values = Rows(query, false).SelectMany(r => Evaluator.EvaluateValues(attribute, r)).ToList();
      if (query.Distinct)
      {
        values = values.Distinct(Values.EqualityComparer).ToList();
      }
      return Functions.Aggregate(function, values);
    }

    public IDataReader Project(Query query)
    {
      // DISTINCT comes before the page, which is then taken from the distinct values
      Page page = query.Distinct && query.Group == null ? query.Page : null;
      query.Page = page == null ? query.Page : null;
      var rows = Rows(query, IsGrouped(query));
      query.Page = page ?? query.Page;
      var table = new DataTable();
      IList<QueryExpression> columns = query.Projection;
      if (columns.Count == 0 && query.Group != null)
      {
        columns = query.Group.Columns.Select(g => (QueryExpression)g.Expression).ToList();
      }
      if (columns.Count == 0)
      {
        var fields = TypeModel.GetTypeModel(query.EntityType).FieldModels.Where(f => !(f is AssociationModel)).ToList();
        columns = fields.Select(f => (QueryExpression)new IdentifierExpression(f.FieldName)).ToList();
      }
      var functionCounts = new Dictionary<string, int>();
      foreach (var column in columns)
      {
        string name = ColumnName(column, functionCounts);
        while (table.Columns.Contains(name))
        {
          name = "_" + name;
        }
        table.Columns.Add(name, typeof(object));
      }
      var seen = new HashSet<RowKey>();
      var kept = new List<object[]>();
      foreach (var row in rows)
      {
        var values = columns.Select(c => Evaluator.Evaluate(c, row) ?? DBNull.Value).ToArray();
        if (!query.Distinct || query.Group != null || seen.Add(new RowKey(values)))
        {
          kept.Add(values);
        }
      }
      foreach (var values in page == null ? kept : page.Apply(kept))
      {
        table.Rows.Add(values);
      }
      // The reader is built over an in-memory DataTable, so every projected row is evaluated and
      // stored before the first Read. The library instead hands back a reader on the database's
      // result set.
      return table.CreateDataReader();
    }

    // names as the provider's group handling expects: the column, then "_FUNC" (numbered when repeated) per function
    private static string ColumnName(QueryExpression column, Dictionary<string, int> functionCounts)
    {
      var path = column as IAttributePathExpression;
      if (path == null)
      {
        return "Column" + functionCounts.Count;
      }
      string name = path.AttributePath;
      foreach (var function in path.Functions)
      {
        int count;
        functionCounts.TryGetValue(function.Name, out count);
        name += "_" + function.Name + (count > 0 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
        functionCounts[function.Name] = count + 1;
      }
      return name;
    }

    public void Remove(Query query)
    {
      foreach (var entity in Find(query))
      {
        _unitOfWork.Remove(entity);
      }
    }

    // the rows of a query after joins, criteria, grouping, order, distinct and page
    private List<Row> Rows(Query query, bool grouped)
    {
      var aliasTypes = new Dictionary<string, Type>();
      string rootAlias = query.Mappings[query.EntityType] ?? RootAlias;
      aliasTypes[rootAlias] = query.EntityType;
      var rows = Sources(query).Select(e => new Row
      {
        Engine = this,
        Query = query,
        Root = e,
        AliasTypes = aliasTypes,
        Aliases = query.Join == null ? null : new Dictionary<string, Entity> { { rootAlias, e } }
      }).ToList();
      if (query.Join != null)
      {
        foreach (var join in query.Join.Chain())
        {
          rows = ApplyJoin(query, join, rows, aliasTypes);
        }
      }
      if (query.QueryExpression != null)
      {
        rows = rows.Where(r => query.QueryExpression.IsTrue(r)).ToList();
      }
      if (grouped)
      {
        rows = GroupRows(query, rows);
      }
      if (query.Order != null)
      {
        IOrderedEnumerable<Row> ordered = null;
        foreach (var key in query.Order.Keys())
        {
          Func<Row, object> selector = r => Evaluator.Evaluate(key.Expression, r);
          ordered = ordered == null
            ? (key.IsDescending ? rows.OrderByDescending(selector, Values.Comparer) : rows.OrderBy(selector, Values.Comparer))
            : (key.IsDescending ? ordered.ThenByDescending(selector, Values.Comparer) : ordered.ThenBy(selector, Values.Comparer));
        }
        rows = ordered.ToList();
      }
      if (query.Distinct && !grouped && query.Projection.Count == 0)
      {
        var seen = new HashSet<RowKey>();
        rows = rows.Where(r => seen.Add(new RowKey(r.Aliases == null ? new object[] { r.Root } : r.Aliases.Values.Cast<object>()))).ToList();
      }
      if (query.Page != null)
      {
        rows = query.Page.Apply(rows).ToList();
      }
      return rows;
    }

    private const string RootAlias = "";

    // the entities a query starts from: composed queries, an inner query's result, or the held entities of its type
    private IEnumerable<Entity> Sources(Query query)
    {
      if (query.ComposedQueries.Count > 0)
      {
        var parts = query.ComposedQueries.Select(Find).ToList();
        IEnumerable<Entity> combined = parts[0];
        foreach (var part in parts.Skip(1))
        {
          combined = string.Equals(query.ComposeMethod, "INTERSECT", StringComparison.OrdinalIgnoreCase) ? combined.Intersect(part) : combined.Union(part);
        }
        return combined.Distinct().ToList();
      }
      if (query.ViewName != null)
      {
        Query view;
        if (!_unitOfWork.Views.TryGetValue(query.ViewName, out view))
        {
          throw new LightSpeedException("Unknown view " + query.ViewName);
        }
        return Find(view).Where(e => query.EntityType.IsInstanceOfType(e)).ToList();
      }
      if (query.InnerQuery != null)
      {
        return Rows(query.InnerQuery, false).Select(r => AsType(r, query.EntityType)).Where(e => e != null).ToList();
      }
      // Only entities already held by the unit of work can be a query's starting rows. The library
      // queries the mapped table in the database, so rows that exist only in the database never
      // appear in this stub's results.
      return _unitOfWork.Entities.Where(e => query.EntityType.IsInstanceOfType(e) && (query.IncludeDeleted || !e.IsSoftDeleted)).ToList();
    }

    // the entity of the given type that an inner query's row stands for
    private Entity AsType(Row row, Type type)
    {
      if (type.IsInstanceOfType(row.Root))
      {
        return row.Root;
      }
      var bound = row.Aliases == null ? null : row.Aliases.Values.FirstOrDefault(type.IsInstanceOfType);
      if (bound != null)
      {
        return bound;
      }
      var association = TypeModel.GetTypeModel(row.Root.GetType()).AssociationModels.FirstOrDefault(a => a is ToOneModel && type.IsAssignableFrom(a.TargetType));
      return association == null ? null : Evaluator.Related(row.Root, association.FieldName, UnitOfWork).FirstOrDefault();
    }

    private List<Row> ApplyJoin(Query query, Join join, List<Row> rows, Dictionary<string, Type> aliasTypes)
    {
      var condition = join.Conditions[0];
      string lhsAlias = AliasOf(query, condition.Lhs, aliasTypes);
      string rhsAlias = AliasOf(query, condition.Rhs, aliasTypes);
      bool swap = aliasTypes.ContainsKey(rhsAlias) && !aliasTypes.ContainsKey(lhsAlias);
      var newSide = swap ? condition.Lhs : condition.Rhs;
      string newAlias = swap ? lhsAlias : rhsAlias;
      if (newSide.Alias == null)
      {
        // named by type only (a self join, a sub-query): the new side takes the next unbound alias of its type
        newAlias = query.Mappings.Where(m => m.Value.SelectionType == newSide.SelectionType && !aliasTypes.ContainsKey(m.Key)).Select(m => m.Key).FirstOrDefault() ?? newAlias;
      }
      bool alreadyBound = aliasTypes.ContainsKey(newAlias);
      aliasTypes[newAlias] = newSide.SelectionType;
      var querySelectable = newSide.Selectable as Selectable.QuerySelectable;
      List<object> candidates = querySelectable == null
        ? _unitOfWork.Entities.Where(e => newSide.SelectionType.IsInstanceOfType(e) && (query.IncludeDeleted || !e.IsSoftDeleted)).Cast<object>().ToList()
        : SubQueryCandidates(querySelectable.Query);
      var result = new List<Row>();
      foreach (var row in rows)
      {
        Entity current;
        if (alreadyBound && row.Aliases.TryGetValue(newAlias, out current))
        {
          if (join.JoinType == JoinType.CrossJoin || join.Conditions.All(c => Matches(row, c, swap, current, aliasTypes, query)))
          {
            result.Add(row);
          }
          continue;
        }
        var matches = candidates.Where(c => join.JoinType == JoinType.CrossJoin || join.Conditions.All(jc => Matches(row, jc, swap, c, aliasTypes, query))).ToList();
        if (matches.Count == 0 && (join.JoinType == JoinType.Left || join.JoinType == JoinType.LeftOuter))
        {
          matches.Add(null);
        }
        foreach (var match in matches)
        {
          var joined = row.Copy();
          joined.Aliases[newAlias] = match as Entity;
          result.Add(joined);
        }
      }
      return result;
    }

    // rows of a sub-query used as a join source: entities, or the first projected value when it projects
    private List<object> SubQueryCandidates(Query subQuery)
    {
      if (subQuery.Projection.Count == 0)
      {
        return Find(subQuery).Cast<object>().ToList();
      }
      return Rows(subQuery, IsGrouped(subQuery)).Select(r => (object)new ProjectedValue(Evaluator.Evaluate(subQuery.Projection[0], r))).ToList();
    }

    private sealed class ProjectedValue
    {
      public ProjectedValue(object value)
      {
        Value = value;
      }

      public object Value { get; private set; }
    }

    private bool Matches(Row row, JoinCondition condition, bool swap, object candidate, Dictionary<string, Type> aliasTypes, Query query)
    {
      var bound = swap ? condition.Rhs : condition.Lhs;
      var other = swap ? condition.Lhs : condition.Rhs;
      Entity boundEntity;
      string alias = AliasOf(query, bound, aliasTypes);
      if (!row.Aliases.TryGetValue(alias, out boundEntity))
      {
        boundEntity = row.Resolve(new IdentifierExpression(bound.SelectionType, bound.ColumnName));
      }
      if (boundEntity == null || candidate == null)
      {
        return false;
      }
      object lhs = ColumnValue(row, boundEntity, bound.ColumnName);
      var projected = candidate as ProjectedValue;
      object rhs = projected != null ? projected.Value : ColumnValue(row, (Entity)candidate, other.ColumnName);
      return Values.Compare(lhs, rhs) == 0;
    }

    private static object ColumnValue(Row row, Entity entity, string column)
    {
      return Evaluator.Evaluate(new IdentifierExpression(column.Trim('[', ']')), row.For(entity));
    }

    private static string AliasOf(Query query, JoinConditionExpression side, Dictionary<string, Type> aliasTypes)
    {
      if (side.Alias != null)
      {
        return side.Alias;
      }
      if (side.Selectable is Selectable.QuerySelectable)
      {
        return "#query" + side.Selectable.GetHashCode();
      }
      string alias = query.Mappings[side.SelectionType];
      if (alias != null)
      {
        return alias;
      }
      foreach (var bound in aliasTypes)
      {
        if (bound.Value == side.SelectionType)
        {
          return bound.Key;
        }
      }
      return "#" + side.SelectionType.FullName;
    }

    // a projection with an aggregate and no GROUP BY folds all rows into one, as in SQL
    private static bool IsGrouped(Query query)
    {
      return query.Group != null || query.Projection.OfType<IAttributePathExpression>().Any(p => p.Functions.Any(f => Functions.IsAggregate(f.Name)));
    }

    // one row per distinct group key, standing for its member rows; HAVING filters the groups
    private List<Row> GroupRows(Query query, List<Row> rows)
    {
      var groups = new List<Row>();
      if (query.Group == null)
      {
        var all = rows.Count == 0 ? new Row { Engine = this, Query = query } : rows[0].Copy();
        all.Group = rows;
        groups.Add(all);
        return groups;
      }
      var keys = query.Group.Columns.Select(c => (QueryExpression)c.Expression).ToList();
      foreach (var members in rows.GroupBy(r => new RowKey(keys.Select(k => Evaluator.Evaluate(k, r)))))
      {
        var first = members.First();
        var group = first.Copy();
        group.Group = members.ToList();
        if (query.Group.Having == null || query.Group.Having.IsTrue(group))
        {
          groups.Add(group);
        }
      }
      return groups;
    }
  }

  // a tuple of values compared by value, for distinct rows and group keys
  internal sealed class RowKey : IEquatable<RowKey>
  {
    private readonly object[] _values;

    public RowKey(IEnumerable<object> values)
    {
      _values = values.ToArray();
    }

    public bool Equals(RowKey other)
    {
      return other != null && other._values.Length == _values.Length
        && _values.Zip(other._values, (a, b) => Values.EqualityComparer.Equals(a, b)).All(x => x);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as RowKey);
    }

    public override int GetHashCode()
    {
      return _values.Aggregate(17, (h, v) => h * 31 + Values.EqualityComparer.GetHashCode(v));
    }
  }
}

// Stand-in for the ORM core: the in-memory query engine (filled in below).
using System;
using System.Collections.Generic;
using System.Data;

namespace Mindscape.LightSpeed.Querying
{
  internal sealed class Row
  {
    public IUnitOfWork UnitOfWork { get; set; }
    public IDictionary<string, object> Parameters { get; set; }
    public Entity Resolve(IAttributePathExpression path) { throw new NotImplementedException(); }
    public Row For(Entity entity) { throw new NotImplementedException(); }
  }

  internal static class Evaluator
  {
    public static object EvaluateAttribute(AttributePathExpressionBase path, Row row) { throw new NotImplementedException(); }
    public static object EvaluatePredicate(PredicateExpression predicate, Row row) { throw new NotImplementedException(); }
    public static IEnumerable<object> Values(IAttributePathExpression path, Row row) { throw new NotImplementedException(); }
    public static IEnumerable<Entity> Related(Entity entity, string name, IUnitOfWork unitOfWork) { throw new NotImplementedException(); }
  }

  internal sealed class QueryEngine
  {
    public QueryEngine(UnitOfWork unitOfWork, CompiledQueryParameters parameters) { }
    public IList<Entity> Find(Query query) { throw new NotImplementedException(); }
    public EntityTuple Find(Query query, EntityMap mappings) { throw new NotImplementedException(); }
    public Entity FindOne(Query query) { throw new NotImplementedException(); }
    public Entity FindById(Type type, object id) { throw new NotImplementedException(); }
    public long Count(Query query) { throw new NotImplementedException(); }
    public object Calculate(string function, IdentifierExpression attribute, Query query) { throw new NotImplementedException(); }
    public IDataReader Project(Query query) { throw new NotImplementedException(); }
    public void Remove(Query query) { throw new NotImplementedException(); }
  }
}

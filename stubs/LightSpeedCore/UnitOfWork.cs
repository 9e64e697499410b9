// Stand-in for the ORM core: context, data provider settings and the in-memory unit of work.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mindscape.LightSpeed.Logging;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed
{
  public enum DataProvider
  {
    SqlServer2005,
    Access,
    AmazonSimpleDB,
    Db2,
    Db2400,
    ElementaryThings,
    Firebird,
    Firebird21,
    MySQL,
    MySql41,
    Npgsql20,
    Npgsql26,
    OdpNet11,
    Oracle,
    Oracle9,
    Oracle9Odp,
    Oracle9i,
    OracleOdp,
    PostgreSql8,
    PostgreSql9,
    Postgres,
    Postgres9,
    SQLite,
    SQLite3,
    Sqlite,
    SqlAzure12,
    SqlCeServer,
    SqlServer,
    SqlServer2000,
    SqlServer2008,
    SqlServer2012,
    SqlServerAzure,
    SqlServerCE,
    SqlServerCE35,
    SqlServerCE4,
    SqlServerCE40,
    VistaDB3,
    VistaDB4
  }

  public class LightSpeedException : Exception
  {
    public LightSpeedException(string message)
      : base(message)
    {
    }
  }

  [AttributeUsage(AttributeTargets.Class, Inherited = true)]
  public sealed class InheritanceMappingAttribute : Attribute
  {
  }

  public class LightSpeedContext
  {
    public LightSpeedContext()
    {
      DataProvider = DataProvider.SqlServer2005;
      DataProviderAdapter = new DataProviderAdapter();
    }

    public DataProvider DataProvider { get; set; }
    public DataProviderAdapter DataProviderAdapter { get; private set; }
  }

  public class DataProviderAdapter
  {
    public bool SupportsPaging { get { return true; } }
    public bool RequiresColumnAliasing { get { return false; } }

    public ColumnAliasingStrategy CreateColumnAliasingStrategy()
    {
      return new ColumnAliasingStrategy();
    }

    public string QuoteSpecifierForGroupTransform(string name)
    {
      return name;
    }

    public bool CanConvert(object value, Type type)
    {
      return false;
    }

    public object ConvertValue(object value, Type type)
    {
      return Convert.ChangeType(value, type);
    }
  }

  public class ColumnAliasingStrategy
  {
    public object CreateSourceMap(LightSpeedContext context, List<AliasedTypeModel> typeModels, bool includeAll)
    {
      return null;
    }
  }

  public class ConnectionStrategy
  {
    // with no connection there is nothing to release
    public void NotifyDatabaseOperationComplete(DatabaseOperationKind kind, bool success)
    {
    }
  }

  public interface IUnitOfWork
  {
    LightSpeedContext Context { get; }
    void Add(Entity entity);
    IList<Entity> Find(Query query);
    EntityTuple Find(Query query, EntityMap mappings);
    Entity FindOne(Query query);
    Entity FindById(Type entityType, object id);
    long Count(Query query);
    object Calculate(string function, IdentifierExpression attribute, Query query);
    IDataReader Project(Query query);
    void Remove(Query query);
  }

  public abstract class UnitOfWorkBase : IUnitOfWork
  {
    private readonly ConnectionStrategy _connectionStrategy = new ConnectionStrategy();

    protected UnitOfWorkBase(LightSpeedContext context)
    {
      Context = context;
    }

    public LightSpeedContext Context { get; private set; }
    public ConnectionStrategy ConnectionStrategy { get { return _connectionStrategy; } }

    public abstract void Add(Entity entity);
    public abstract IList<Entity> Find(Query query);
    public abstract EntityTuple Find(Query query, EntityMap mappings);
    public abstract Entity FindOne(Query query);
    public abstract Entity FindById(Type entityType, object id);
    public abstract long Count(Query query);
    public abstract object Calculate(string function, IdentifierExpression attribute, Query query);
    public abstract IDataReader Project(Query query);
    public abstract void Remove(Query query);
  }

  // holds entities of any number of types in memory and answers queries over them
  public class UnitOfWork : UnitOfWorkBase
  {
    private readonly List<Entity> _entities = new List<Entity>();

    public UnitOfWork()
      : this(new LightSpeedContext())
    {
    }

    public UnitOfWork(LightSpeedContext context)
      : base(context)
    {
    }

    internal IList<Entity> Entities { get { return _entities; } }

    // views by name: a query against a view reads the rows of the view's query instead of the whole table
    public IDictionary<string, Query> Views { get; } = new Dictionary<string, Query>(StringComparer.OrdinalIgnoreCase);

    public override void Add(Entity entity)
    {
      if (entity == null || _entities.Contains(entity))
      {
        return;
      }
      AssignId(entity);
      _entities.Add(entity);
      entity.Attach(this);
    }

    private void AssignId(Entity entity)
    {
      var idField = TypeModel.GetTypeModel(entity.GetType()).IdFieldModel;
      if (!idField.HasDefaultValue(entity))
      {
        return;
      }
      Type idType = Nullable.GetUnderlyingType(idField.FieldType) ?? idField.FieldType;
      if (idType == typeof(Guid))
      {
        idField.SetValue(entity, Guid.NewGuid());
        return;
      }
      var root = TypeModel.GetTypeModel(entity.GetType()).RootType;
      long next = _entities.Where(e => root.IsInstanceOfType(e)).Select(e => e.IdValue).Where(v => v is IConvertible && !(v is string))
        .Select(Convert.ToInt64).DefaultIfEmpty(0).Max() + 1;
      idField.SetValue(entity, Convert.ChangeType(next, idType));
    }

    internal QueryEngine Engine(CompiledQueryParameters parameters)
    {
      return new QueryEngine(this, parameters);
    }

    public override IList<Entity> Find(Query query)
    {
      return Engine(null).Find(query);
    }

    public override EntityTuple Find(Query query, EntityMap mappings)
    {
      return Engine(null).Find(query, mappings);
    }

    public override Entity FindOne(Query query)
    {
      return Engine(null).FindOne(query);
    }

    public override Entity FindById(Type entityType, object id)
    {
      return Engine(null).FindById(entityType, id);
    }

    public override long Count(Query query)
    {
      return Engine(null).Count(query);
    }

    public override object Calculate(string function, IdentifierExpression attribute, Query query)
    {
      return Engine(null).Calculate(function, attribute, query);
    }

    public override IDataReader Project(Query query)
    {
      return Engine(null).Project(query);
    }

    public override void Remove(Query query)
    {
      Engine(null).Remove(query);
    }

    /// <summary>
    /// Removal takes effect at once in this stub, with no SaveChanges step as LightSpeed's unit of
    /// work has. An entity with a soft-delete field gets the current UTC time in that field and
    /// stays in the list. Any other entity leaves the list and is marked Deleted.
    /// </summary>
    public void Remove(Entity entity)
    {
      var softDelete = TypeModel.GetTypeModel(entity.GetType()).SoftDeleteFieldModel;
      if (softDelete != null)
      {
        softDelete.SetValue(entity, DateTime.UtcNow);
        return;
      }
      _entities.Remove(entity);
      entity.EntityState = EntityState.Deleted;
    }
  }

  internal static class UnitOfWorkEngineExtensions
  {
    public static QueryEngine Engine(this IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
    {
      var inMemory = unitOfWork as UnitOfWork;
      if (inMemory == null)
      {
        throw new NotSupportedException("Compiled queries run only on the in-memory UnitOfWork");
      }
      return inMemory.Engine(parameters);
    }
  }
}

// Stand-in for the ORM core: small support types (logging kinds, provider options, assertions, entity loading from readers).
using System;
using System.Data;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Logging
{
  public enum DatabaseOperationKind
  {
    DataReaderClosed
  }
}

namespace Mindscape.LightSpeed.Data
{
  public class ProviderOptions
  {
  }
}

namespace Mindscape.LightSpeed.Utils
{
  public static class Invariant
  {
    public static void ArgumentNotNull(object argument, string name)
    {
      if (argument == null)
      {
        throw new ArgumentNullException(name);
      }
    }

    public static void IsTrue(bool condition)
    {
      if (!condition)
      {
        throw new InvalidOperationException("Invariant failed");
      }
    }

    public static void IsNotNull(object value)
    {
      IsTrue(value != null);
    }
  }
}

namespace Mindscape.LightSpeed.Mapping
{
  // reads entities back from an entity-shaped reader (one produced by IUnitOfWork.Project with no projection)
  public class EntityLoader
  {
    private readonly IDataReader _reader;
    private readonly UnitOfWorkBase _unitOfWork;

    public EntityLoader(IDataReader reader, UnitOfWorkBase unitOfWork, bool trackEntities, bool eagerLoad, string prefix, object columnMap, ProjectionCollection projection)
    {
      _reader = reader;
      _unitOfWork = unitOfWork;
    }

    public bool Read()
    {
      return _reader.Read();
    }

    public object GetIdFromReader(AliasedTypeModel typeModel, object columnMap, bool trackEntities, bool eagerLoad)
    {
      return _reader.GetValue(_reader.GetOrdinal(typeModel.TypeModel.IdFieldModel.FieldName));
    }

    public object LoadEntityFromReaderWithoutWaitingForEagerLoads(AliasedTypeModel typeModel, object id, bool trackEntities, bool eagerLoad)
    {
      return _unitOfWork.FindById(typeModel.TypeModel.Type, id);
    }
  }
}

namespace Mindscape.LightSpeed.Caching { internal static class NamespaceMarker { } }
namespace Mindscape.LightSpeed.Loading { internal static class NamespaceMarker { } }
namespace Mindscape.LightSpeed.Translation { internal static class NamespaceMarker { } }

// Stand-in for the ORM core: type, field and association metadata, built by reflection over the entity classes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Model
{
  public class TypeModel
  {
    private static readonly ConcurrentDictionary<Type, TypeModel> _models = new ConcurrentDictionary<Type, TypeModel>();
    private List<FieldModel> _fieldModels;
    private List<AssociationModel> _associationModels;
    private List<ThroughModel> _throughModels;

    private TypeModel(Type type)
    {
      Type = type;
    }

    public Type Type { get; private set; }
    public IList<FieldModel> FieldModels { get { Build(); return _fieldModels; } }
    public IList<AssociationModel> AssociationModels { get { Build(); return _associationModels; } }
    public FieldModel IdFieldModel { get { return FindFieldModel("Id"); } }
    internal FieldModel SoftDeleteFieldModel { get { return FindFieldModel("DeletedOn"); } }

    // the topmost entity class: ids are unique within it
    internal Type RootType
    {
      get
      {
        Type root = Type;
        while (root.BaseType != null && root.BaseType.IsGenericType == false && root.BaseType != typeof(Entity))
        {
          root = root.BaseType;
        }
        return root;
      }
    }

    public static TypeModel GetTypeModel(Type type)
    {
      if (type == null || !typeof(Entity).IsAssignableFrom(type))
      {
        return null;
      }
      return _models.GetOrAdd(type, t => new TypeModel(t));
    }

    public FieldModel FindFieldModel(string name)
    {
      return FieldModels.FirstOrDefault(f => f.FieldName == name) ?? FieldModels.FirstOrDefault(f => string.Equals(f.FieldName, name, StringComparison.OrdinalIgnoreCase));
    }

    public ThroughModel FindThroughModel(string name)
    {
      Build();
      return _throughModels.FirstOrDefault(t => t.Property != null && t.Property.Name == name);
    }

    public ThroughModel FindThroughModelTo(Type type)
    {
      Build();
      return _throughModels.FirstOrDefault(t => t.TargetTypeModel.Type == type);
    }

    public QueryExpression BuildDiscriminatorCriteria()
    {
      return new TypeTestExpression(Type);
    }

    /// <summary>
    /// The context is ignored and the table name is always the root entity class's name, so a Table
    /// attribute or the context's naming strategy changes nothing here, unlike LightSpeed, which
    /// applies both when it maps a type to its table.
    /// </summary>
    public string GetTableName(LightSpeedContext context)
    {
      return RootType.Name;
    }

    public AliasedTypeModel AsAliased(string alias)
    {
      return new AliasedTypeModel(this);
    }

    public AliasedTypeModel AsDefaultAlias(LightSpeedContext context)
    {
      return new AliasedTypeModel(this);
    }

    private void Build()
    {
      if (_fieldModels != null)
      {
        return;
      }
      lock (this)
      {
        if (_fieldModels != null)
        {
          return;
        }
        var fields = new List<FieldModel>();
        var throughs = new List<ThroughModel>();
        var types = new List<Type>();
        for (Type t = Type; t != null && t != typeof(Entity); t = t.BaseType)
        {
          types.Insert(0, t);
        }
        foreach (Type t in types)
        {
          foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          {
            string name = FieldNameOf(field);
            if (name == null)
            {
              continue;
            }
            Type fieldType = field.FieldType;
            if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(EntityHolder<>))
            {
              fields.Add(new ToOneModel(this, field, name, fieldType.GetGenericArguments()[0]));
            }
            else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(EntityCollection<>))
            {
              fields.Add(new ToManyModel(this, field, name, fieldType.GetGenericArguments()[0]));
            }
            else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(ThroughAssociation<,>))
            {
              throughs.Add(new ThroughModel(Type.GetProperty(name), fieldType.GetGenericArguments()[1]));
            }
            else if (ValueObjectFieldModel.IsValueObject(fieldType))
            {
              fields.Add(new ValueObjectFieldModel(this, field, name));
            }
            else
            {
              fields.Add(new FieldModel(this, field, name));
            }
          }
        }
        _associationModels = fields.OfType<AssociationModel>().ToList();
        _throughModels = throughs;
        _fieldModels = fields;
      }
    }

    private static string FieldNameOf(FieldInfo field)
    {
      string name = field.Name;
      if (name.StartsWith("<", StringComparison.Ordinal))
      {
        int end = name.IndexOf(">k__BackingField", StringComparison.Ordinal);
        return end > 1 ? name.Substring(1, end - 1) : null;
      }
      name = name.TrimStart('_');
      return name.Length == 0 ? null : char.ToUpperInvariant(name[0]) + name.Substring(1);
    }
  }

  // the alias names no column here: readers are read by field name
  public class AliasedTypeModel
  {
    internal AliasedTypeModel(TypeModel typeModel)
    {
      TypeModel = typeModel;
    }

    public TypeModel TypeModel { get; private set; }
  }

  public interface IFieldConverter
  {
    object ConvertFromDatabase(object databaseValue);
  }

  internal sealed class IdentityFieldConverter : IFieldConverter
  {
    public static readonly IdentityFieldConverter Instance = new IdentityFieldConverter();

    public object ConvertFromDatabase(object databaseValue)
    {
      return databaseValue == DBNull.Value ? null : databaseValue;
    }
  }

  public class FieldModel
  {
    private readonly FieldInfo _field;

    internal FieldModel(TypeModel owningTypeModel, FieldInfo field, string fieldName)
    {
      OwningTypeModel = owningTypeModel;
      _field = field;
      FieldName = fieldName;
    }

    public string FieldName { get; private set; }
    public Type FieldType { get { return _field.FieldType; } }
    public TypeModel OwningTypeModel { get; private set; }

    /// <summary>
    /// The context is ignored and the column name is always the field name, so a Column attribute
    /// or the context's naming strategy does not rename it in this stub, unlike LightSpeed, which
    /// applies them.
    /// </summary>
    public string GetColumnName(LightSpeedContext context)
    {
      return FieldName;
    }

    public object GetValue(object entity)
    {
      return _field.GetValue(entity);
    }

    internal void SetValue(object entity, object value)
    {
      Type type = Nullable.GetUnderlyingType(_field.FieldType) ?? _field.FieldType;
      if (value != null && !type.IsInstanceOfType(value))
      {
        value = type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
      }
      _field.SetValue(entity, value);
    }

    public bool HasDefaultValue(Entity entity)
    {
      object value = GetValue(entity);
      return value == null || (_field.FieldType.IsValueType && value.Equals(Activator.CreateInstance(_field.FieldType)));
    }

    public IFieldConverter GetConverter()
    {
      return IdentityFieldConverter.Instance;
    }
  }

  public interface ICompositeFieldModel
  {
  }

  // a value object field: a class or struct whose properties are read as "Field.Property" paths
  internal sealed class ValueObjectFieldModel : FieldModel, ICompositeFieldModel
  {
    internal ValueObjectFieldModel(TypeModel owningTypeModel, FieldInfo field, string fieldName)
      : base(owningTypeModel, field, fieldName)
    {
    }

    internal static bool IsValueObject(Type type)
    {
      type = Nullable.GetUnderlyingType(type) ?? type;
      return !type.IsPrimitive && !type.IsEnum && !type.IsArray && type != typeof(string) && type != typeof(decimal) && type != typeof(DateTime)
        && type != typeof(DateTimeOffset) && type != typeof(TimeSpan) && type != typeof(Guid) && type != typeof(object) && !typeof(Delegate).IsAssignableFrom(type)
        && type.Namespace != "System" && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
    }
  }

  public abstract class AssociationModel : FieldModel
  {
    internal AssociationModel(TypeModel owningTypeModel, FieldInfo field, string fieldName, Type targetType)
      : base(owningTypeModel, field, fieldName)
    {
      TargetType = targetType;
    }

    public Type TargetType { get; private set; }
    public TypeModel TargetTypeModel { get { return TypeModel.GetTypeModel(TargetType); } }
    public abstract AssociationModel ReverseAssociationModel { get; }
    public abstract FieldModel FKFieldModel { get; }
    public abstract TypeModel ParentTypeModel { get; }
    public abstract TypeModel ChildTypeModel { get; }

    // the column on the declaring type's side and the one on the target type's side
    public abstract string ChildFieldName { get; }
    public abstract string ParentFieldName { get; }
  }

  public sealed class ToOneModel : AssociationModel
  {
    internal ToOneModel(TypeModel owningTypeModel, FieldInfo field, string fieldName, Type targetType)
      : base(owningTypeModel, field, fieldName, targetType)
    {
    }

    public override AssociationModel ReverseAssociationModel
    {
      get
      {
        return TargetTypeModel.AssociationModels.OfType<ToManyModel>().FirstOrDefault(m => m.TargetType.IsAssignableFrom(OwningTypeModel.Type) && m.ReverseFieldName == FieldName)
          ?? TargetTypeModel.AssociationModels.OfType<ToManyModel>().FirstOrDefault(m => m.TargetType.IsAssignableFrom(OwningTypeModel.Type));
      }
    }

    public override FieldModel FKFieldModel { get { return OwningTypeModel.FindFieldModel(FieldName + "Id"); } }
    public override TypeModel ParentTypeModel { get { return TargetTypeModel; } }
    public override TypeModel ChildTypeModel { get { return OwningTypeModel; } }
    public override string ChildFieldName { get { return FieldName + "Id"; } }
    public override string ParentFieldName { get { return "Id"; } }
  }

  public sealed class ToManyModel : AssociationModel
  {
    internal ToManyModel(TypeModel owningTypeModel, FieldInfo field, string fieldName, Type targetType)
      : base(owningTypeModel, field, fieldName, targetType)
    {
    }

    // the to-one association on the child that points back here
    internal string ReverseFieldName { get { return Reverse == null ? null : Reverse.FieldName; } }

    private ToOneModel Reverse
    {
      get
      {
        var candidates = TargetTypeModel.AssociationModels.OfType<ToOneModel>().Where(m => m.TargetType.IsAssignableFrom(OwningTypeModel.Type)).ToList();
        return candidates.Count <= 1 ? candidates.FirstOrDefault()
          : candidates.FirstOrDefault(m => FieldName.Contains(m.FieldName)) ?? candidates[0];
      }
    }

    public override AssociationModel ReverseAssociationModel { get { return Reverse; } }
    public override FieldModel FKFieldModel { get { return Reverse == null ? null : Reverse.FKFieldModel; } }
    public override TypeModel ParentTypeModel { get { return OwningTypeModel; } }
    public override TypeModel ChildTypeModel { get { return TargetTypeModel; } }
    public override string ChildFieldName { get { return "Id"; } }
    public override string ParentFieldName { get { return Reverse == null ? null : Reverse.FKFieldModel.FieldName; } }
  }

  public class ThroughModel
  {
    internal ThroughModel(PropertyInfo property, Type targetType)
    {
      Property = property;
      TargetType = targetType;
    }

    public PropertyInfo Property { get; private set; }
    public Type TargetType { get; private set; }
    public TypeModel TargetTypeModel { get { return TypeModel.GetTypeModel(TargetType); } }
  }
}

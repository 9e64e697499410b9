// Stand-in for the ORM core: entities, their associations (holders and collections) and joined result tuples.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed
{
  public enum EntityState
  {
    New,
    Default,
    Deleted
  }

  // Base of every entity. Declare fields for the data (e.g. "private string _name;" or auto-properties),
  // EntityHolder<T> fields for to-one associations (with a "<Assoc>Id" foreign-key field beside them),
  // EntityCollection<T> fields for to-many ones, and a nullable "DeletedOn" field to make the entity soft-deletable.
  public abstract class Entity
  {
    public IUnitOfWork UnitOfWork { get; internal set; }
    public EntityState EntityState { get; internal set; }

    internal object IdValue
    {
      get { return TypeModel.GetTypeModel(GetType()).IdFieldModel.GetValue(this); }
    }

    internal bool IsSoftDeleted
    {
      get
      {
        var softDelete = TypeModel.GetTypeModel(GetType()).SoftDeleteFieldModel;
        return softDelete != null && softDelete.GetValue(this) != null;
      }
    }

    public static PathExpression Attribute(string path)
    {
      return new PathExpression(path);
    }

    public static PathExpression Attribute(Type entityType, string path)
    {
      return new PathExpression(entityType, path);
    }

    public static PathExpression Attribute(Type entityType, string alias, string path)
    {
      return new PathExpression(entityType, alias, path);
    }

    protected T Get<T>(EntityHolder<T> holder) where T : Entity
    {
      if (holder.IsLazy)
      {
        var model = holder.AssociationModel ?? FindAssociation(holder);
        object id = model.FKFieldModel.GetValue(this);
        holder.Value = UnitOfWork == null || model.FKFieldModel.HasDefaultValue(this) ? holder.Value : (T)UnitOfWork.FindById(typeof(T), id);
        holder.IsLazy = false;
      }
      return holder.Value;
    }

    protected void Set<T>(EntityHolder<T> holder, T value) where T : Entity
    {
      holder.Value = value;
      holder.IsLazy = false;
      if (value != null && UnitOfWork != null && value.UnitOfWork == null)
      {
        UnitOfWork.Add(value);
      }
      var model = holder.AssociationModel ?? FindAssociation(holder);
      model.FKFieldModel.SetValue(this, value == null ? null : value.IdValue);
    }

    protected EntityCollection<T> Get<T>(EntityCollection<T> collection) where T : Entity
    {
      if (collection.IsLazy)
      {
        LoadCollection(collection, this);
      }
      return collection;
    }

    internal void LoadCollection(IEntityCollection collection, Entity owner)
    {
      var model = owner.FindAssociation(collection);
      collection.IsLazy = false;
      if (owner.UnitOfWork == null)
      {
        return;
      }
      foreach (Entity child in Evaluator.Related(owner, model.FieldName, owner.UnitOfWork))
      {
        if (!collection.Contains(child))
        {
          collection.Add(child);
        }
      }
    }

    private AssociationModel FindAssociation(object holderOrCollection)
    {
      var model = TypeModel.GetTypeModel(GetType()).AssociationModels.First(m => ReferenceEquals(m.GetValue(this), holderOrCollection));
      var holder = holderOrCollection as IEntityHolder;
      if (holder != null)
      {
        holder.AssociationModel = model;
      }
      return model;
    }

    internal void Attach(UnitOfWork unitOfWork)
    {
      UnitOfWork = unitOfWork;
      EntityState = EntityState.Default;
      foreach (var model in TypeModel.GetTypeModel(GetType()).AssociationModels)
      {
        var holder = model.GetValue(this) as IEntityHolder;
        if (holder != null)
        {
          holder.AssociationModel = model;
          if (!holder.IsLazy && holder.Value != null)
          {
            unitOfWork.Add(holder.Value);
            model.FKFieldModel.SetValue(this, holder.Value.IdValue);
          }
          else
          {
            holder.IsLazy = true;
          }
        }
        var collection = model.GetValue(this) as IEntityCollection;
        if (collection != null)
        {
          foreach (Entity child in collection.Cast<Entity>().ToList())
          {
            model.ReverseAssociationModel.FKFieldModel.SetValue(child, IdValue);
            unitOfWork.Add(child);
          }
          collection.IsLazy = true;
        }
      }
    }
  }

  public abstract class Entity<TId> : Entity
  {
    // the unit of work assigns it
    public TId Id { get; private set; }
  }

  public interface IEntityHolder
  {
    bool IsLazy { get; set; }
    AssociationModel AssociationModel { get; set; }
    Entity Value { get; set; }
  }

  public sealed class EntityHolder<T> : IEntityHolder where T : Entity
  {
    public bool IsLazy { get; set; }
    public AssociationModel AssociationModel { get; set; }
    public T Value { get; set; }

    Entity IEntityHolder.Value
    {
      get { return Value; }
      set { Value = (T)value; }
    }
  }

  public interface IEntityCollection : IList
  {
    bool IsLazy { get; set; }
  }

  public class EntityCollection<T> : List<T>, IEntityCollection where T : Entity
  {
    public bool IsLazy { get; set; }
  }

  // many-to-many association through a join entity; declared as a field beside the two to-many collections
  public class ThroughAssociation<TThrough, TTarget> where TThrough : Entity where TTarget : Entity
  {
  }

  // row-aligned lists of entities, one per selectable of a joined query
  public class EntityTuple
  {
    private readonly List<IList> _lists = new List<IList>();

    internal EntityTuple(EntityMap mappings)
    {
      Mappings = mappings;
      foreach (var selectable in mappings.GetSelectables())
      {
        _lists.Add((IList)Activator.CreateInstance(typeof(EntityCollection<>).MakeGenericType(selectable.SelectionType)));
      }
    }

    public EntityMap Mappings { get; private set; }

    public int Count { get { return _lists.Count == 0 ? 0 : _lists[0].Count; } }

    public IList GetList(Type type)
    {
      return GetList(type, 0);
    }

    public IList GetList(Type type, int occurrence)
    {
      var selectables = Mappings.GetSelectables();
      for (int i = 0; i < selectables.Length; i++)
      {
        if (selectables[i].SelectionType == type && occurrence-- == 0)
        {
          return _lists[i];
        }
      }
      return null;
    }

    public IEntityCollection GetCollection(Type type)
    {
      return (IEntityCollection)GetList(type);
    }

    internal void AddRow(IList<Entity> row)
    {
      for (int i = 0; i < _lists.Count; i++)
      {
        _lists[i].Add(row[i]);
      }
    }
  }

  // GROUP BY of a query: one or more key columns and an optional HAVING filter
  public class Group
  {
    private readonly List<Group> _columns = new List<Group>();

    public Group(IAttributePathExpression expression)
    {
      Expression = expression;
      _columns.Add(this);
    }

    public Group(IEnumerable<IAttributePathExpression> expressions)
    {
      foreach (var expression in expressions)
      {
        _columns.Add(new Group(expression));
      }
      Expression = _columns.Count == 0 ? null : _columns[0].Expression;
    }

    public IAttributePathExpression Expression { get; private set; }
    public IList<Group> Columns { get { return _columns; } }
    public QueryExpression Having { get; set; }
    public Mindscape.LightSpeed.Querying.Group.QueryMode Mode { get; set; }

    public static Group By(params IAttributePathExpression[] expressions)
    {
      return expressions.Length == 1 ? new Group(expressions[0]) : new Group(expressions);
    }
  }
}

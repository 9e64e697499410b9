// Stand-in for the ORM core: compiled queries, which run later with values for their named parameters.
using System;
using System.Collections.Generic;

namespace Mindscape.LightSpeed.Querying
{
  public interface ICompiledQuery
  {
    object Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters);
  }

  public class CompiledQueryParameters : Dictionary<string, object>
  {
  }

  public static class CompiledQuery
  {
    // a marker for LINQ lambdas: the provider turns a call into a parameter placeholder
    public static T Parameter<T>(string name)
    {
      throw new InvalidOperationException("CompiledQuery.Parameter can be used only inside a query that is compiled");
    }

    public static QueryExpression Parameter(object name)
    {
      return new LiteralExpression(new DeferredValue(name));
    }
  }

  public abstract class CompiledQuery<T> : ICompiledQuery
  {
    public abstract T Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters);

    object ICompiledQuery.Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
    {
      return Execute(unitOfWork, parameters);
    }

    public CompiledQuery<TOut> ValueConvert<TOut>(Func<T, TOut> convert)
    {
      return new DelegateCompiledQuery<TOut>((uow, parameters) => convert(Execute(uow, parameters)));
    }
  }

  internal sealed class DelegateCompiledQuery<T> : CompiledQuery<T>
  {
    private readonly Func<IUnitOfWork, CompiledQueryParameters, T> _execute;

    public DelegateCompiledQuery(Func<IUnitOfWork, CompiledQueryParameters, T> execute)
    {
      _execute = execute;
    }

    public override T Execute(IUnitOfWork unitOfWork, CompiledQueryParameters parameters)
    {
      return _execute(unitOfWork, parameters ?? new CompiledQueryParameters());
    }
  }

  // a compiled-query parameter placeholder
  public sealed class DeferredValue
  {
    public DeferredValue(object name)
    {
      Name = name;
    }

    public object Name { get; private set; }

    internal object GetValue(IDictionary<string, object> parameters)
    {
      object value;
      if (parameters == null || !parameters.TryGetValue(Convert.ToString(Name), out value))
      {
        throw new LightSpeedException("No value was given for compiled query parameter " + Name);
      }
      return value;
    }
  }
}

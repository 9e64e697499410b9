using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Querying.Group;

namespace Mindscape.LightSpeed.Linq.Sqo
{
  /// <summary>
  /// A LINQ IQueryable extension method that converts the original query to a
  /// scalar result.
  /// </summary>
  /// <remarks>
  /// ScalarCriteriaSqo instances translate IQueryable extensions that convert
  /// what would otherwise be a query with a sequence result into a query that
  /// returns a single value.  Without these operators no query can return a
  /// single value and example of their use is
  /// <code>
  /// return Orders.Where(o => o.Amount > 1000).Any();
  /// </code>
  /// </remarks>
  internal abstract class ScalarCriteriaSqo : CriteriaSqo
  {
    /// <summary>
    /// Create a new ScalarCriteriaSqo.
    /// </summary>
    /// <param name="unitOfWork">
    /// The unit of work that will handle the generated query.
    /// </param>
    protected ScalarCriteriaSqo(IUnitOfWork unitOfWork) : base(unitOfWork) { }

    /// <summary>
    /// Create a new query expression to add additional criteria to an
    /// existing query.
    /// </summary>
    /// <param name="plan">
    /// The query plan that will ultimately use the generated expression.
    /// </param>
    /// <param name="applyTo">
    /// A query expression that the new query expression will be joined with.
    /// </param>
    /// <param name="arguments">
    /// Zero or more extra arguments that are added to the extended IQueryable
    /// method call.
    /// </param>
    /// <returns>
    /// A newly constructed query expression.
    /// </returns>
    internal abstract QueryExpression ApplyCriteria(
      LinqQueryPlanExpression plan,
      QueryExpression applyTo,
      params Expression[] arguments);

    /// <summary>
    /// The IQueryable extension method that this instance translates.
    /// </summary>
    public MethodInfo Member { get; set; }

    /// <summary>
    /// All of the arguments used in this invocation of the extension.
    /// </summary>
    protected IList<Expression> Arguments { get; set; }

    /// <summary>
    /// Create a new query expression from the previous and extra criteria to
    /// add.
    /// </summary>
    /// <param name="plan">
    /// The query that criteria are being added to.
    /// </param>
    /// <param name="arguments">
    /// Arguments to the extension method.  The first is the source the
    /// criteria apply to, the rest are passed on to the criteria.
    /// </param>
    /// <returns>
    /// An expression that describes all search criteria to add to any
    /// existing criteria.
    /// </returns>
    internal virtual QueryExpression GetCriteria(LinqQueryPlanExpression plan, IEnumerable<Expression> arguments) {
      Arguments = arguments.ToList();
      QueryExpression applyTo = ConvertToQueryExpression(plan, Arguments.First());
      return ApplyCriteria(plan, applyTo, Arguments.Skip(1).ToArray());
    }

    /// <summary>The <see cref="QueryMode"/> to use for generated queries</summary>
    internal virtual QueryMode GroupMode {
      get { return QueryMode.Auto; }
    }

    /// <summary>
    /// Create a <see cref="ScalarCriteriaSqo"/> that can add criteria for a particular
    /// IQueryable method.
    /// </summary>
    /// <param name="method">
    /// IQueryable extension method to add criteria for.
    /// </param>
    /// <param name="unitOfWork">
    /// Unit of work that the new criteria will execute against.
    /// </param>
    /// <returns>
    /// A criteria adder or null if the extension is not supported.
    /// </returns>
    public static ScalarCriteriaSqo GetTranslator(MethodInfo method, IUnitOfWork unitOfWork) {
      ScalarCriteriaSqo result = GetTranslatorCore(method, unitOfWork);
      if (result != null) result.Member = method;
      return result;
    }
    private static ScalarCriteriaSqo GetTranslatorCore(MethodInfo method, IUnitOfWork unitOfWork) {
      switch (method.Name.ToUpperInvariant())
      {
        case "ALL":
          return new All(unitOfWork);
        case "ANY":
          return new Any(unitOfWork);
        case "AVERAGE":
          return new Average(unitOfWork);
        case "CONTAINS":
          if (method.DeclaringType != typeof(Queryable))
            return null;

          return new Contains(unitOfWork);
        case "COUNT":
          return new Count(unitOfWork);
        case "LONGCOUNT":
          return new LongCount(unitOfWork);
        case "MIN":
          return new Min(unitOfWork);
        case "MAX":
          return new Max(unitOfWork);
        case "SUM":
          return new Sum(unitOfWork);
      }

      // scalar function
      return null;
    }
  }
}

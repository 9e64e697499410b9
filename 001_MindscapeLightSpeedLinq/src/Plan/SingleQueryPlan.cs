/*
 * Runs one LightSpeed Query, or compiles it for reuse, according to the plan's Action (count,
 * any/none, find, calculate, remove, or a projection). Each projection has a native path and a
 * client-side path. The native path gets a projection builder from ProjectionQueryBuilder before
 * the query runs, then builds one object per data-reader row. The client-side path loads entities
 * and invokes the compiled projector lambdas in memory. The shared Projectors list is rewritten in
 * place by ElideProjectors before dispatch, and the client-side Project removes lambdas from it.
 * FilterType, DistinctResults, SupplyDefaults and LimitResults are applied afterwards to the raw
 * result, unless a count has already consumed FilterType.
 */
namespace Mindscape.LightSpeed.Linq.Plan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
  using System.Data;
    using System.Globalization;
  using System.Linq;
  using System.Linq.Expressions;
    using System.Reflection;

    using Mindscape.LightSpeed.Caching;
    using Mindscape.LightSpeed.Linq.Plan.Compilation;
    using Mindscape.LightSpeed.Linq.Sqo;
    using Mindscape.LightSpeed.Linq.Utils;
    using Mindscape.LightSpeed.Mapping;
    using Mindscape.LightSpeed.Model;
    using Mindscape.LightSpeed.Querying;
    using Mindscape.LightSpeed.Utils;

    /// <summary>
    /// Plan over a single Query. The Action, Projectors, FilterType and result modifiers it reads
    /// all come from LinqQueryPlanExpression.
    /// </summary>
    internal sealed class SingleQueryPlan : LinqQueryPlanExpression
    {
        public SingleQueryPlan(Query query)
            : base(query, (ExpressionType)LinqExpressionType.SingleQueryPlan)
        {
        }

        /// <summary>
        /// Runs the query now and returns a boxed result shaped by Action. returnType is used only
        /// by the Calculate branch, to convert the aggregate.
        /// </summary>
        public override object ExecuteImmediate(IUnitOfWork unitOfWork, Type returnType)
        {
            // Elision is skipped for ProjectMany and for ProjectOne over two or more mappings.
            // Those paths pass the whole projector list to ProjectMany's projection chain, so the
            // list is kept as built.
            if (Action != LinqQueryExecutionAction.ProjectMany && 
                !(Action == LinqQueryExecutionAction.ProjectOne && Query.Mappings.Count >= 2))
            {
                // Rewrites Projectors in place, so every later native-projection check and
                // projector count below sees the reduced list.
                ElideProjectors();
            }

            object rawResult;

            switch (Action)
            {
                case LinqQueryExecutionAction.LongCount:
                case LinqQueryExecutionAction.Count:
                    rawResult = ExecuteCount(unitOfWork);
                    break;
                case LinqQueryExecutionAction.CheckAny:
                    // Any() becomes a count query compared with zero; no entities are loaded.
                    rawResult = (unitOfWork.Count(Query) > 0);
                    break;
                case LinqQueryExecutionAction.CheckNone:
                    rawResult = (unitOfWork.Count(Query) == 0);
                    break;
                case LinqQueryExecutionAction.Find:
                    // Find's untyped result is copied into a List of the query's entity type,
                    // built at run time; for entity type Order the result is a List<Order>.
                    rawResult = unitOfWork.Find(Query).ConvertToTypedList(typeof(List<>).MakeGenericType(Query.EntityType));
                    break;
                case LinqQueryExecutionAction.FindOne:
                    rawResult = unitOfWork.FindOne(Query);
                    break;
                case LinqQueryExecutionAction.ProjectOne:
                    rawResult = ExecuteProjectOne(unitOfWork);
                    break;
                case LinqQueryExecutionAction.Calculate:
                    // ConvertType turns the provider's aggregate value into the caller's requested
                    // return type.
                    rawResult = ConvertType(unitOfWork.Calculate(Calculation, CalculationAttribute, Query), returnType);
                    break;
                case LinqQueryExecutionAction.ProjectMany:
                    // Native only when the last projector reads nothing but mapped entity fields.
                    // Otherwise every mapping's entities are loaded and projected in memory, with
                    // Distinct applied there.
                    if (CanPerformNativeManyProjection())
                    {
                        rawResult = ProjectManyNative(unitOfWork);
                    }
                    else
                    {
                        rawResult = ProjectMany(unitOfWork.Find(Query, Query.Mappings), Projectors, SubSelectProjectionMappings, Query.Distinct);
                    }
                    break;

                case LinqQueryExecutionAction.ProjectGrouping:
                    if (CanPerformNativeManyProjection())
                    {
                        rawResult = ProjectManyNative(unitOfWork);
                    }
                    else
                    {
                        // Client-side grouping needs the entity tuple for all mappings, since
                        // ProjectGrouping pairs each key row with its item rows.
                        rawResult = ProjectGrouping(unitOfWork.Find(Query, Query.Mappings), Projectors);
                    }
                    break;
                case LinqQueryExecutionAction.FindMany:
                    // FindMany returns the entity tuple as it comes back, with no projection.
                    rawResult = unitOfWork.Find(Query, Query.Mappings);
                    break;
                case LinqQueryExecutionAction.Remove:
                    unitOfWork.Remove(Query);
                    // Remove yields a new placeholder object instead of null, and it still passes
                    // through post-processing like every other branch.
                    rawResult = new object();
                    break;

                default:
                    // Project and every action not listed above go through the single-projector
                    // path, which picks native or client-side execution itself.
                    rawResult = ExecuteProject(unitOfWork);
                    break;
            }

            rawResult = PostProcessRawQueryResult(rawResult);

            return rawResult;
        }

        // this is also the time to do all post-processing that wasn't integrated into the query
        private object PostProcessRawQueryResult(object rawResult)
        {
            // Four optional stages run in this fixed order: type filter, distinct, default supply,
            // then limit. Each takes the previous stage's output, and a null modifier skips its
            // stage. Without a ReturnType, the query's entity type is used as the element type.
            var output = QueryHelper.Filter(FilterType, rawResult);

          if (DistinctResults != null)
            {
                output = DistinctResults.ApplyTo(output, ReturnType ?? Query.EntityType);
            }

            if (SupplyDefaults != null)
            {
                output = SupplyDefaults.ApplyTo(output, Action, ReturnType ?? Query.EntityType);
            }

            if (LimitResults != null)
            {
                output = this.LimitResults.ApplyTo(output, ReturnType ?? Query.EntityType);
            }

            return output;
        }

        /// <summary>
        /// Compiled counterpart of ExecuteImmediate for list-returning actions. It uses the same
        /// elision rule so compiled and immediate runs see the same projectors.
        /// </summary>
        public override CompiledQuery<IList<T>> CompileFind<T>(IUnitOfWork unitOfWork)
        {
            if (Action != LinqQueryExecutionAction.ProjectMany &&
                !(Action == LinqQueryExecutionAction.ProjectOne && Query.Mappings.Count >= 2))
            {
                ElideProjectors();
            }

            switch (Action)
            {
                case LinqQueryExecutionAction.Find:
                    // A compiled Find must produce entities. Any T not derived from Entity is
                    // rejected here, before compilation.
                    if (!typeof(Entity).IsAssignableFrom(typeof(T)))
                    {
                        throw new LightSpeedException("LINQ error: trying to perform a Find on a non-entity type");
                    }
                    var findFn = CompiledLinqQuery.GetFindQueryCompiler<T>();
                    return findFn(Query, unitOfWork);
                case LinqQueryExecutionAction.Project:
                    return CompileProject<T>(unitOfWork);
                case LinqQueryExecutionAction.ProjectMany:
                    return CompileProjectMany<T>(unitOfWork);
                default:
                    return base.CompileFind<T>(unitOfWork);
            }
        }

        /// <summary>
        /// Compiles actions that produce a single value. The result must match T, or the casts
        /// below fail.
        /// </summary>
        public override CompiledQuery<T> CompileScalar<T>(IUnitOfWork unitOfWork)
        {
            switch (Action)
            {
                case LinqQueryExecutionAction.Count:
                case LinqQueryExecutionAction.LongCount:
                    var res = CompileCount(unitOfWork);
                    // CompileCount returns object holding a CompiledQuery of int for Count or long
                    // for LongCount, so this cast succeeds only when T is the matching type.
                    return (CompiledQuery<T>)res;

                case LinqQueryExecutionAction.CheckAny:
                    // The compiled count's long result is mapped through the predicate on each
                    // run; for example, a count of 3 gives true for Any.
                    return UncheckedCast<CompiledQuery<T>>(CompileCountPredicate(Query, unitOfWork, c => c > 0));

                case LinqQueryExecutionAction.CheckNone:
                    return UncheckedCast<CompiledQuery<T>>(CompileCountPredicate(Query, unitOfWork, c => c == 0));

                case LinqQueryExecutionAction.Calculate:
                    var scalarQuery = Query.CompileCalculate(unitOfWork, Calculation, CalculationAttribute);
                    // The conversion runs on every execution, because the aggregate's runtime type
                    // is only known once the query has run.
                    return new TypeConvertedCompiledQuery<object, T>(scalarQuery, (o, c) => (T)ConvertType(o, typeof(T)));

                case LinqQueryExecutionAction.Find:
                case LinqQueryExecutionAction.Project:
                    // The list query is wrapped so that each run's list goes through
                    // PostProcessRawQueryResult. That step reduces the list to the scalar, as
                    // ExecuteImmediate does.
                    var listQuery = CompileFind<T>(unitOfWork);
                    return PostProcessForScalar(listQuery);

                case LinqQueryExecutionAction.ProjectOne:
                    return CompileProjectOne<T>(unitOfWork);
                default:
                    return base.CompileScalar<T>(unitOfWork);
            }
        }

        /// <summary>
        /// Compiles a COUNT once and applies the predicate to its long value each time the compiled
        /// query runs.
        /// </summary>
        private static CompiledQuery<bool> CompileCountPredicate(Query query, IUnitOfWork unitOfWork, Func<long, bool> predicate)
        {
            var count = query.CompileCount(unitOfWork);
            return count.ValueConvert(predicate);
        }

        private CompiledQuery<T> PostProcessForScalar<T>(CompiledQuery<IList<T>> listQuery)
        {
            return new UnsafeValueConvertedCompiledQuery<IList<T>, T>(listQuery, PostProcessRawQueryResult);
        }

        /// <summary>
        /// Single-result projection actions need exactly one native-capable projector.
        /// Many-projections and groupings are judged by their last projector. Every other action
        /// needs no projection and reports true.
        /// </summary>
        internal override sealed bool CanBeProjectedNatively
        {
            get
            {
                switch (this.Action)
                {
                    case LinqQueryExecutionAction.ProjectOne:
                    case LinqQueryExecutionAction.Project:
                    case LinqQueryExecutionAction.ProjectOneGrouping:
                      return CanPerformNativeProjection();
                case LinqQueryExecutionAction.ProjectMany:
                case LinqQueryExecutionAction.ProjectGrouping:
                      return CanPerformNativeManyProjection();
                  default:
                      return true;
                }
            }
        }

        /// <summary>
        /// With exactly one projector, the single-projection rule applies. Otherwise only the last
        /// projector is examined, and it must read mapped entity fields only.
        /// </summary>
        internal bool CanPerformNativeManyProjection()
        {
            if (this.Projectors.Count == 1)
            {
                return this.CanPerformNativeProjection();
            }
            else
            {
              return this.ContainsOnlyPropertiesOfEntityTypes(this.Projectors[this.Projectors.Count - 1]);
            }
        }

        /// <summary>
        /// Recursive check that an expression only reads plain mapped fields of entities. It looks
        /// through lambdas, unary nodes, constructor arguments, member-init assignments,
        /// conditionals and some method calls. Any other node kind returns false; for example, o
        /// =&gt; new { o.Name, o.Total } passes when both members are mapped fields.
        /// </summary>
        private bool ContainsOnlyPropertiesOfEntityTypes(Expression expression)
        {
          var lambda = expression as LambdaExpression;
          var newEx = expression as NewExpression;
          var mex = expression as MemberExpression;
          var condEx = expression as ConditionalExpression;
          var unaryEx = expression as UnaryExpression;
          var memberInit = expression as MemberInitExpression;
          var methodCall = expression as MethodCallExpression;

          if (lambda != null)
          {
            return ContainsOnlyPropertiesOfEntityTypes(lambda.Body);
          }
          if (unaryEx != null)
          {
            return ContainsOnlyPropertiesOfEntityTypes(unaryEx.Operand);
          }
          if (newEx != null)
          {
            foreach (var arg in newEx.Arguments)
            {
              if (!ContainsOnlyPropertiesOfEntityTypes(arg))
              {
                return false;
              }
            }
            return true;
          }
          if (memberInit != null)
          {
            if (!ContainsOnlyPropertiesOfEntityTypes(memberInit.NewExpression))
            {
              return false;
            }
            foreach (var binding in memberInit.Bindings)
            {
              // Only plain assignments are accepted. Nested member-init and list bindings make the
              // whole expression non-native.
              if (binding.BindingType != MemberBindingType.Assignment)
              {
                return false;
              }
              var assign = binding as MemberAssignment;
              if (!ContainsOnlyPropertiesOfEntityTypes(assign.Expression))
              {
                return false;
              }
            }
            return true;
          }
          if (mex != null)
          {
            // The member's owner must itself be an entity, so a member of an anonymous or other
            // non-entity object fails.
            if (mex == null || !TypeHelper.IsEntityType(mex.Expression.Type))
            {
              return false;
            }
            var innerNested = mex.Expression as MemberExpression;
            var memberParam = mex.Expression as ParameterExpression;
            // The owner must be a lambda parameter or another member access; for example, a member
            // read off a method result is rejected.
            if (innerNested == null && memberParam == null)
            {
              return false;
            }
            if (innerNested != null)
            {
              var deeperNested = innerNested.Expression as MemberExpression;
              // Limits chains to one entity hop. In o.Customer.Name with o a parameter,
              // innerNested is o.Customer and deeperNested is null, so the check passes. In
              // t.Order.Customer.Name, deeperNested is the entity-typed t.Order, so it fails.
              if (deeperNested != null && TypeHelper.IsEntityType(deeperNested.Type))
              {
                return false;
              }
            }
            // The member must be a mapped field of the owner's type model. Unmapped members and
            // associations such as o.Customer itself return false.
            var modelProperty = TypeModel.GetTypeModel(mex.Expression.Type).FindFieldModel(mex.Member.Name);
            if (modelProperty == null || modelProperty is AssociationModel)
            {
              return false;
            }
            return true;
          }
          if (condEx != null)
          {
            // Conditional parts use the narrower helper below, which also accepts constants,
            // binary operators and entity-typed parameters.
            return ContainsOnlyPropertiesOfEntityTypesInsideConditionalExpression(condEx.Test)
              && ContainsOnlyPropertiesOfEntityTypesInsideConditionalExpression(condEx.IfTrue)
              && ContainsOnlyPropertiesOfEntityTypesInsideConditionalExpression(condEx.IfFalse);
          }
          if (methodCall != null)
          {
            // Calls with a scalar translator are accepted unless an argument is a sequence-typed
            // parameter or member access.
            if (ScalarCriteriaSqo.GetTranslator(methodCall.Method, null) != null)
            {
              return !methodCall.Arguments.Any(a => a.NodeType == ExpressionType.Parameter && TypeHelper.FindIEnumerable(a.Type) != null || a.NodeType == ExpressionType.MemberAccess && TypeHelper.FindIEnumerable(a.Type) != null);
            }
            // An instance call on a constant value is not accepted; other calls need their target
            // and all arguments to be simple native expressions.
            if (methodCall.Object is ConstantExpression)
            {
              return false;
            }
            if (IsSimpleNativeProjectableExpression(methodCall.Object, true, true))
            {
              return methodCall.Arguments.All(e => this.IsSimpleNativeProjectableExpression(e, true, true));
            }
            return false;
          }

          return false;
        }

        /// <summary>
        /// Used for the test and branches of a conditional. Constants pass, binary nodes need both
        /// sides to pass, parameters must be entity-typed, and unary and member nodes go back to
        /// the main field check.
        /// </summary>
        private bool ContainsOnlyPropertiesOfEntityTypesInsideConditionalExpression(Expression expression)
        {
          var be = expression as BinaryExpression;
          var ce = expression as ConstantExpression;
          var pe = expression as ParameterExpression;
          var ue = expression as UnaryExpression;
          var me = expression as MemberExpression;
          if (ce != null)
          {
            return true;
          }
          if (be != null)
          {
            return this.ContainsOnlyPropertiesOfEntityTypesInsideConditionalExpression(be.Left) && this.ContainsOnlyPropertiesOfEntityTypesInsideConditionalExpression(be.Right);
          }
          if (pe != null)
          {
            return TypeHelper.IsEntityType(pe.Type);
          }
          if (ue != null)
          {
            return this.ContainsOnlyPropertiesOfEntityTypes(ue.Operand);
          }
          if (me != null)
          {
            return this.ContainsOnlyPropertiesOfEntityTypes(me);
          }
          return false;
        }

        /// <summary>
        /// Native many-projection. The builder is created from the last projector before the query
        /// is run, then applied to each reader row in turn.
        /// </summary>
        private object ProjectManyNative(IUnitOfWork unitOfWork)
        {
          var exp = Projectors[Projectors.Count - 1].Body;
            var projector = CreateProjectionOnQuery(unitOfWork, exp);

            var results = new ArrayList();

            using (IDataReader reader = unitOfWork.Project(Query))
            {
                while (reader.Read())
                {
                    results.Add(projector.Build(unitOfWork.Context, reader));
                }
            }

            // Called after the using block has disposed the reader, so the unit of work is
            // notified only once reading has finished.
            QueryHelper.NotifyDataReaderClosed(unitOfWork);
            return results;
        }

        /// <summary>
        /// The count can come back as a boxed long or as a provider COUNT value. It becomes Int32
        /// for Count and Int64 for LongCount using invariant culture; for example, 42L becomes 42.
        /// </summary>
        private object ExecuteCount(IUnitOfWork unitOfWork)
        {
            var withIncorrectType = ExecuteCountCore(unitOfWork);
            if (Action == LinqQueryExecutionAction.Count)
            {
                return System.Convert.ToInt32(withIncorrectType, CultureInfo.InvariantCulture);
            }
            else
            {
                return System.Convert.ToInt64(withIncorrectType, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Compiled version of ExecuteCount. The conversion is attached to the compiled query, so
        /// it runs on every execution.
        /// </summary>
        private object CompileCount(IUnitOfWork unitOfWork)
        {
            var boxedCount = CompileCountCore(unitOfWork);
            if (Action == LinqQueryExecutionAction.Count)
            {
                return new TypeConvertedCompiledQuery<object, int>(boxedCount, System.Convert.ToInt32);
            }
            else
            {
                return new TypeConvertedCompiledQuery<object, long>(boxedCount, System.Convert.ToInt64);
            }
        }

        /// <summary>
        /// Picks a count strategy, and the first match wins. A type filter means counting a
        /// filtered entity list. A distinct projection of an entity member uses COUNT over that
        /// column. A distinct query with no projectors uses COUNT over Id. Anything else is a plain
        /// entity count.
        /// </summary>
        private T ChooseCountImplementation<T>(Func<T> countByFilteringList, Func<IdentifierExpression, T> countAttribute, Func<T> countEntities)
        {
            if (FilterType != null)
            {
                // The strategy is invoked before the clear, so the compiled ListCountCompiledQuery
                // receives the current FilterType. Afterwards PostProcessRawQueryResult sees a
                // null FilterType for the count.
                var val = countByFilteringList();
                FilterType = null; // must be cleared out now because this uses query results rather than projecting another query.
                return val;
            }

            var member = this.ExtractMemberProjection(Projectors);
            if (member != null && Query.Distinct) // COUNT(column) skips nulls; LINQ counts every row
            {
                // For example, Select(o => o.Name).Distinct().Count() reaches here with member
                // o.Name, so the count runs over the Name column of o's type.
                var memberName = member.Member.Name;
                var declaringType = member.Expression.Type;
                if (TypeHelper.IsEntityType(declaringType))
                {
                    // A member of an entity is qualified by its declaring type; a member of any
                    // other type is passed by name alone.
                    return countAttribute(new IdentifierExpression(declaringType, memberName));
                }
                else
                {
                    return countAttribute(new IdentifierExpression(memberName));
                }
            }

            if (Query.Distinct && Projectors.Count == 0)
            {
                // special case: need to use the "Id" column for aggregates over distinct queries because the table is grouped at that level
                var idProperty = "Id";
                return countAttribute(new IdentifierExpression(idProperty));
            }

            return countEntities();
        }

        /// <summary>
        /// Returns the final projector's body only when it is a member access declared on an entity
        /// type. Every earlier projector must be a member access or a constructor. For [o =&gt; new
        /// { o }, x =&gt; x.o.Name], the first is New, so the search moves on to x.o.Name, whose
        /// Name is declared on the entity.
        /// </summary>
        private MemberExpression ExtractMemberProjection(IList<LambdaExpression> projectors)
        {
            if (projectors.Count == 0)
            {
                return null;
            }

            var proj = projectors[0];
            if (proj.Body.NodeType == ExpressionType.MemberAccess)
            {
                if (projectors.Count > 1)
                {
                  return ExtractMemberProjection(projectors.Skip(1).ToList());
                }

                var mexp = proj.Body as MemberExpression;
                if (mexp != null && TypeHelper.IsEntityType(mexp.Member.DeclaringType))
                {
                    return mexp;
                }
            }

            if (proj.Body.NodeType == ExpressionType.New && projectors.Count > 1)
            {
              return ExtractMemberProjection(projectors.Skip(1).ToList());
            }

            return null;
        }

        /// <summary>
        /// Immediate count strategies. The filtering variant loads every entity, filters the list
        /// by FilterType, and counts what remains.
        /// </summary>
        private object ExecuteCountCore(IUnitOfWork unitOfWork)
        {
            return ChooseCountImplementation(
                countByFilteringList: () =>
                {
                    var filteredList = QueryHelper.Filter(FilterType, unitOfWork.Find(Query).ConvertToTypedList(typeof(List<>).MakeGenericType(Query.EntityType)))
                                                  as IList;
                    // Boxed as long so ExecuteCount's conversion handles every strategy the same
                    // way.
                    return (object)(long)filteredList.Count;
                },
                countAttribute: attr => unitOfWork.Calculate("COUNT", attr, Query),
                countEntities: () => (object)unitOfWork.Count(Query));
        }

        /// <summary>
        /// Compiled count strategies. Each returns a CompiledQuery of object so CompileCount can
        /// wrap them uniformly.
        /// </summary>
        private CompiledQuery<object> CompileCountCore(IUnitOfWork unitOfWork)
        {
            return ChooseCountImplementation(
                countByFilteringList: () =>
                {
                    var findQuery = Query.CompileFind(unitOfWork);
                    return new ListCountCompiledQuery(findQuery, FilterType);
                },
                countAttribute: attr => Query.CompileCalculate(unitOfWork, "COUNT", attr),
                countEntities: () =>
                {
                    var longCount = Query.CompileCount(unitOfWork);
                    // The long count is boxed per run to match the object-typed signature shared
                    // by the other two strategies.
                    return new TypeConvertedCompiledQuery<long, object>(longCount, (l, c) => (object)l);
                });
        }

        /// <summary>
        /// Simplifies the projector chain with ElideSubexpressions, then drops leading identity
        /// lambdas. Projectors is only rewritten when the result differs.
        /// </summary>
        private void ElideProjectors()
        {
            var elided = ExpressionUtils.ElideSubexpressions(Projectors);
            elided = StripSelfProjections(elided);

            if (!Projectors.SequenceEqual(elided))
            {
                // The same list object is kept; only its contents are replaced.
                Projectors.Clear();
                foreach (var anElidedExpression in elided)
                {
                    Projectors.Add(anElidedExpression);
                }
            }
        }

        /// <summary>
        /// Removes identity projections such as x =&gt; x from the front only. For [x =&gt; x, x
        /// =&gt; x.Name] it returns [x =&gt; x.Name]; for [x =&gt; x.Name, y =&gt; y] nothing
        /// changes, because only the first element is tested.
        /// </summary>
        private IList<LambdaExpression> StripSelfProjections(IList<LambdaExpression> elided)
        {
            if (elided.Count < 1)
            {
                return elided;
            }

            if (elided[0].Parameters.Count == 1 && elided[0].Body == elided[0].Parameters[0])
            {
                return StripSelfProjections(elided.Skip(1).ToList());
            }
            else
            {
                return elided;
            }
        }

        /// <summary>
        /// Makes this plan usable as a subquery. It throws NotSupportedException unless a single
        /// native-capable projector remains after elision. The returned builder is discarded, so
        /// CreateProjectionOnQuery is called here only for its effect on the plan.
        /// </summary>
        internal void ApplyProjectionsForSubquery(IUnitOfWork unitOfWork)
        {
            this.ElideProjectors();

            if (!this.CanPerformNativeProjection())
            {
                throw new NotSupportedException("projection too complex to be supported in a subquery");
            }

            var projector = this.Projectors[0].Body;
            this.CreateProjectionOnQuery(unitOfWork, projector);
        }

        private bool CanPerformNativeProjection()
        {
            // False for zero projectors and for two or more, so chained Selects never take the
            // fully native single path.
            return Projectors.Count == 1 && CanNativelyProject(Projectors[0].Body);
        }

        private bool CanNativelyProject(Expression projector)
        {
            // Three accepted shapes: a simple expression, a constructor call, or a member
            // initializer. Components are disallowed at the top, so a bare constant falls through
            // every branch and is not native.
            return IsSimpleNativeProjectableExpression(projector, false, true) || IsNativeProjectableNew(projector) || IsNativeProjectableMemberInit(projector);
        }

        private bool IsSimpleNativeProjectableExpression(Expression projector, bool allowComponents, bool allowParameterSequenceOperators)
        {
            // The expression is first rewritten by CriteriaVisitor, and every check below applies
            // to the rewritten tree.
            projector = CriteriaVisitor.Instance.Visit(projector);

            // When used as an operand, null (the target of a static call) and constants are
            // accepted. A projector that is only a constant is handled by the top-level call,
            // which passes false.
            if (allowComponents)
            {
                if (projector == null || projector.NodeType == ExpressionType.Constant)
                    return true;
            }

            if (projector.NodeType == ExpressionType.MemberAccess)
            {
                return IsNativeProjectableMember((MemberExpression)projector);
            }

            if (projector.NodeType == ExpressionType.Call)
            {
                var call = (MethodCallExpression)projector;
                // With allowParameterSequenceOperators false, as inside constructors and member
                // initializers, a translatable call is rejected when an argument is a
                // sequence-typed parameter.
                if (ScalarCriteriaSqo.GetTranslator(call.Method, null) != null)
                {
                    if (allowParameterSequenceOperators)
                    {
                        return true;
                    }
                    return !call.Arguments.Any(a => a.NodeType == ExpressionType.Parameter && TypeHelper.FindIEnumerable(a.Type) != null);
                }
                if (call.Object is ConstantExpression)
                {
                    return false;
                }
                // A static call has a null Object, which passes through allowComponents, so only
                // its arguments decide.
                if (IsSimpleNativeProjectableExpression(call.Object, true, true))
                {
                    return call.Arguments.All(e => this.IsSimpleNativeProjectableExpression(e, true, true));
                }
                return false;
            }

            var beExp = projector as BinaryExpression;
            if (beExp != null)
            {
                // Both operands must qualify; for example, o.Price * 2 passes because the member
                // and the constant each do.
                return this.IsSimpleNativeProjectableExpression(beExp.Left, true, true) && this.IsSimpleNativeProjectableExpression(beExp.Right, true, true);
            }

            var unEx = projector as UnaryExpression;
            if (unEx != null)
            {
                return this.IsSimpleNativeProjectableExpression(unEx.Operand, true, true);
            }

            var condEx = projector as ConditionalExpression;
            if (condEx != null)
            {
                return this.IsSimpleNativeProjectableExpression(condEx.Test, true, true) && this.IsSimpleNativeProjectableExpression(condEx.IfTrue, true, true) && this.IsSimpleNativeProjectableExpression(condEx.IfFalse, true, true);
            }
            return false;
        }

        /// <summary>
        /// Entity-typed members are rejected unless they are read straight off an anonymous-typed
        /// parameter. Through-association members are always rejected. A member of a member
        /// recurses so the whole chain is checked.
        /// </summary>
        private bool IsNativeProjectableMember(MemberExpression expression)
        {
            if ((TypeHelper.IsEntityType(expression.Type) && !IsNestedInAnonymous(expression.Expression)) || TypeHelper.IsThroughAssociation(expression.Type))
            {
                return false;
            }

            if (expression.Expression.NodeType == ExpressionType.MemberAccess)
            {
                return IsSimpleNativeProjectableExpression(expression.Expression, true, true);
            }

            return true;
        }

        /// <summary>
        /// True when the owner is an anonymous-typed parameter, or an anonymous-typed member chain
        /// ending at one. For x.c with x anonymous, it is true. For x.o.Customer, the owner x.o is
        /// an entity type, so it is false.
        /// </summary>
        private bool IsNestedInAnonymous(Expression expression)
        {
            var nestedMember = expression as MemberExpression;
            var nestedName = expression as ParameterExpression;

            if (nestedName != null && TypeHelper.IsAnonymousType(nestedName.Type))
            {
                return true;
            }

            return nestedMember != null && TypeHelper.IsAnonymousType(nestedMember.Type) && IsNestedInAnonymous(nestedMember.Expression);
        }

        private bool IsNativeProjectableNew(Expression expression)
        {
            if (expression.NodeType == ExpressionType.New)
            {
                // Arguments are checked with parameter-sequence operators disallowed, as are the
                // initializer's bindings below.
                return ((NewExpression)expression).Arguments.All(e => this.IsSimpleNativeProjectableExpression(e, true, false));
            }

            return false;
        }

        private bool IsNativeProjectableMemberInit(Expression expression)
        {
            if (expression.NodeType == ExpressionType.MemberInit)
            {
                var memExpression = (MemberInitExpression)expression;
                if (memExpression.NewExpression.Arguments.All(e => this.IsSimpleNativeProjectableExpression(e, true, false)))
                {
                    // Every binding is cast to MemberAssignment, so nested member-init or list
                    // bindings throw InvalidCastException here.
                    return memExpression.Bindings.All(b => this.IsSimpleNativeProjectableExpression(((MemberAssignment)b).Expression, true, false));
                }

                return false;
            }

            return false;
        }

        // exposed for testing
        internal IProjectionBuilder CreateProjectionOnQuery(IUnitOfWork unitOfWork, Expression projector)
        {
            var subsel = new ProjectionQueryBuilder(this, unitOfWork);
            subsel.Visit(projector);

            var projection = subsel.Projection;
            if (projection == null)
            {
                throw new InvalidOperationException("Native projection attempted for unsupported projection " + projector.NodeType + ": " + projector);
            }
            return projection;
        }

        /// <summary>
        /// Chooses on the single-projector test. ChooseProjectManyImplementation below uses the
        /// many-projector test instead.
        /// </summary>
        private T ChooseProjectImplementation<T>(Func<T> native, Func<T> clientSide)
        {
            if (CanPerformNativeProjection())
            {
                return native();
            }
            else
            {
                return clientSide();
            }
        }

        private T ChooseProjectManyImplementation<T>(Func<T> native, Func<T> clientSide)
        {
            if (CanPerformNativeManyProjection())
            {
                return native();
            }
            else
            {
                return clientSide();
            }
        }

        /// <summary>
        /// The client-side path runs the unprojected query and hands its reader to Project, which
        /// applies the projector chain in memory.
        /// </summary>
        private object ExecuteProject(IUnitOfWork unitOfWork)
        {
            return ChooseProjectImplementation<object>(
                native: () => ExecuteProjectNative(unitOfWork),
                clientSide: () => Project(unitOfWork, unitOfWork.Project(Query), Projectors));
        }

        private CompiledQuery<IList<T>> CompileProject<T>(IUnitOfWork unitOfWork)
        {
            return ChooseProjectImplementation(
                native: () => CompileProjectNative<T>(unitOfWork),
                clientSide: () => CompileProjectNonNative<T>(unitOfWork));
        }

        private CompiledQuery<IList<T>> CompileProjectMany<T>(IUnitOfWork unitOfWork)
        {
            return ChooseProjectManyImplementation(
                native: () => CompileProjectNative<T>(unitOfWork),
                clientSide: () => CompileProjectNonNative<T>(unitOfWork));
        }

        /// <summary>
        /// Builds from Projectors[0] and passes the builder to the given function, which either
        /// executes it or compiles it.
        /// </summary>
        private T DispatchProjectNative<T>(IUnitOfWork unitOfWork, Func<IUnitOfWork, IProjectionBuilder, T> builderFunc)
        {
            var projector = Projectors[0].Body;
            var builder = CreateProjectionOnQuery(unitOfWork, projector);
            return builderFunc(unitOfWork, builder);
        }

        /// <summary>
        /// Splits the work. If the first projector is native, it is compiled into the reader query
        /// and the remaining projectors run client-side. Otherwise a plain compiled Find feeds
        /// every projector. For [o =&gt; new { o.Name }, a =&gt; a.Name.Length], only the second
        /// runs in memory.
        /// </summary>
        private CompiledQuery<IList<T>> DispatchProjectNonNative<T>(IUnitOfWork unitOfWork, Func<IUnitOfWork, IProjectionBuilder, CompiledQuery<IList<T>>> builderFunc)
        {
            ICompiledQuery inner;
            IList<LambdaExpression> remainingProjectors;
            if (CanNativelyProject(Projectors[0].Body))
            {
                var projector = Projectors[0].Body;
                var builder = CreateProjectionOnQuery(unitOfWork, projector);

                inner = builderFunc(unitOfWork, builder);
                remainingProjectors = Projectors.Skip(1).ToList();
            }
            else
            {
                inner = Query.CompileFind(unitOfWork);
                remainingProjectors = Projectors;
            }

            return new ClientProjectedCompiledQuery<IList<T>>(inner, remainingProjectors);
        }

        private object ExecuteProjectNative(IUnitOfWork unitOfWork)
        {
            return DispatchProjectNative(unitOfWork, ExecuteProjectNativeCore);
        }

        private CompiledQuery<IList<T>> CompileProjectNative<T>(IUnitOfWork unitOfWork)
        {
            return DispatchProjectNative(unitOfWork, CompileProjectNativeCore<T>);
        }

        private CompiledQuery<IList<T>> CompileProjectNonNative<T>(IUnitOfWork unitOfWork)
        {
            return DispatchProjectNonNative(unitOfWork, CompileProjectNonNativeCore<T>);
        }

        /// <summary>
        /// Builds one object per reader row, in reader order, into an untyped ArrayList.
        /// </summary>
        private object ExecuteProjectNativeCore(IUnitOfWork unitOfWork, IProjectionBuilder builder)
        {
            var results = new ArrayList();

            using (IDataReader reader = unitOfWork.Project(Query))
            {
                while (reader.Read())
                {
                    results.Add(builder.Build(unitOfWork.Context, reader));
                }
            }

            QueryHelper.NotifyDataReaderClosed(unitOfWork);

            return results;
        }

        /// <summary>
        /// Compiles the reader query after the builder has been created from the projector, then
        /// pairs the two so each run builds objects from rows.
        /// </summary>
        private CompiledQuery<IList<T>> CompileProjectNativeCore<T>(IUnitOfWork unitOfWork, IProjectionBuilder builder)
        {
            var readerQuery = Query.CompileProject(unitOfWork);
            return new ProjectionBuildingCompiledQuery<T>(readerQuery, builder);
        }

        private CompiledQuery<IList<T>> CompileProjectNonNativeCore<T>(IUnitOfWork unitOfWork, IProjectionBuilder builder)
        {
            var readerQuery = Query.CompileProject(unitOfWork);
            return new ProjectionBuildingCompiledQuery<T>(readerQuery, builder);
        }

        /// <summary>
        /// Zero or one mapping uses the single-projector path; two or more mappings need the
        /// many-projection path.
        /// </summary>
        private T ChooseProjectOneImplementation<T>(Func<T> simple, Func<T> many)
        {
            switch (Query.Mappings.Count)
            {
                case 0:
                case 1:
                    return simple();

                default:
                    return many();
            }
        }

        private object ExecuteProjectOne(IUnitOfWork unitOfWork)
        {
            return ChooseProjectOneImplementation(
                simple: () => ExecuteProject(unitOfWork) as IList,
                many: () => ProjectMany(unitOfWork.Find(Query, Query.Mappings), Projectors, SubSelectProjectionMappings, Query.Distinct) as IList);
        }

        private CompiledQuery<T> CompileProjectOne<T>(IUnitOfWork unitOfWork)
        {
            return ChooseProjectOneImplementation(
                simple: () => PostProcessForScalar(CompileProject<T>(unitOfWork)),
                many: () => { throw new LightSpeedException("Can't compile projection with multiple mappings"); });
        }

        /// <summary>
        /// Client-side projection. It loads an entity per reader row for the first lambda's
        /// parameter, closes the reader, and invokes the compiled lambda on each entity. Any
        /// remaining lambdas are then applied to that list.
        /// </summary>
        private object Project(IUnitOfWork unitOfWork, IDataReader reader, IList<LambdaExpression> projectors)
        {
            var lambda = projectors[0];
            IList resultSet = Activator.CreateInstance(typeof(List<>).MakeGenericType(lambda.Body.Type)) as IList;
            var typeModel = ResolveTypeModelFromMap(unitOfWork, Query.Mappings, lambda.Parameters[0].Type);
            // A column alias map is only built when the provider adapter requires aliasing;
            // otherwise the loader gets null.
            var columnMap = unitOfWork.Context.DataProviderAdapter.RequiresColumnAliasing ? unitOfWork.Context.DataProviderAdapter.CreateColumnAliasingStrategy().CreateSourceMap(unitOfWork.Context, new List<AliasedTypeModel> { typeModel }, false) : null;
            var reader1 = new EntityLoader(reader, (UnitOfWorkBase)unitOfWork, true, false, string.Empty, columnMap, (ProjectionCollection)null);
            Delegate projectionFn = lambda.Compile();
            // Argument arrays are collected first, so the projection delegate never runs while the
            // reader is open.
            var tempList = new List<object[]>();
            try
            {
                while (reader1.Read())
                {
                    // The array is sized to the lambda's parameter count, but only slot 0 is
                    // filled; any other slots stay null.
                    object[] parameters = new object[lambda.Parameters.Count];
                    object id = reader1.GetIdFromReader(typeModel, null, true, true);
                    var projectionArg = reader1.LoadEntityFromReaderWithoutWaitingForEagerLoads(typeModel, id, true, true);
                    parameters[0] = projectionArg;
                    tempList.Add(parameters);
                }
            }
            finally
            {
                // Closes the reader passed in, even when loading an entity throws.
                reader.Close();
            }

            try
            {
                tempList.ForEach(v => resultSet.Add(projectionFn.DynamicInvoke(v)));
            }
            catch (TargetInvocationException ex)
            {
                // DynamicInvoke wraps exceptions thrown by the projection in
                // TargetInvocationException, so the inner exception is rethrown in its place when
                // present.
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                throw;
            }

            if (projectors.Count == 1)
            {
                return resultSet;
            }

            // Removes the first lambda from the list passed in, which for ExecuteProject is the
            // plan's own Projectors. The rest go to the list-based Project overload.
            projectors.Remove(lambda);
            return this.Project(resultSet, projectors);
        }

        /// <summary>
        /// Grouping types are reduced to their entity element type first. The first map entry with
        /// that selection type supplies the alias; with no match, the context's default alias is
        /// used.
        /// </summary>
        private static AliasedTypeModel ResolveTypeModelFromMap(IUnitOfWork unitOfWork, EntityMap entityMap, Type entityType)
        {
            if (!TypeHelper.IsEntityType(entityType) && TypeHelper.IsGroupingType(entityType))
            {
                entityType = TypeHelper.ExtractEntityType(entityType);
            }

            foreach (var entry in entityMap)
            {
                if (entry.Value.SelectionType == entityType)
                {
                    return TypeModel.GetTypeModel(entityType).AsAliased(entry.Key);
                }
            }

            return TypeModel.GetTypeModel(entityType).AsDefaultAlias(unitOfWork.Context);
        }

      private object ProjectGrouping(EntityTuple set, IList<LambdaExpression> projectors)
      {
          // Needs at least two mappings: selectable 0 gives the group keys and selectable 1 the
          // grouped items, which are matched up by row index.
          Invariant.IsTrue(set.Mappings.Count >= 2);
            var lambda = projectors[0];
            IList resultSet = Activator.CreateInstance(typeof(List<>).MakeGenericType(lambda.Body.Type)) as IList;
            Delegate projectionFn = lambda.Compile();

            Selectable[] selectables = set.Mappings.GetSelectables();

            IDictionary container =
                Activator.CreateInstance(
                    typeof(Dictionary<,>).MakeGenericType(selectables[0].SelectionType,
                                                          typeof(List<>).MakeGenericType(selectables[1].
                                                                                             SelectionType))) as
                    IDictionary;

            IEntityCollection entityCollection = set.GetCollection(selectables[0].SelectionType);
            IEntityCollection itemCollection = set.GetCollection(selectables[1].SelectionType);

            foreach (object item in entityCollection)
            {
                // Each row repeats its key, so a key's list is created once. Keys whose rows only
                // have null items keep an empty list.
                if (!container.Contains(item))
                {
                    container.Add(item,
                                  Activator.CreateInstance(
                                      typeof(List<>).MakeGenericType(selectables[1].SelectionType)) as IList);
                }
            }

            for (int i = 0; i < itemCollection.Count; i++)
            {
                if (itemCollection[i] != null)
                {
                    // Row i of the key collection owns item i, so the key is looked up by the same
                    // index.
                    var list = container[entityCollection[i]] as IList;
                    list.Add(itemCollection[i]);
                }
            }

            if (set.Mappings.Count > 2)
            {
                // Each deeper mapping is linked to its parent mapping row by row, and null parents
                // are skipped.
                for (int i = 2; i < set.Mappings.Count; i++)
                {
                    var containerCollection = set.GetCollection(selectables[i - 1].SelectionType);
                    var itemCollection2 = set.GetCollection(selectables[i].SelectionType);

                    for (int j = 0; j < itemCollection2.Count; j++)
                    {
                        if (containerCollection[j] != null)
                        {
                            _externalProjectionData.Add(containerCollection[j], selectables[i].SelectionType,
                                                        itemCollection2[j]);
                        }
                    }

                }
            }

            // Each key and its item list become the two arguments of the grouping lambda.
            foreach (DictionaryEntry dictionaryEntry in container)
            {
                var parameters = new object[2];
                parameters[0] = dictionaryEntry.Key;
                parameters[1] = dictionaryEntry.Value;

                resultSet.Add(projectionFn.DynamicInvoke(parameters));
            }

            if (projectors.Count == 1)
            {
                return resultSet;
            }

            projectors.Remove(lambda);
            return Project(resultSet, projectors);
        }

        /// <summary>
        /// Applies the projector chain to each row of the entity tuple. The final lambda's body
        /// type sets the element type of the result list. When distinct is set, duplicates are
        /// removed with IList.Contains, keeping the first occurrence, so [a, b, a] becomes [a, b].
        /// </summary>
        private static object ProjectMany(EntityTuple set, IList<LambdaExpression> projectors, IList<SubSelectProjectionMapping> projectionMappings, bool distinct)
        {
            var lambda = projectors[projectors.Count - 1];
            IList resultSet = Activator.CreateInstance(typeof(List<>).MakeGenericType(lambda.Body.Type)) as IList;
            int count = set.Count;

            var projectionChain = new ProjectManyProjectionChain(projectors, projectionMappings);

            for (int row = 0; row < count; row++)
            {
                var projectedItem = projectionChain.Apply(set, row);
                resultSet.Add(projectedItem);
            }

            if (distinct)
            {
                IList newResults = Activator.CreateInstance(typeof(List<>).MakeGenericType(lambda.Body.Type)) as IList;
                foreach (object resultItem in resultSet)
                {
                    if (!newResults.Contains(resultItem))
                    {
                        newResults.Add(resultItem);
                    }
                }

                return newResults;
            }

            return resultSet;
        }
    }
}

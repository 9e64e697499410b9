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
    using Mindscape.LightSpeed.Linq.Properties;
    using Mindscape.LightSpeed.Linq.Utils;
    using Mindscape.LightSpeed.Model;
    using Mindscape.LightSpeed.Querying;
    using Mindscape.LightSpeed.Utils;

    internal sealed class GroupResultsPlan : LinqQueryPlanExpression
    {
        private readonly LinqQueryPlanExpression _innerPlan;

        public GroupResultsPlan(LinqQueryPlanExpression innerPlan)
            : base(null, (ExpressionType)1305)
        {
            Invariant.ArgumentNotNull(innerPlan, "innerPlan");

            _innerPlan = innerPlan;
        }

        internal override Query Query
        {
            get { return _innerPlan.Query; }
        }

        public QueryExpression KeySelectionFilter { get; set; }

        public LambdaExpression ElementSelector { get; set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public override object ExecuteImmediate(IUnitOfWork unitOfWork, Type returnType)
        {
            IDataReader reader = null;

            // grouping key is actual value (user defined grouping key)
            IList groupingKeys = Activator.CreateInstance(typeof(List<>).MakeGenericType(_innerPlan.ReturnType)) as IList;

            // [optional] when the grouping key is an entity, grouping keys above grouping keys the foreign key held in the entity
            IList interimKeys = null;

            // [optional] if the grouping entity (i.e. one of the grouping keys is itself an entity, determined by the presence of a typeModel) then cache that here
            TypeModel typeModel = null;

            // [optional] grouping key may be an anonymous type, e.g. group person by new {x.FirstName, Age = 1 + x.Age};
            Type[] genericTypes = null;

            // what type of grouping are we doing
            GroupResultsTypeHandler groupingHandler = GroupResultsTypeHandler.Standard;

            if (TypeHelper.IsEntityType(_innerPlan.ReturnType))
            {
                // group person by person
                groupingHandler = GroupResultsTypeHandler.Entity;
                typeModel = TypeModel.GetTypeModel(_innerPlan.ReturnType);
                Invariant.IsNotNull(typeModel);

                // setup the transformation result
                interimKeys = Activator.CreateInstance(typeof(List<>).MakeGenericType(typeModel.IdFieldModel.FieldType)) as IList;
            }
            else
            {
                if (_innerPlan.ReturnType.FullName == "System.Char")
                {
                    // group by person.FirstName[0]
                    groupingHandler = GroupResultsTypeHandler.Char;
                }

                if (_innerPlan.ReturnType.IsGenericType)
                {
                    // multi-key grouping of entities
                    // group person by new[] {person.Age, person.FirstName, person.LastName}
                    groupingHandler = GroupResultsTypeHandler.GenericType;
                    genericTypes = _innerPlan.ReturnType.GetGenericArguments();
                }
            }

            switch (Action)
            {
                case LinqQueryExecutionAction.Count:
                    {
                        if (KeySelectionFilter != null)
                        {
                            _innerPlan.AddCriteria(KeySelectionFilter);
                        }

                        return System.Convert.ToInt32(unitOfWork.Count(_innerPlan.Query));
                    }

                case LinqQueryExecutionAction.LongCount:
                    {
                        if (KeySelectionFilter != null)
                        {
                            _innerPlan.AddCriteria(KeySelectionFilter);
                        }

                        return System.Convert.ToInt64(unitOfWork.Count(_innerPlan.Query));
                    }
            }

            // the group's group properties. this allows you to do multi-key grouping!
            // group person by new {Age = person.Age - 5, Drink = person.FavouriteDrink}
            QueryExpression oldFilter = _innerPlan.Query.QueryExpression;
            try
            {
                if (KeySelectionFilter != null)
                {
                    _innerPlan.AddCriteria(KeySelectionFilter);
                }

                reader = unitOfWork.Project(_innerPlan.Query);

                // if a good old fashioned anonymous type used for grouping (i.e. a bunch of Count() operations in the
                // grouping selectors) then they are like-named columns, ensure they are throught the db to the group
                // operator without being renamed
                Dictionary<int, int> groupingKeyToReaderMap = null;
                if (groupingHandler == GroupResultsTypeHandler.GenericType)
                {
                    groupingKeyToReaderMap = GenerateKeyMapFromReader(_innerPlan.Query.Group.Columns, reader, unitOfWork.Context);
                }

                while (reader.Read())
                {
                    switch (groupingHandler)
                    {
                        case GroupResultsTypeHandler.Entity:
                            interimKeys.Add(TypeHelper.NullableSafeConvert(unitOfWork.Context, reader.GetValue(0), typeModel.IdFieldModel.FieldType));
                            break;

                        case GroupResultsTypeHandler.Char:
                            char[] c = reader.GetString(0).ToCharArray();
                            groupingKeys.Add(c[0]);
                            break;

                        case GroupResultsTypeHandler.GenericType:
                            object[] multipleGroupingKeys = new object[genericTypes.Length];
                            for (int i = 0; i < genericTypes.Length; i++)
                            {
                                multipleGroupingKeys[i] =
                                    TypeHelper.NullableSafeConvert(
                                        unitOfWork.Context,
                                        reader.GetValue(groupingKeyToReaderMap[i]),
                                        genericTypes[i]);
                            }

                            groupingKeys.Add(Activator.CreateInstance(_innerPlan.ReturnType, multipleGroupingKeys));

                            break;

                        default:
                            {
                                var val = reader.GetValue(0);
                                var safeConvert = TypeHelper.NullableSafeConvert(unitOfWork.Context, val, _innerPlan.ReturnType);
                                groupingKeys.Add(safeConvert);
                            }

                            break;
                    }
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                if (KeySelectionFilter != null)
                {
                    _innerPlan.Query.QueryExpression = oldFilter;
                }
            }

            if (_projectors.Count == 1 && IsKeyFieldProjection(_projectors[0]))
            {
                // they are just projecting the key, so return them as a list
                return groupingKeys;
            }

            // we requeried the database to force the entities to load from the db
            if (groupingHandler == GroupResultsTypeHandler.Entity && interimKeys.Count > 0)
            {
                PredicateExpression predicate = new PredicateExpression(new IdentifierExpression(typeModel.IdFieldModel.FieldName), RelationalOperator.In);
                foreach (object k in interimKeys)
                {
                    predicate.AddLiteralExpression(k);
                }

                IList<Entity> entities = unitOfWork.Find(new Query(typeModel.Type, predicate));
                foreach (Entity foundEntity in entities)
                {
                    groupingKeys.Add(foundEntity);
                }
            }

            if (groupingKeys.Count == 0)
            {
                // yield empty
                Type elementType = EntityType;

                if (ElementSelector != null)
                {
                    elementType = ElementSelector.Body.Type;
                }

                return Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(IGrouping<,>).MakeGenericType(_innerPlan.ReturnType, elementType))) as IList;
            }

            // for each grouping key, select those entities
            if (groupingHandler == GroupResultsTypeHandler.GenericType)
            {
                return FetchResultSetForMultipleGroupingKeys(unitOfWork, groupingKeys, interimKeys, groupingHandler);
            }

            return FetchResultSetForSingleGroupingKey(unitOfWork, groupingKeys, interimKeys, groupingHandler);
        }

        private bool IsKeyFieldProjection(LambdaExpression lambda)
        {
            if (lambda != null)
            {
                MemberExpression memberSelector = lambda.Body as MemberExpression;
                if (memberSelector != null && memberSelector.Member.Name == "Key")
                {
                    return true;
                }
            }

            return false;
        }

        private object FetchResultSetForSingleGroupingKey(IUnitOfWork unitOfWork, IList groupingKeys, IList interimKeys, GroupResultsTypeHandler handler)
        {
            var groupingOn = _innerPlan.Query.Group.Columns.First().Expression;

            // lookup the entity model for the key selector and then check that property for contraints
            bool hasNoConstraints = !groupingOn.HasFunctions;
            if (hasNoConstraints)
            {
                // qualification:
                // number of grouped members is a subset of total entity population, and
                // all grouped members fit into memory
                return GetAllGroupsAtOnce(unitOfWork, groupingKeys, interimKeys, groupingOn, handler);
            }

            // group members have tran/constraints and we mustn't assume about
            // the size of the grouped population (so we requery for each grouping key)
            return GetGroupsOneAtATime(unitOfWork, groupingKeys, interimKeys, groupingOn, handler);
        }

        private object FetchResultSetForMultipleGroupingKeys(IUnitOfWork unitOfWork, IList groupingKeys, IList interimKeys, GroupResultsTypeHandler handler)
        {
            List<IAttributePathExpression> groupingOn = _innerPlan.Query.Group.Columns.Select(c => c.Expression).ToList();

            bool hasNoFunctions = !groupingOn.Any(g => g.HasFunctions);
            if (hasNoFunctions)
            {
                return GetAllGroupsAtOnce(unitOfWork, groupingKeys, interimKeys, groupingOn, handler);
            }

            return GetGroupsOneAtATime(unitOfWork, groupingKeys, interimKeys, groupingOn, handler);
        }

        /// <summary>
        /// Determine which indexes within reader match your group by property list, despite column alias transformations
        /// </summary>
        /// <param name="groupingKeys">Grouping keys</param>
        /// <param name="reader">Data reader</param>
        /// <param name="context">LightSpeed context</param>
        /// <returns>Mapping of groupingKeys key to on offset in the results reader</returns>
        private static Dictionary<int, int> GenerateKeyMapFromReader(IEnumerable<Group> groupingKeys, IDataReader reader, LightSpeedContext context)
        {
            var groupingKeyMap = new Dictionary<int, int>();

            if (groupingKeys.Count() != reader.FieldCount)
            {
                throw new InvalidOperationException("Mismatch between expected number of grouping keys columns and the columns returned in the result set");
            }

            var i = 0;

            var transformedColumns = new Dictionary<string, int>();
            foreach (var groupingColumn in groupingKeys)
            {
                var name = groupingColumn.Expression.AttributePath;

                // unwrap the expression if its a joined column expression
                if (name.IndexOf(".") >= 0)
                {
                    name = name.Substring(name.LastIndexOf(".") + 1);
                }

                if (groupingColumn.Expression.EntityType != null)
                {
                    var fieldModel = TypeModel.GetTypeModel(groupingColumn.Expression.EntityType).FindFieldModel(groupingColumn.Expression.AttributePath);
                    if (fieldModel != null)
                    {
                        name = fieldModel.GetColumnName(context);
                    }
                }

                // if the grouping key is function derived then we need to determine the
                // name of that function to lookup the functions mapped alias
                if (groupingColumn.Expression.HasFunctions)
                {
                    foreach (FunctionExpression function in groupingColumn.Expression.Functions)
                    {
                        int numberOfEncounters;
                        if (!transformedColumns.TryGetValue(function.Name, out numberOfEncounters))
                        {
                            numberOfEncounters = 0;
                        }

                        // we accumulate potentially repeated functions to determine the projected name which is a concatenation of the
                        // column name and the repetition of that function (so you can project LEN(x) and LEN(b) and still know which is which)
                        name = name + "_" + function.Name + (numberOfEncounters > 0 ? numberOfEncounters.ToString(CultureInfo.InvariantCulture) : string.Empty);
                        transformedColumns[function.Name] = numberOfEncounters + 1;
                    }

                    name = context.DataProviderAdapter.QuoteSpecifierForGroupTransform(name);
                }

                var ordinal = GetOrdinal(reader, name);
                if (ordinal == -1)
                {
                    ordinal = i;
                }

                groupingKeyMap[i++] = ordinal;
            }

            return groupingKeyMap;
        }

        /// <summary>
        /// Returns field ordinal in the reader that matches the desired grouping attribute
        /// </summary>
        /// <param name="reader">Reader</param>
        /// <param name="groupingAttribute">Grouping attribute</param>
        /// <returns>Ordinal</returns>
        private static int GetOrdinal(IDataReader reader, string groupingAttribute)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                if (name.Equals(groupingAttribute) || name.EndsWith("." + groupingAttribute))
                {
                    return i;
                }
            }

            return -1;
        }

        // an expensive operation for many entities, simply because the size of the
        // full population table could be very large! we have to requery the database
        // for every grouping key given the entity model for the key selector contains
        // no aggregate/trans/constraint columns
        private object GetAllGroupsAtOnce(IUnitOfWork unitOfWork, IList groupingKeys, IList interimKeys, IAttributePathExpression groupingOn, GroupResultsTypeHandler handler)
        {
            PrepareGetAllGroupsAtOnceQuery(groupingKeys, interimKeys, groupingOn, handler);

            string groupingAttribute = groupingOn.AttributePath;

            // project the mulitkey grouping candidate(s)
            IEnumerable candidates = GetCandidateGroupMembers(unitOfWork, groupingAttribute);

            // determine type of eventual grouped results
            Type elementSelectorType = EntityType;
            TypeModel groupingTypeModel = TypeModel.GetTypeModel(EntityType);
            if (ElementSelector != null)
            {
                elementSelectorType = ElementSelector.Body.Type;
                if (TypeHelper.IsEntityType(elementSelectorType))
                {
                    groupingTypeModel = TypeModel.GetTypeModel(elementSelectorType);
                }
            }

            Type groupedType = typeof(Grouping<,>).MakeGenericType(_innerPlan.ReturnType, elementSelectorType);
            IList groupingsResult = Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(IGrouping<,>).MakeGenericType(_innerPlan.ReturnType, elementSelectorType))) as IList;

            // group the candidates for each key in the database
            GroupingSelector keySelector = GroupingSelector.GetSelectorFor(
                groupingTypeModel,
                groupingOn.EntityType == null ? groupingTypeModel : TypeModel.GetTypeModel(groupingOn.EntityType), 
                groupingAttribute);

            if (keySelector == null)
            {
                throw new LightSpeedException("Grouping key is not defined on the entity");
            }

            foreach (var groupingKey in groupingKeys)
            {
                IList interimCandidates = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementSelectorType)) as IList;

                // in memory selection of candidates
                if (ElementSelector == null)
                {
                    // we are grouping entities, then g.Select() some functions - the function application
                    // is done in the db already and then the projection plan is activated, injecting
                    // instantiation and a call to create a grouping. so we need to get the list of candidate 
                    // entities for each key. unfortunately this can lead to the grouping algorithm being 
                    // O(n^2) in complexity to get all candidates.
                    foreach (object candidate in candidates)
                    {
                        if (keySelector.GetValue(candidate, unitOfWork).Equals(groupingKey))
                        {
                            interimCandidates.Add(candidate);
                        }
                    }
                }
                else
                {
                    // the result consists of a so called 'pair' class. we need to filter
                    // these instances according to the grouping key. the instance holds onto the
                    // grouping key (defined by a key-selector) and the instance held resultant value.
                    foreach (Pair candidate in candidates)
                    {
                        if (candidate.Key.Equals(groupingKey))
                        {
                            interimCandidates.Add(candidate.Value);
                        }
                    }
                }

                var grouping = Activator.CreateInstance(groupedType, new[] { groupingKey, interimCandidates });

                if (_innerPlan.Action == LinqQueryExecutionAction.ProjectOne)
                {
                    return grouping;
                }

                groupingsResult.Add(grouping);
            }

            // check to see if the resultant grouped output needs to be projected through a
            // result selector (this decision allows us to avoid unecessary reflection whenever
            // possible)
            Type groupingResultsType = groupingsResult.GetType();
            if (typeof(IList).IsAssignableFrom(groupingResultsType) || (groupingResultsType.IsGenericType && typeof(System.Collections.Generic.IList<>).IsAssignableFrom(groupingResultsType.GetGenericTypeDefinition())))
            {
                return Project(groupingsResult, Projectors);
            }

            return groupingsResult;
        }

        private object GetAllGroupsAtOnce(IUnitOfWork unitOfWork, IList groupingKeys, IList interimKeys, List<IAttributePathExpression> groupingOn, GroupResultsTypeHandler handler)
        {
            Query.Group = null;
            Query.Page = null;
            IEnumerable candidates;

            Type groupingValueType;
            if (ElementSelector == null)
            {
                candidates = unitOfWork.Find(Query);
                groupingValueType = EntityType;
            }
            else
            {
                if (Query.Mappings.Count == 0)
                {
                    throw new System.NotSupportedException("There were no entity mappings in this grouping query, ensure you are not trying to group by an anonymous type.");
                }

                var interimCandidates = unitOfWork.Find(Query, Query.Mappings);
                groupingValueType = ElementSelector.Body.Type;
                candidates = ExtractElementSelectorCandidates(interimCandidates);
            }

            // determine type of eventual grouped results
            Type groupedType = typeof(Grouping<,>).MakeGenericType(_innerPlan.ReturnType, groupingValueType);
            IList groupingsResult = Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(IGrouping<,>).MakeGenericType(_innerPlan.ReturnType, groupingValueType))) as IList;

            TypeModel groupingTypeModel = TypeModel.GetTypeModel(EntityType);

            // group the candidates for each key in the database
            GroupingSelector keySelector = MultiKeyGroupingSelector.GetSelectorFor(
                groupingTypeModel,
                _innerPlan.ReturnType,
                groupingOn);

            foreach (var groupingKey in groupingKeys)
            {
                IList interimCandidates = Activator.CreateInstance(typeof(List<>).MakeGenericType(groupingValueType)) as IList;

                // in memory selection of candidates
                if (ElementSelector == null)
                {
                    // we are grouping entities, then g.Select() some functions - the function application
                    // is done in the db already and then the projection plan is activated, injecting
                    // instantiation and a call to create a grouping. so we need to get the list of candidate 
                    // entities for each key. unfortunately this can lead to the grouping algorithm being 
                    // O(n^2) in complexity to get all candidates.
                    foreach (object candidate in candidates)
                    {
                        if (keySelector.GetValue(candidate, unitOfWork).Equals(groupingKey))
                        {
                            interimCandidates.Add(candidate);
                        }
                    }
                }
                else
                {
                    var groupingSelector = ElementSelector.Compile();

                    // the result consists of a so called 'pair' class. we need to filter
                    // these instances according to the grouping key. the instance holds onto the
                    // grouping key (defined by a key-selector) and the instance held resultant value.
                    foreach (var candidate in candidates)
                    {
                        var val = groupingSelector.DynamicInvoke(candidate);
                        if (keySelector.GetValue(val, unitOfWork).Equals(groupingKey))
                        {
                            interimCandidates.Add(val);
                        }
                    }
                }

                var grouping = Activator.CreateInstance(groupedType, new[] { groupingKey, interimCandidates });

                if (_innerPlan.Action == LinqQueryExecutionAction.ProjectOne)
                {
                    return grouping;
                }

                groupingsResult.Add(grouping);
            }

            // check to see if the resultant grouped output needs to be projected through a
            // result selector (this decision allows us to avoid unecessary reflection whenever
            // possible)
            Type groupingResultsType = groupingsResult.GetType();
            if (typeof(IList).IsAssignableFrom(groupingResultsType) || (groupingResultsType.IsGenericType && typeof(System.Collections.Generic.IList<>).IsAssignableFrom(groupingResultsType.GetGenericTypeDefinition())))
            {
                return Project(groupingsResult, Projectors);
            }

            return groupingsResult;
        }

        private IList ExtractElementSelectorCandidates(EntityTuple interimCandidates)
        {
            IList candidates = Activator.CreateInstance(typeof(List<>).MakeGenericType(ElementSelector.Parameters[0].Type)) as IList;

            for (int i = 0; i < interimCandidates.Count; i++)
            {
                var args = new List<object>();

                foreach (var selectable in interimCandidates.Mappings.GetSelectables())
                {
                    args.Add(interimCandidates.GetList(selectable.SelectionType)[i]);
                }

                var candidate = CreateElementSelectorCandidateInstance(ElementSelector.Parameters[0].Type, args);

                candidates.Add(candidate);
            }

            return candidates;
        }

        private object CreateElementSelectorCandidateInstance(Type type, List<object> args)
        {
            var ctor = type.GetConstructors()[0];
            var argTypes = args.Select(a => a.GetType()).ToList();
            var passedParams = new List<object>();

            foreach (var p in ctor.GetParameters())
            {
                if (argTypes.Any(a => p.ParameterType.IsAssignableFrom(a)))
                {
                    var obj = args.First(a => p.ParameterType.IsAssignableFrom(a.GetType()));
                    passedParams.Add(obj);
                    args.Remove(obj);
                }
                else if (p.ParameterType.IsGenericType)
                {
                    passedParams.Add(this.CreateElementSelectorCandidateInstance(p.ParameterType, args));
                    argTypes = args.Select(a => a.GetType()).ToList();
                }
                else
                {
                    throw new LightSpeedException(
                        string.Format("Cannot handle parameter type [{0}] referenced in grouping element selector", p.ParameterType.AssemblyQualifiedName));
                }
            }

            return Activator.CreateInstance(type, passedParams.ToArray());
        }

        private IEnumerable GetCandidateGroupMembers(IUnitOfWork unitOfWork, string groupingAttribute)
        {
            IEnumerable candidates;

            if (ElementSelector == null)
            {
                Query.Order = null;
                candidates = unitOfWork.Find(Query);
            }
            else
            {
                var pairType = typeof(Pair<,>).MakeGenericType(_innerPlan.ReturnType, ElementSelector.Body.Type);
                var ctor = pairType.GetConstructor(new[] { _innerPlan.ReturnType, ElementSelector.Body.Type });
                LambdaExpression pairingSelector;

                if (EntityType == ElementSelector.Body.Type || !TypeHelper.IsEntityType(ElementSelector.Body.Type))
                {
                    // return? -> (key, element)
                    var groupingMemberExpression = Expression.MakeMemberAccess(ElementSelector.Parameters[0], EntityType.GetProperty(groupingAttribute));

                    // the key is an entity type
                    var creationSelector = Expression.New(ctor, groupingMemberExpression, ElementSelector.Body);
                    pairingSelector = Expression.Lambda(creationSelector, new[] { ElementSelector.Parameters[0] });
                }
                else
                {
                    // the key is not an entity type
                    var groupingMemberExpression = Expression.MakeMemberAccess(ElementSelector.Body, ElementSelector.Body.Type.GetProperty(groupingAttribute));

                    var creationSelector = Expression.New(ctor, groupingMemberExpression, ElementSelector.Body);
                    pairingSelector = Expression.Lambda(creationSelector, new[] { ElementSelector.Parameters[0] });
                }

                if (EntityType == ElementSelector.Body.Type || !TypeHelper.IsEntityType(ElementSelector.Body.Type))
                {
                    // attach the grouping selector onto the query for the grouping key to project
                    _innerPlan.Projectors.Add(pairingSelector);

                    // change the underlying query to be a project-one operation
                    _innerPlan.Action = LinqQueryExecutionAction.Project;

                    // fetch the dataset
                    var enumerable = _innerPlan.ExecuteImmediate(unitOfWork, ElementSelector.Body.Type);
                    candidates = (IEnumerable)enumerable;
                }
                else
                {
                    var interimCandidates = unitOfWork.Find(_innerPlan.Query, _innerPlan.Query.Mappings);
                    var intermediateCandidates = ExtractElementSelectorCandidates(interimCandidates);

                    var selector = pairingSelector.Compile();
                    IList pairs = Activator.CreateInstance(typeof(List<>).MakeGenericType(selector.Method.ReturnType)) as IList;

                    foreach (var cand in intermediateCandidates)
                    {
                        pairs.Add(selector.DynamicInvoke(cand));
                    }

                    candidates = pairs;
                }
            }

            return candidates;
        }

        // the group query
        private void PrepareGetAllGroupsAtOnceQuery(IList groupingKeys, IList interimKeys, IAttributePathExpression groupingOn, GroupResultsTypeHandler handler)
        {
            PredicateExpression predicate = new PredicateExpression(new IdentifierExpression(groupingOn.EntityType, groupingOn.AttributePath, groupingOn.Functions), RelationalOperator.In);
            if (handler == GroupResultsTypeHandler.Entity)
            {
                foreach (object interimKey in interimKeys)
                {
                    predicate.AddLiteralExpression(interimKey);
                }
            }
            else
            {
                foreach (object groupingKey in groupingKeys)
                {
                    predicate.AddLiteralExpression(groupingKey);
                }
            }

            // apply to the query
            if (Query.QueryExpression != null)
            {
                Query.QueryExpression = Query.QueryExpression && predicate;
            }
            else
            {
                Query.QueryExpression = predicate;
            }

            Query.Group = null;
            Query.Page = null;
        }

        private object GetGroupsOneAtATime(IUnitOfWork unitOfWork, IList groupingKeys, IList interimKeys, IAttributePathExpression groupingOn, GroupResultsTypeHandler handler)
        {
            // for each grouping key, filter the entities and create a grouping
            Type valueType = EntityType;
            if (ElementSelector != null)
            {
                valueType = ElementSelector.Body.Type;
            }

            IList groupingsResult = Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(IGrouping<,>).MakeGenericType(_innerPlan.ReturnType, valueType))) as IList;
            string groupingAttribute = groupingOn.AttributePath;

            // one approach per grouping key:
            // ie. for group person by person.Name; then statement -> select * from person where person.Name = [subsequent group by key] and (QueryExpression)
            IList primaryGroupingKeys = groupingKeys;

            // if we are grouping entities then the grouping keys are in fact the foreign keys
            if (handler == GroupResultsTypeHandler.Entity)
            {
                primaryGroupingKeys = interimKeys;
            }

            // save a copy of the original expression, we combine it with every grouping key
            QueryExpression originalExpression = Query.QueryExpression;

            foreach (object groupingKey in primaryGroupingKeys)
            {
                // create the grouping
                PredicateExpression predicate = new PredicateExpression(new IdentifierExpression(groupingOn.EntityType, groupingOn.AttributePath, groupingOn.Functions), RelationalOperator.EqualTo);
                predicate.AddLiteralExpression(groupingKey);

                // apply to the query
                if (originalExpression != null)
                {
                    Query.QueryExpression = originalExpression && predicate;
                }
                else
                {
                    Query.QueryExpression = predicate;
                }

                // the element type we are projecting, by default is the entity type when the element selector is not defined
                Query.Group = null;
                IEnumerable filteredEntities;
                if (ElementSelector == null)
                {
                    // fetch the paired entities for each grouping key (entity instance and the result of element selector)
                    filteredEntities = unitOfWork.Find(Query);
                }
                else
                {
                    // we cannot union the selection for the element selector as the returned entity instance could be null
                    // ultimately we want only the Wombat.*, not the wombat IEntity instance, but unfortunately this is only resolved in memory
                    var groupElementSelector = ElementSelector.Compile();

                    var elementSelectorIndividualResults = _innerPlan.ExecuteImmediate(unitOfWork, ElementSelector.Body.Type);

                    filteredEntities = new List<object>();
                    foreach (var result in (IEnumerable)elementSelectorIndividualResults)
                    {
                        ((IList)filteredEntities).Add(groupElementSelector.DynamicInvoke(result));
                    }
                }

                Type groupedType = typeof(Grouping<,>).MakeGenericType(_innerPlan.ReturnType, valueType);
                TypeModel groupingTypeModel = TypeModel.GetTypeModel(EntityType);

                IList grouping = Activator.CreateInstance(typeof(List<>).MakeGenericType(valueType)) as IList;
                foreach (var entity in filteredEntities)
                {
                    grouping.Add(entity);
                }

                var groupingInstance = Activator.CreateInstance(groupedType, new[] { groupingKey, grouping });

                if (_innerPlan.Action == LinqQueryExecutionAction.ProjectOne)
                {
                    return groupingInstance;
                }

                groupingsResult.Add(groupingInstance);
            }

            var list = groupingsResult;

            // check to see if the resultant grouped output needs to be projected through a
            // result selector (this decision allows us to avoid unecessary reflection whenever
            // possible)
            Type groupingResultsType = list.GetType();
            if (typeof(IList).IsAssignableFrom(groupingResultsType) || (groupingResultsType.IsGenericType && typeof(System.Collections.Generic.IList<>).IsAssignableFrom(groupingResultsType.GetGenericTypeDefinition())))
            {
                return Project(list, Projectors);
            }

            return list;
        }

        private object GetGroupsOneAtATime(IUnitOfWork unitOfWork, IList groupingKeys, IList interimKeys, List<IAttributePathExpression> groupingOn, GroupResultsTypeHandler handler)
        {
            Type valueType = EntityType;
            if (ElementSelector != null)
            {
                valueType = ElementSelector.Body.Type;
            }

            IList groupingsResult = Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(IGrouping<,>).MakeGenericType(_innerPlan.ReturnType, valueType))) as IList;

            IList primaryGroupingKeys = groupingKeys;

            if (handler == GroupResultsTypeHandler.Entity)
            {
                primaryGroupingKeys = interimKeys;
            }

            // save a copy of the original expression, we restore it every grouping key
            QueryExpression originalExpression = Query.QueryExpression;

            foreach (var groupingKey in primaryGroupingKeys)
            {
                foreach (IAttributePathExpression groupingColumn in groupingOn)
                {
                    PredicateExpression predicate = new PredicateExpression(new IdentifierExpression(groupingColumn.EntityType, groupingColumn.AttributePath, groupingColumn.Functions), RelationalOperator.EqualTo);
                    object value = groupingKey.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)[groupingOn.IndexOf(groupingColumn)].GetValue(groupingKey, null);
                    predicate.AddLiteralExpression(value);

                    // apply to the query
                    if (Query.QueryExpression != null)
                    {
                        Query.QueryExpression = Query.QueryExpression && predicate;
                    }
                    else
                    {
                        Query.QueryExpression = predicate;
                    }
                }

                Query.Group = null;
                Query.Page = null;

                IEnumerable filteredEntities;
                if (ElementSelector == null)
                {
                    // fetch the paired entities for each grouping key (entity instance and the result of element selector)
                    filteredEntities = unitOfWork.Find(Query);

                    // reset the queries expression for the next grouping round - only if we executed and the element selector projection hasn't messed up the context by now
                    Query.QueryExpression = originalExpression;
                }
                else
                {
                    // we cannot union the selection for the element selector as the returned entity instance could be null
                    // ultimately we want only the Wombat.*, not the wombat IEntity instance, but unfortunately this is only resolved in memory
                    var groupElementSelector = ElementSelector.Compile();
                    var elementSelectorIndividualResults = _innerPlan.ExecuteImmediate(unitOfWork, ElementSelector.Body.Type);

                    // reset the queries expression for the next grouping round - only if we executed and the element selector projection hasn't messed up the context by now
                    Query.QueryExpression = originalExpression;

                    filteredEntities = new List<object>();
                    foreach (var result in (IEnumerable)elementSelectorIndividualResults)
                    {
                        ((IList)filteredEntities).Add(groupElementSelector.DynamicInvoke(result));
                    }
                }

                Type groupedType = typeof(Grouping<,>).MakeGenericType(_innerPlan.ReturnType, valueType);
                TypeModel groupingTypeModel = TypeModel.GetTypeModel(EntityType);

                IList grouping = Activator.CreateInstance(typeof(List<>).MakeGenericType(valueType)) as IList;
                foreach (var entity in filteredEntities)
                {
                    grouping.Add(entity);
                }

                var groupingInstance = Activator.CreateInstance(groupedType, new[] { groupingKey, grouping });

                if (_innerPlan.Action == LinqQueryExecutionAction.ProjectOne)
                {
                    return groupingInstance;
                }

                groupingsResult.Add(groupingInstance);
            }

            var list = groupingsResult;

            // check to see if the resultant grouped output needs to be projected through a
            // result selector (this decision allows us to avoid unecessary reflection whenever
            // possible)
            Type groupingResultsType = list.GetType();
            if (typeof(IList).IsAssignableFrom(groupingResultsType) || (groupingResultsType.IsGenericType && typeof(System.Collections.Generic.IList<>).IsAssignableFrom(groupingResultsType.GetGenericTypeDefinition())))
            {
                return Project(list, Projectors);
            }

            return list;
        }

        // used when we need path selectors for each grouping key - not just a static one
        private class Pair
        {
            public Pair(object key, object value)
            {
                this.Key = key;
                this.Value = value;
            }

            public object Key
            {
                get;
                private set;
            }

            public object Value
            {
                get;
                private set;
            }
        }

        private class Pair<TKey, TValue> : Pair
        {
            public Pair(TKey key, TValue value)
                : base(key, value)
            {
            }
        }

        private class GroupingSelector
        {
            public List<GroupingField> GroupingFieldChain { get; private set; }

            public GroupingSelector()
            {
                this.GroupingFieldChain = new List<GroupingField>();
            }

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
            public virtual object GetValue(object entity, IUnitOfWork unitOfWork)
            {
                object obj = entity;
                foreach (var field in this.GroupingFieldChain)
                {
                    if (field.IsToOneModel)
                    {
                        var value = field.GetValue(obj) as IEntityHolder;

                        if (value.IsLazy)
                        {
                            if (!value.AssociationModel.FKFieldModel.HasDefaultValue(obj as Entity))
                            {
                                var entity2 = unitOfWork.FindById(value.AssociationModel.TargetType, value.AssociationModel.FKFieldModel.GetValue(obj as Entity));
                                if (entity2 != null && entity2.EntityState != EntityState.New)
                                {
                                    value.Value = entity2;
                                }
                            }

                            value.IsLazy = false;
                        }

                        obj = value.Value;
                    }
                    else if (field.IsToManyModel)
                    {
                        var value = field.GetValue(obj) as IEntityCollection;
                        if (value.IsLazy)
                        {
                            (obj as Entity).LoadCollection(value, obj as Entity);
                        }

                        obj = value;
                    }
                    else
                    {
                        obj = field.GetValue(obj);
                    }
                }

                return obj;
            }

            public static GroupingSelector GetSelectorFor(TypeModel rootTypeModel, TypeModel owningTypeModel, string attribute)
            {
                GroupingSelector selector = new GroupingSelector();

                if (attribute.Contains("."))
                {
                    string[] path = attribute.Split('.');
                    var model = rootTypeModel.FindFieldModel(path[0]) as AssociationModel;
                    if (model == null)
                    {
                        throw new LightSpeedException(Resources.GroupingKeyIsNotDefined);
                    }

                    selector.GroupingFieldChain.Add(new GroupingField(model));
                    selector.GroupingFieldChain.AddRange(GetSelectorFor(model.TargetTypeModel, owningTypeModel, string.Join(".", path, 1, path.Length - 1)).GroupingFieldChain);
                }
                else
                {
                    var model = rootTypeModel.FindFieldModel(attribute);
                    if (model == null)
                    {
                        if (attribute.StartsWith("Count"))
                        {
                            model = rootTypeModel.FindFieldModel(attribute.Substring(5));
                            if (model != null)
                            {
                                selector.GroupingFieldChain.Add(new GroupingField(model));
                                selector.GroupingFieldChain.Add(new GroupingField(model.FieldType.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public)));
                                return selector;
                            }
                        }

                        if (model == null)
                        {
                            if (owningTypeModel != rootTypeModel)
                            {
                                return GroupResultsPlan.GroupingSelector.GetSelectorFor(owningTypeModel, owningTypeModel, attribute);
                            }

                            throw new LightSpeedException(Resources.GroupingKeyIsNotDefined);
                        }
                    }

                    if (model is ToManyModel)
                    {
                        throw new LightSpeedException(Resources.ChildCollectionsNotSupportedAsGroupingKey);
                    }

                    selector.GroupingFieldChain.Add(new GroupingField(model));
                }

                return selector;
            }
        }

        /// <summary>
        /// for cases where you group by some functions, i.e. new Tuple&lt;Type, Func&lt;char&gt;&gt;
        /// </summary>
        private class MultiKeyGroupingSelector : GroupingSelector
        {
            private List<IAttributePathExpression> _groupingOn;
            public List<GroupingSelector> InnerSelectors { get; private set; }

            public Type GroupingKeyType { get; private set; }

            public MultiKeyGroupingSelector()
            {
                this.InnerSelectors = new List<GroupingSelector>();
            }

            public static MultiKeyGroupingSelector GetSelectorFor(TypeModel rootTypeModel, Type groupingKeyType, List<IAttributePathExpression> groupingOn)
            {
                MultiKeyGroupingSelector selector = new MultiKeyGroupingSelector { GroupingKeyType = groupingKeyType, _groupingOn = groupingOn };

                foreach (IAttributePathExpression pathExpression in groupingOn)
                {
                    selector.InnerSelectors.Add(GroupingSelector.GetSelectorFor(rootTypeModel, pathExpression.EntityType == null ? rootTypeModel : TypeModel.GetTypeModel(pathExpression.EntityType), pathExpression.AttributePath));
                }

                return selector;
            }

            public override object GetValue(object entity, IUnitOfWork unitOfWork)
            {
                object[] args = new object[this._groupingOn.Count];
                for (int i = 0; i < this._groupingOn.Count; i++)
                {
                    args[i] = this.InnerSelectors[i].GetValue(entity, unitOfWork);
                }

                return Activator.CreateInstance(this.GroupingKeyType, args);
            }
        }

        private class GroupingField
        {
            private FieldModel _fieldModel;
            private PropertyInfo _propertyInfo;

            public GroupingField(FieldModel fieldModel)
            {
                _fieldModel = fieldModel;
            }

            public GroupingField(PropertyInfo propertyInfo)
            {
                _propertyInfo = propertyInfo;
            }

            public object GetValue(object entity)
            {
                if (_fieldModel != null)
                {
                    return _fieldModel.GetValue(entity);
                }

                return _propertyInfo.GetValue(entity, null);
            }

            public bool IsToOneModel
            {
                get { return (_fieldModel != null) && (_fieldModel is ToOneModel); }
            }

            public bool IsToManyModel
            {
                get { return (_fieldModel != null) && (_fieldModel is ToManyModel); }
            }
        }
    }
}

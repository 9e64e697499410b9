/*
 * Turns one flattened row of a project-many result into the final projected object by running a
 * chain of compiled lambdas in order. Each lambda's arguments are filled from the row's
 * EntityTuple: from the previous lambda's result when the parameter type matches that lambda's
 * return type, from the entity lists of the tuple, or from a SubSelectProjectionMapping for scalar
 * parameters. A per-call count of how many parameters of each type have been seen picks which
 * occurrence of that entity type in the tuple is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// Handles projecting a flattened result set used in a project many
    /// </summary>
    class ProjectManyProjectionChain
    {
        private readonly IList<LambdaExpression> _projectors;
        private readonly IList<SubSelectProjectionMapping> _projectionMappings;
        private readonly IList<Delegate> _compiledProjectors;
        
        public ProjectManyProjectionChain(IList<LambdaExpression> projectors, IList<SubSelectProjectionMapping> projectionMappings)
        {
            _projectors = projectors;
            // The lambdas are compiled once here, so each Apply call only pays for DynamicInvoke;
            // _compiledProjectors[i] always corresponds to _projectors[i].
            _compiledProjectors = _projectors.Select(lambda => lambda.Compile()).ToList();
            _projectionMappings = projectionMappings;
        }

        public object Apply(EntityTuple set, int index)
        {
            object result = null;
            // Counts are shared across all projectors in the chain, not reset per lambda, so a
            // type seen in an earlier lambda shifts which occurrence later lambdas read.
            var numberOfEachEntityCreated = new Dictionary<Type, int>();

            for (int i = 0; i < _projectors.Count; i++)
            {
                var args = new object[_projectors[i].Parameters.Count];

                int index2 = 0;
                foreach (var param in _projectors[i].Parameters)
                {
                    Type type = param.Type;

                    // The first parameter of a type gets occurrence 0 and each further one adds 1:
                    // two Order parameters read GetList(Order, 0) and then GetList(Order, 1). The
                    // count also moves when the parameter is later fed from the previous result.
                    if (!numberOfEachEntityCreated.ContainsKey(type))
                    {
                        numberOfEachEntityCreated.Add(type, 0);
                    }
                    else
                    {
                        numberOfEachEntityCreated[type]++;
                    }

                    // Chaining rule: a parameter whose type equals the previous lambda's body type
                    // receives that lambda's output, which is how the projections are composed.
                    if (i > 0 && type == _projectors[i - 1].Body.Type)
                    {
                        args[index2++] = result;
                    }
                    else if (type.IsGenericType && typeof(IEnumerable<>).IsAssignableFrom(type.GetGenericTypeDefinition()))
                    {
                        type = type.GetGenericArguments()[0];
                        // The list gets the entity at this row only when the element type is an
                        // entity type; otherwise it is passed empty.
                        IList innerList = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));

                        if (TypeHelper.IsEntityType(type))
                        {
                            object t = set.GetList(type)[index];
                            innerList.Add(t);
                        }

                        args[index2++] = innerList;
                    }
                    else
                    {
                        object t;

                        if (TypeHelper.IsEntityType(type))
                        {
                            t = set.GetList(type, numberOfEachEntityCreated[type])[index];
                        }
                        else // Projection onto a scalar value e.g string
                        {
                            // The scalar parameter is matched by both projected type and parameter
                            // name; SingleOrDefault also throws if more than one mapping matches.
                            SubSelectProjectionMapping mapping = _projectionMappings.SingleOrDefault(m => m.ProjectedType == param.Type && m.Name == param.Name);
                            if (mapping == null)
                            {
                                throw new LightSpeedException("Could not find mapping from projected parameter to a field in the query");
                            }

                            object entity = set.GetList(mapping.EntityType, numberOfEachEntityCreated[type])[index];
                            t = mapping.CompiledProjector.DynamicInvoke(entity);
                        }

                        args[index2++] = t;
                    }
                }

                // result is overwritten on each step, so the value returned is the last lambda's
                // output, or null when the chain is empty.
                result = _compiledProjectors[i].DynamicInvoke(args);
            }

            return result;
        }
    }
}

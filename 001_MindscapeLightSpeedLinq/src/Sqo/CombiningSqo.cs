/*
 * Base for operators that combine two query plans, where Merge folds the right plan's aliasing
 * into the left one.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal abstract class CombiningSqo : CriteriaSqo
	{
        public CombiningSqo(IUnitOfWork unitOfWork)
            : base(unitOfWork)
        {
        }

        /// <summary>
        /// Returns the aliases for both sides. A left query with no mappings first registers its
        /// own entity type under the next alias; otherwise its existing alias is reused. The right
        /// entity type always gets a fresh alias in the left query. Left alias-map entries win over
        /// the right's, and all right range variables are appended. Only the left plan is changed.
        /// </summary>
        protected static EntityTypeAliasMapping Merge(LinqQueryPlanExpression lhs, LinqQueryPlanExpression rhs)
        {
            EntityTypeAliasMapping entityTypeAliasMapping = new EntityTypeAliasMapping();

            if (lhs.Query.Mappings.Count == 0)
            {
                entityTypeAliasMapping.Lhs = lhs.Query.Mappings.NextAlias;
                lhs.Query.Mappings.Add(lhs.EntityType);
            }
            else
            {
                entityTypeAliasMapping.Lhs = lhs.Query.Mappings[lhs.Query.EntityType];
            }

            entityTypeAliasMapping.Rhs = lhs.Query.Mappings.NextAlias;
            lhs.Query.Mappings.Add(Selectable.FromType(rhs.Query.EntityType), entityTypeAliasMapping.Rhs);

            foreach (KeyValuePair<string, string> kvp in rhs.EntityTypeAliasMap)
            {
                if (!lhs.EntityTypeAliasMap.ContainsKey(kvp.Key))
                    lhs.EntityTypeAliasMap.Add(kvp.Key, kvp.Value);
            }

            foreach (RangeVariable rv in rhs.RangeVariables)
            {
                lhs.RangeVariables.Add(rv);
            }

            return entityTypeAliasMapping;
        }
    }
}

/*
 * The average aggregate: all evaluation comes from Aggregate, and this class only names the SQL
 * function AVG.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Linq.Utils;
using Mindscape.LightSpeed.Model;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class Average : Aggregate
	{
        public Average(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

        protected override string GetSqlFunction(DataProvider provider)
        {
            return "AVG";
        }
    }
}

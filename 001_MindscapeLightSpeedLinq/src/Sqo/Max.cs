/*
 * Supplies MAX as the SQL function for the Aggregate base to emit, whatever the data provider.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Plan;
using Mindscape.LightSpeed.Model;

namespace Mindscape.LightSpeed.Linq.Sqo
{
	internal class Max : Aggregate
	{
		public Max(IUnitOfWork unitOfWork)
			: base(unitOfWork)
		{
		}

		protected override string GetSqlFunction(DataProvider provider)
		{
			return "MAX";
		}
	}
}

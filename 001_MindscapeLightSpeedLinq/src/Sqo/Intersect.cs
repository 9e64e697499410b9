namespace Mindscape.LightSpeed.Linq.Sqo
{
	using System.Linq.Expressions;
	using Mindscape.LightSpeed.Linq.Plan;

	internal class Intersect : QueryCombiningSqo
	{
		public Intersect(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		protected override string GetCombiningOperator(DataProvider provider)
		{
			// SQLite, ElementaryThings and DB2 don't seem to support INTERSECT, so use INNER JOIN instead
			if (provider == DataProvider.Sqlite || provider == DataProvider.ElementaryThings || provider == DataProvider.Db2 || provider == DataProvider.Db2400)
				return null;

			return "INTERSECT";
		}
	}
}

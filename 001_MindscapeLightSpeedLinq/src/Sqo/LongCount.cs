/*
 * Reuses CountBase for LongCount calls, overriding only the execution action the plan is given.
 */
namespace Mindscape.LightSpeed.Linq.Sqo
{
	using Mindscape.LightSpeed.Linq.Plan;

	internal class LongCount : CountBase
	{
		public LongCount(IUnitOfWork unitOfWork) : base(unitOfWork) { }

		protected override LinqQueryExecutionAction Action
		{
			get { return LinqQueryExecutionAction.LongCount; }
		}
	}
}

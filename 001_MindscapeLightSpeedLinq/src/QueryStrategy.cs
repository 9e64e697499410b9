/*
 * Strategies decide what running a query plan returns. CalculationStrategy passes a SQL function
 * name and an attribute to IUnitOfWork.Calculate. CountStrategy always sends COUNT and converts
 * the result to long.
 */
namespace Mindscape.LightSpeed.Linq
{
    internal abstract class QueryStrategy
    {
        /// <summary>
        /// Counts over "*", so it counts rows rather than one attribute; the single shared instance
        /// holds only readonly state.
        /// </summary>
        internal static readonly QueryStrategy Count = new CountStrategy("*");

        protected internal abstract object Execute(Querying.Query query, IUnitOfWork unitOfWork);
    }

    internal class CalculationStrategy : QueryStrategy
    {
        private readonly string _calculation;
        private readonly string _attribute;

        internal CalculationStrategy(string calculation, string attribute)
        {
            _calculation = calculation;
            _attribute = attribute;
        }

        protected internal override object Execute(Querying.Query query, IUnitOfWork unitOfWork)
        {
            // The raw result is returned without conversion; callers convert it to the type they
            // expect.
            return unitOfWork.Calculate(_calculation, _attribute, query);
        }
    }

    internal class CountStrategy : QueryStrategy
    {
        private readonly string _attribute;

        internal CountStrategy(string attribute)
        {
            _attribute = attribute;
        }

        protected internal override object Execute(Querying.Query query, IUnitOfWork unitOfWork)
        {
            object result = unitOfWork.Calculate("COUNT", _attribute, query);
            // Whatever numeric type the provider returns is converted to long.
            return TypeUtils.NullableSafeConvert(result, typeof(long));
        }
    }
}

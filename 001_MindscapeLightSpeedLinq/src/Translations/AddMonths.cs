/*
 * Supplies the SQL Server date-part unit used when adding months.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class AddMonths : AddTimeFunctionBase
	{
		protected override string SqlServerUnitString
		{
			get { return "mm"; }
		}
	}
}

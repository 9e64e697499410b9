/*
 * Supplies the SQL Server date-part unit used when adding days.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class AddDays : AddTimeFunctionBase
	{
		protected override string SqlServerUnitString
		{
			get { return "dd"; }
		}
	}
}

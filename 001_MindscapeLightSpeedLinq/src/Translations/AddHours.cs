/*
 * Supplies the SQL Server date-part unit used when adding hours.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class AddHours : AddTimeFunctionBase
	{
		protected override string SqlServerUnitString
		{
			get { return "hour"; }
		}
	}
}

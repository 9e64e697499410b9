/*
 * Supplies the SQL Server date-part unit used when adding minutes.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class AddMinutes : AddTimeFunctionBase
	{
		protected override string SqlServerUnitString
		{
			get { return "minute"; }
		}
	}
}

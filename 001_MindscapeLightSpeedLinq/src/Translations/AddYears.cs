/*
 * Supplies the SQL Server date-part unit used when adding years.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class AddYears : AddTimeFunctionBase
	{
		protected override string SqlServerUnitString
		{
			get { return "yyyy"; }
		}
	}
}

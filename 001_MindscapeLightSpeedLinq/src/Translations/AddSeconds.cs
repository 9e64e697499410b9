/*
 * Supplies the SQL Server date-part unit used when adding seconds.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class AddSeconds : AddTimeFunctionBase
	{
		protected override string SqlServerUnitString
		{
			get { return "second"; }
		}
	}
}

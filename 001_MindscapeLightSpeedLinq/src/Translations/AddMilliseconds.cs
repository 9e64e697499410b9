/*
 * Supplies the SQL Server date-part unit used for adding milliseconds.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class AddMilliseconds : AddTimeFunctionBase
	{
		protected override string SqlServerUnitString
		{
			get { return "ms"; }
		}
	}
}

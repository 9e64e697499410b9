/*
 * Marks time-part properties as having no native function on DataProvider.VistaDB3, SqlCe, Sqlite,
 * SqlServer2005 and Access. FirebirdSql and the Oracle providers never reach this check, because
 * DateTimePropertyBase handles them first.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class TimePropertyBase : DateTimePropertyBase
    {
        protected override bool Supports(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                case DataProvider.VistaDB3:
                    return false;
                case DataProvider.SqlCe:
                    return false;
                case DataProvider.Sqlite:
                    return false;
                case DataProvider.SqlServer2005:
                    return false;
                case DataProvider.Access:
                    return false;
                default:
                    return true;
            }
        }
    }
}

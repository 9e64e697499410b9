/*
 * Marks date-part properties as having no native function on DataProvider.SqlCe, Sqlite and
 * Access. DateTimePropertyBase consults this only for providers other than FirebirdSql and the
 * Oracle ones.
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class DatePropertyBase : DateTimePropertyBase
    {
        protected override bool Supports(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                case DataProvider.SqlCe:
                case DataProvider.Sqlite:
                case DataProvider.Access:
                    return false;
                default:
                    return true;
            }
        }
    }
}

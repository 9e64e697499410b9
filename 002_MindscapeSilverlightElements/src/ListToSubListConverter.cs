/*
 * Returns a read-only slice of any IList, starting at StartIndex and holding at most Length items,
 * with both ends clamped to the list so out-of-range settings give a shorter or empty slice rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Collections;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Converts a list of values to a subset of those values
    /// </summary>
    public class ListToSubListConverter : IValueConverter
    {
        #region Properties

        public int StartIndex { get; set; }

        public int Length { get; set; }

        #endregion

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not an IList, including null, produce an empty read-only list.
            var list = value as IList;
            var subList = new List<object>();

            if (list != null)
            {
                // Both ends are clamped into 0..Count: with 5 items, StartIndex 3 and Length 4
                // give an end of 5, so only items 3 and 4 are copied; a negative Length puts the
                // end before the start and nothing is copied.
                var safeStartIndex = Math.Max(0, Math.Min(this.StartIndex, list.Count));
                var safeEndIndex = Math.Max(0, Math.Min(this.StartIndex + this.Length, list.Count));

                for (var this_index = safeStartIndex; this_index < safeEndIndex; this_index++)
                {
                    subList.Add(list[this_index]);
                }
            }

            // The items are copied into a new list on each call, so the result does not follow
            // later changes to the source list.
            return subList.AsReadOnly();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}

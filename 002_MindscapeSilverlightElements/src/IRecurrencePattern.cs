/*
 * Declares a recurrence rule that decides whether a given day belongs to a series begun at a start
 * date. The series can be unbounded, bounded by an occurrence count, or bounded by an end date,
 * and it has a collection of skipped dates.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Mindscape.SilverlightElements
{
    public interface IRecurrencePattern
    {
        ObservableCollection<DateTime> SkipDates { get; }

        bool Includes(DateTime startDate, DateTime day);
        
        bool Includes(DateTime startDate, DateTime day, Int32 occurrenceCount);

        bool Includes(DateTime startDate, DateTime day, DateTime endDate);

        event NotifyCollectionChangedEventHandler SkipDatesChanged;
    }
}

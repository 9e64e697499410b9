/*
 * Keeps the calendar's selected dates consistent with the current CalendarSelectionMode as items
 * are inserted, removed or cleared. It caches the smallest and largest dates, invalidating them on
 * any removal and extending them on additions, and recomputes them lazily when needed. The flags
 * _addingRange, _removingRange and _clearingItems are raised around bulk operations so that the
 * per-item rules in InsertItem and RemoveItem do not restart the selection midway.
 * IsSelectionReversed makes the range operations remove dates instead of adding them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
  public class MultiCalendarDateCollection : ObservableCollection<DateTime>
  {
    private CalendarSelectionMode _selectionMode;
    private DateTime? _smallestDate;
    private DateTime? _largestDate;
    private bool _clearingItems;
    private bool _removingRange;
    private bool _addingRange;

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
      base.OnCollectionChanged(e);

      // Any removal may drop the current extreme, so the cache is emptied and rebuilt on next use.
      if (e.OldItems != null)
      {
        _smallestDate = null;
        _largestDate = null;
      }
      else
      {
        // Additions only extend a cache that is already valid. An empty cache stays empty until
        // EarliestDate, LatestDate or IsInRange rebuilds it.
        if (e.NewItems != null && _smallestDate.HasValue && _largestDate.HasValue)
        {
          foreach (DateTime date in e.NewItems)
          {
            if (_smallestDate > date)
            {
              _smallestDate = date;
            }

            if (_largestDate < date)
            {
              _largestDate = date;
            }
          }
        }
      }
    }

    protected override void RemoveItem(int index)
    {
      if (SelectionMode == CalendarSelectionMode.SingleRange && Count > 0 && !_clearingItems && !_removingRange)
      {
        DateTime item = this[index];

        // In SingleRange, removing a date from the middle would split the range, so the whole
        // selection is cleared instead. After the clear Count is 0, so the removal below is
        // skipped.
        if (!item.Date.Equals(EarliestDate.Value.Date) 
          && !item.Date.Equals(LatestDate.Value.Date))
        {
          ClearItems();
        }
      }

      if (Count > 0)
      {
        base.RemoveItem(index);
      }
    }

    protected override void InsertItem(int index, DateTime item)
    {
      // Duplicates and the None mode are ignored without error.
      if (SelectionMode != CalendarSelectionMode.None && !Contains(item.Date))
      {
        if (SelectionMode == CalendarSelectionMode.SingleDate)
        {
          ClearInternal(true);
          index = 0;
        }
        else if (!_addingRange && SelectionMode == CalendarSelectionMode.SingleRange && Count > 0)
        {
          // Outside AddDateRange, a SingleRange selection only grows by the day just before or
          // just after it. For example, with 3..5 selected, adding 6 extends the range, while
          // adding 8 clears it and starts a new one at 8.
          DateTime earliest = EarliestDate.Value.AddDays(-1);
          DateTime latest = LatestDate.Value.AddDays(1);

          if (!earliest.Date.Equals(item.Date) && !latest.Date.Equals(item.Date))
          {
            ClearInternal(true);
            index = 0;
          }
        }

        base.InsertItem(index, item);
      }
    }

    protected override void SetItem(int index, DateTime item)
    {
    }

    private void UpdateSmallestAndLargest()
    {
      _smallestDate = null;
      _largestDate = null;

      foreach (DateTime date in Items)
      {
        if (!_smallestDate.HasValue || _smallestDate > date)
        {
          _smallestDate = date;
        }

        if (!_largestDate.HasValue || _largestDate < date)
        {
          _largestDate = date;
        }
      }
    }

    public void AddDateRange(DateTime startDate, DateTime endDate)
    {
      _addingRange = true;

      if (_selectionMode != CalendarSelectionMode.None)
      {
        if (startDate > endDate)
        {
          DateTime temp = startDate;
          startDate = endDate;
          endDate = temp;
        }

        if (SelectionMode == CalendarSelectionMode.SingleDate)
        {
          // Only startDate matters in SingleDate mode. The clear is reported as non-temporary only
          // when reversal is on, the collection is not empty, and it does not hold exactly one
          // other date.
          ClearInternal(!IsSelectionReversed || Count == 0 || (Count == 1 && !this[0].Equals(startDate.Date)));
          AddIfPossible(startDate);
        }
        else if (SelectionMode == CalendarSelectionMode.SingleRange || SelectionMode == CalendarSelectionMode.MultipleRange)
        {
          if (SelectionMode == CalendarSelectionMode.SingleRange)
          {
            // A new range that does not touch or overlap the existing one replaces it.
            if (!IsInRange(startDate, endDate))
            {
              ClearInternal(true);
            }
          }

          // _addingRange is still true here, so these inserts do not apply the adjacency rule one
          // day at a time.
          for (DateTime element = startDate; element <= endDate; element = element.AddDays(1))
          {
            AddIfPossible(element);
          }
        }
      }

      _addingRange = false;
    }

    private void AddIfPossible(DateTime date)
    {
      if (IsSelectionReversed)
      {
        Remove(date);
      }
      else
      {
        if (!Contains(date))
        {
          Add(date);
        }
      }
    }

    internal bool IsInRange(DateTime start, DateTime end)
    {
      if (!_smallestDate.HasValue || !_largestDate.HasValue)
      {
        UpdateSmallestAndLargest();
      }

      if (!_smallestDate.HasValue || !_largestDate.HasValue)
      {
        return true;
      }
      else
      {
        // The bounds are exclusive, so start or end must lie within one day of the current
        // selection. For example, with 10..12 selected the window is 8..14: a start of 13 passes,
        // a start of 14 does not. An empty collection always counts as in range.
        DateTime earliest = _smallestDate.Value.AddDays(-2);
        DateTime latest = _largestDate.Value.AddDays(2);
        if ((earliest < start && latest > start) || (earliest < end && latest > end))
        {
          return true;
        }

        return false;
      }
    }

    internal void RemoveDateRange(DateTime startDate, DateTime endDate)
    {
      RemoveDateRange(startDate, endDate, null);
    }

    internal void RemoveDateRange(DateTime startDate, DateTime endDate, MultiCalendarDateCollection ignore)
    {
      _removingRange = true;

      if (startDate > endDate)
      {
        DateTime dtTemp = startDate;
        startDate = endDate;
        endDate = dtTemp;
      }

      for (DateTime dtRemove = startDate; dtRemove <= endDate; dtRemove = dtRemove.AddDays(1))
      {
        if (ignore == null)
        {
          Remove(dtRemove);
        }
        else
        {
          // Dates held in ignore are kept. When reversal is on, they are added back instead of
          // removed.
          if (ignore.Contains(dtRemove))
          {
            if (IsSelectionReversed)
            {
              Add(dtRemove);
            }
          }
          else
          {
            Remove(dtRemove);
          }
        }
      }

      _removingRange = false;
    }

    protected override void ClearItems()
    {
      _clearingItems = true;

      while (Count > 0)
      {
        // Items are removed one at a time, so each removal raises its own change notification and
        // invalidates the cached extremes. _clearingItems stops RemoveItem from clearing again.
        RemoveAt(Count - 1);
      }

      base.ClearItems();
      _clearingItems = false;
    }

    private void ClearInternal(bool isTemporary)
    {
      // The flag is set only while ClearItems runs, so it is visible for the duration of that
      // clear's change notifications.
      IsClearTemporary = isTemporary;
      ClearItems();
      IsClearTemporary = false;
    }

    internal CalendarSelectionMode SelectionMode
    {
      get
      {
        return _selectionMode;
      }
      set
      {
        if (_selectionMode != value)
        {
          _selectionMode = value;

          if (_selectionMode == CalendarSelectionMode.None)
          {
            ClearItems();
          }

          // When switching to SingleDate, only the first item in the collection is kept.
          if (_selectionMode == CalendarSelectionMode.SingleDate 
            && Count > 1)
          {
            DateTime date = this[0];
            ClearInternal(true);
            AddIfPossible(date);
          }

          if (_selectionMode == CalendarSelectionMode.SingleRange 
            && Count > 1)
          {
            UpdateSingleRange();
          }
        }
      }
    }

    private void UpdateSingleRange()
    {
      if (!_smallestDate.HasValue)
      {
        UpdateSmallestAndLargest();
      }

      IList<DateTime> selected = new List<DateTime>();

      // The first contiguous run of days from the smallest date is kept. For example, {1,2,3,7}
      // becomes 1..3. The walk depends on the stored values matching exact day steps from the
      // smallest one.
      for (DateTime date = _smallestDate.Value; Contains(date); date = date.AddDays(1))
      {
        selected.Add(date);
      }

      ClearInternal(selected.Count > 0);

      foreach (DateTime date in selected)
      {
        // The cache is empty after the clear, and each re-added date is adjacent to the previous
        // one, so the SingleRange insert rule accepts all of them.
        Add(date);
      }
    }

    /// <summary>
    /// Null when the collection is empty. Otherwise it rebuilds the cache if a removal emptied it.
    /// </summary>
    internal DateTime? EarliestDate
    {
      get
      {
        if (!_smallestDate.HasValue)
        {
          UpdateSmallestAndLargest();
        }

        return _smallestDate;
      }
    }

    internal DateTime? LatestDate
    {
      get
      {
        if (!_largestDate.HasValue)
        {
          UpdateSmallestAndLargest();
        }

        return _largestDate;
      }
    }

    internal bool IsSelectionReversed { get; set; }

    internal bool IsClearTemporary { get; set; }
  }
}

using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.SilverlightElements.Charting
{
  #region LegendItemCollection

  /// <summary>
  /// The legend item collection.
  /// </summary>
  internal class LegendItemCollection : ReadOnlyObservableCollection<LegendItem>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="LegendItemCollection"/> class.
    /// </summary>
    public LegendItemCollection()
      : base( new ObservableCollection<LegendItem>() )
    {
    }

#if POLAR
    /// <summary>
    /// Reloads with the specified chart.
    /// </summary>
    /// <param name="chart">The chart.</param>
    public void Reload( PieChart chart )
    {
      Items.Clear();

      IList<string> labels = new List<string>();

      foreach (var pieSeries in chart.Series)
      {
        foreach (var legendItem in pieSeries.LegendItems)
        {
          if (!labels.Contains( legendItem.LegendLabel ))
          {
            labels.Add(legendItem.LegendLabel);
            Items.Add( legendItem );
          }
        }
      }
    }
#endif

    /// <summary>
    /// Reloads with the specified chart.
    /// </summary>
    /// <param name="chart">The chart.</param>
    public void Reload( Chart chart )
    {
      Items.Clear();

      foreach (var legendItem in from s in chart.Series from li in s.LegendItems select li)
      {
        Items.Add( legendItem );
      }
    }

#if POLAR
    /// <summary>
    /// Reloads with the specified chart.
    /// </summary>
    /// <param name="chart">The chart.</param>
    public void Reload( PolarChart chart )
    {
      Items.Clear();

      foreach (var legendItem in from s in chart.Series from li in s.LegendItems select li)
      {
        Items.Add( legendItem );
      }
    }
#endif
  }

  #endregion
}

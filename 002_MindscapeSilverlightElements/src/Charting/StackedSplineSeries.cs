/*
 * Draws a series as a spline whose Y values are stacked on top of the nearest earlier visible
 * series of the same type. AnalyseSeries and BuildChartCore both rebuild a per-X cache of stacked
 * Y values, and the next stacked series reads this cache through GetData. Because of this, earlier
 * series must be analysed and built before later ones. GetY reads a value back from the drawn
 * curve by searching its polyline and interpolating between two samples.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Mindscape.SilverlightElements.Charting
{
  public class StackedSplineSeries : LineAreaSeriesBase
  {
    /// <summary>
    /// Maps each logical X to its stacked Y, which already includes every series underneath.
    /// </summary>
    private Dictionary<double, double> _dataCache;
    private Path _spline;

    public StackedSplineSeries()
    {
      DefaultStyleKey = typeof( StackedSplineSeries );
    }

    #region BuildChart

    protected override void BuildChartCore()
    {
      _spline = new Path();
      var pc = new PointCollection();
      Canvas.Children.Add( _spline );

      if (( LineStyle != null ))
      {
        _spline.Style = LineStyle;
      }

      if (( _spline.Stroke == null ) && ( SeriesBrush != null ))
      {
        _spline.Stroke = SeriesBrush;
      }

      if (( DashArray != null ))
      {
        var dc = new DoubleCollection();
        foreach (double each in DashArray)
        {
          double item = each;
          dc.Add( item );
        }

        _spline.StrokeDashArray = dc;
      }

      // This cache is replaced before the loop, so a series that stacks on this one sees only the
      // values from this build.
      var previousSeries = GetPreviousSeries();
      _dataCache = new Dictionary<double, double>();

      int i = MinimumIndex;
      // Any i past MaximumIndex is clamped to it, so the last point is always drawn, and the loop
      // exits right after drawing it.
      while (true)
      {
        if (( i > MaximumIndex ))
        {
          i = MaximumIndex;
        }

        object o = ItemsSource[i];
        Point p;
        ChartSymbol s = GetChartSymbol( o, i, out p );

        PrepareDataPoint( s, i );

        if (( previousSeries != null ))
        {
          // Stacking example: if the previous series cached 3 at X = 1 and this point is (1, 2),
          // then (1, 5) is drawn and cached.
          p.Y += previousSeries.GetData( p.X );
        }

        _dataCache[p.X] = p.Y;

        Point cp = ConvertLogicalToPhysicalPoint( p );

        pc.Add( cp );
        if (( SymbolStyle != null ))
        {
          s.Style = SymbolStyle;

          if (( s.Background == null ) && ( SeriesBrush != null ))
          {
            s.Background = SeriesBrush;
          }

          if (( s.BorderBrush == null ) && ( SeriesBrush != null ))
          {
            s.BorderBrush = SeriesBrush;
          }

          Canvas.SetLeft( s, cp.X );
          Canvas.SetTop( s, cp.Y );
          Canvas.Children.Add( s );
        }

        if (( ShowDataLabels ))
        {
          var lp = p;
          if (( i < ItemsSource.Count - 1 ))
          {
            var ns = new ChartSymbol( ItemsSource[i + 1] );
            lp = GetPoint( ns, i + 1 );
            if (( previousSeries != null ))
            {
              lp.Y += previousSeries.GetData( lp.X );
            }
          }
          AddDataLabel( i, p, lp, _spline.Stroke );
        }

        if (( i == MaximumIndex ))
        {
          break;
        }

        // The step snaps to the largest or smallest data index when that index falls inside the
        // next stride, so stepping by IndexStep never skips the extremes found by the analysis.
        if (( LargestDataIndex > 0 ) && ( LargestDataIndex > i ) && ( ( i >= SmallestDataIndex ) || ( SmallestDataIndex > LargestDataIndex ) ) && ( LargestDataIndex < i + IndexStep ))
        {
          i = LargestDataIndex;
        }
        else if (( SmallestDataIndex > 0 ) && ( SmallestDataIndex > i ) && ( SmallestDataIndex < i + IndexStep ))
        {
          i = SmallestDataIndex;
        }
        else
        {
          i += IndexStep;
        }
      }

      // The spline uses tension 0.4, is open and unfilled, and uses a tolerance of 0.5 in physical
      // units, because pc holds converted points.
      var pg = SplineUtils.CreateSpline( pc, 0.4, null, false, false, 0.5 );
      _spline.Data = pg;
    }

    /// <summary>
    /// An X that is missing from the cache gives 0, the default from TryGetValue, so this point
    /// adds nothing to the stack.
    /// </summary>
    private double GetData( double x )
    {
      double y;
      _dataCache.TryGetValue( x, out y );
      return y;
    }

    /// <summary>
    /// Searches backwards from this series and skips collapsed ones, so hidden series do not count
    /// toward the stack.
    /// </summary>
    private StackedSplineSeries GetPreviousSeries()
    {
      var index = Series.IndexOf( this );

      for (int i = index - 1; i >= 0; i--)
      {
        if (( Series[i] is StackedSplineSeries ) && ( Series[i].Visibility != Visibility.Collapsed ))
        {
          return Series[i] as StackedSplineSeries;
        }
      }

      return null;
    }

    #endregion

    /// <summary>
    /// Passes the previous series' cache so StackedSeriesUtils can fill this cache with stacked
    /// values while it computes axis ranges.
    /// </summary>
    internal override void AnalyseSeries()
    {
      if (( Series != null ))
      {
        var previousSeries = GetPreviousSeries();
        _dataCache = new Dictionary<double, double>();
        StackedSeriesUtils.AnalyseStackedSeries( this, (( previousSeries == null )) ? null : previousSeries._dataCache, _dataCache );
      }
    }

    /// <summary>
    /// Converts x to physical space, finds the two polyline samples around it and interpolates
    /// linearly between them. The result is converted back to logical Y. It returns NaN before the
    /// series has been built.
    /// </summary>
    public override double GetY( double x )
    {
      if (( _spline != null ))
      {
        var pg = _spline.Data as PathGeometry;
        var pf = pg.Figures[0];
        var pls = pf.Segments[0] as PolyLineSegment;

        var px = XAxis.ConvertLogicalToPhysical( x, Canvas.ActualWidth );

        Point low;
        Point high;
        GetLowAndHigh( pls.Points, 0, pls.Points.Count - 1, px, out low, out high );

        var dy = (( high.Y - low.Y ));
        var dx = (( high.X - low.X ));

        var interpolatedY = (( px - low.X )*( dy/dx ) + low.Y);

        var ld = YAxis.ConvertPhysicalToLogical( interpolatedY, Canvas.ActualHeight );

        return ld;
      }

      return double.NaN;
    }

    /// <summary>
    /// A recursive binary search that expects points sorted by X. With sample X values 0, 10, 20,
    /// 30 and a target of 15, the midpoint 10 moves the start, then 20 moves the end, which leaves
    /// the pair (10, 20).
    /// </summary>
    private void GetLowAndHigh( PointCollection collection, int startIndex, int endIndex, double target, out Point low,
                                out Point high )
    {
      low = collection[startIndex];
      high = collection[endIndex];

      if (( endIndex - startIndex == 1 ))
      {
        return;
      }

      int middleIndex = (( startIndex + endIndex )/2);
      var middlePoint = collection[middleIndex];
      if (( middlePoint.X >= target ))
      {
        endIndex = middleIndex;
      }
      else if (( middlePoint.X <= target ))
      {
        startIndex = middleIndex;
      }

      GetLowAndHigh( collection, startIndex, endIndex, target, out low, out high );
    }
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Mindscape.SilverlightElements.Charting
{
  internal static class StackedSeriesUtils
  {
    #region Internal

    internal static void AnalyseStackedSeries( DataSeries series, Dictionary<double, double> previousCache, Dictionary<double, double> cache )
    {
      series.LargestDataIndex = -1;
      series.SmallestDataIndex = -1;

      if (( series.ItemsSource == null ) || ( series.ItemsSource.Count <= 0 ))
      {
        return;
      }

      if (( series.XAxis == null ) && ( series.YAxis == null ))
      {
        return;
      }

      var xvc = series.XAxis.ValueConverter;
      var yvc = series.YAxis.ValueConverter;
      var useConverter = (( xvc != null ) || ( yvc != null ));

      var minX = double.MaxValue;
      var maxX = double.MinValue;
      var minY = double.MaxValue;
      var maxY = double.MinValue;
      var index = 0;
      foreach (object o in series.ItemsSource)
      {
        var p = (( useConverter )) ? series.GetPoint( o, xvc, yvc ) : series.GetPoint( o );
        if (( series.ReverseAxes ))
        {
          p = new Point(p.Y, p.X);
        }

        if (( previousCache != null ))
        {
          double previousY;
          previousCache.TryGetValue( p.X, out previousY );

          p.Y += previousY;
        }

        if (( cache != null ))
        {
          cache[p.X] = p.Y;
        }

        minX = Math.Min( p.X, minX );
        maxX = Math.Max( p.X, maxX );
        if (( p.Y < minY ))
        {
          minY = p.Y;
          series.SmallestDataIndex = index;
        }

        if (( p.Y > maxY ))
        {
          maxY = p.Y;
          series.LargestDataIndex = index;
        }

        index++;
      }


      var xAxis = (( series.ReverseAxes )) ? series.XAxis : series.YAxis;
      var yAxis = (( series.ReverseAxes )) ? series.YAxis : series.XAxis;
      
      if (( series.Series[0] == series ))
      {
        if (( yAxis != null ) && ( yAxis.IsAuto ))
        {
          yAxis.Minimum = Math.Round( minX );
          yAxis.Maximum = Math.Round( maxX );
        }

        if (( xAxis != null ) && ( xAxis.IsAuto ))
        {
          if (( minY >= 0 ))
          {
            minY += 1;
          }

          xAxis.Minimum = Math.Min( 0, Math.Floor( minY ) - 1 );
          xAxis.Maximum = Math.Round( maxY ) + 1;
        }
      }
      else
      {
        if (( yAxis != null ) && ( yAxis.IsAuto ))
        {
          yAxis.Minimum = Math.Min( yAxis.Minimum, Math.Round( minX ) );
          yAxis.Maximum = Math.Max( yAxis.Maximum, Math.Round( maxX ) );
        }

        if (( xAxis != null ) && ( xAxis.IsAuto ))
        {
          if (( minY >= 0 ))
          {
            minY += 1;
          }

          xAxis.Minimum = Math.Min( xAxis.Minimum, Math.Min( 0, Math.Floor( minY ) - 1 ) );
          xAxis.Maximum = Math.Max( xAxis.Maximum, Math.Round( maxY ) + 1 );
        }
      }
    }

    #endregion
  }
}

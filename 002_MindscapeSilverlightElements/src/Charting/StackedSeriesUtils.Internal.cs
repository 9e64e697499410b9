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

      var xvc = (( series.XAxis != null )) ? series.XAxis.ValueConverter : null;
      var yvc = (( series.YAxis != null )) ? series.YAxis.ValueConverter : null;
      var useConverter = (( xvc != null ) || ( yvc != null ));

      var minX = double.MaxValue;
      var maxX = double.MinValue;
      var minY = double.MaxValue;
      var maxY = double.MinValue;
      var index = 0;
      foreach (object o in series.ItemsSource)
      {
        var p = (( useConverter )) ? series.GetPoint( o, xvc, yvc, index ) : series.GetPoint( o, index );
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

#if POLAR
    internal static void AnalyseStackedSeries( PolarSeries series, Dictionary<double, double> previousCache,
                                               Dictionary<double, double> cache )
    {
      if (( series.ItemsSource == null ) || ( series.ItemsSource.Count <= 0 ))
      {
        return;
      }

      if (( series.ThetaAxis == null ) && ( series.RhoAxis == null ))
      {
        return;
      }

      var xvc = (( series.ThetaAxis != null )) ? series.ThetaAxis.ValueConverter : null;
      var yvc = (( series.RhoAxis != null )) ? series.RhoAxis.ValueConverter : null;
      var useConverter = (( xvc != null ) || ( yvc != null ));

      double minX = double.MaxValue;
      double maxX = double.MinValue;
      double minY = double.MaxValue;
      double maxY = double.MinValue;
      var differential = 0.0;
      double previousTheta = 0;
      int index = 0;
      foreach (object o in series.ItemsSource)
      {
        var p = (( useConverter )) ? series.GetPoint( o, xvc, yvc, index ) : series.GetPoint( o, index );
        if (( series.ReverseAxes ))
        {
          p = new PolarPoint(p.Theta, p.Rho);
        }

        if (( previousCache != null ))
        {
          double previousRho;
          previousCache.TryGetValue( p.Theta, out previousRho );

          p.Rho += previousRho;
        }

        if (( cache != null ))
        {
          cache[p.Theta] = p.Rho;
        }

        minX = Math.Min( p.Theta, minX );
        maxX = Math.Max( p.Theta, maxX );
        if (( p.Rho < minY ))
        {
          minY = p.Rho;
        }

        if (( p.Rho > maxY ))
        {
          maxY = p.Rho;
        }

        index++;
        differential = p.Theta - previousTheta;
        previousTheta = p.Theta;
      }

      var thetaAxis = series.RhoAxis;
      var rhoAxis = series.ThetaAxis;
      
      if (( series.Series[0] == series ))
      {
        if (( rhoAxis != null ) && ( rhoAxis.IsAuto ))
        {
          rhoAxis.Minimum = Math.Round( minX );
          rhoAxis.Maximum = Math.Round( maxX + differential );
        }

        if (( thetaAxis != null ) && ( thetaAxis.IsAuto ))
        {
          if (( minY >= 0 ))
          {
            minY += 1;
          }

          thetaAxis.Minimum = Math.Min( 0, Math.Floor( minY ) - 1 );
          thetaAxis.Maximum = Math.Round( maxY ) + 1;
        }
      }
      else
      {
        if (( rhoAxis != null ) && ( rhoAxis.IsAuto ))
        {
          rhoAxis.Minimum = Math.Min( rhoAxis.Minimum, Math.Round( minX ) );
          rhoAxis.Maximum = Math.Max( rhoAxis.Maximum, Math.Round( maxX + differential ) );
        }

        if (( thetaAxis != null ) && ( thetaAxis.IsAuto ))
        {
          if (( minY >= 0 ))
          {
            minY += 1;
          }

          thetaAxis.Minimum = Math.Min( thetaAxis.Minimum, Math.Min( 0, Math.Floor( minY ) - 1 ) );
          thetaAxis.Maximum = Math.Max( thetaAxis.Maximum, Math.Round( maxY ) + 1 );
        }
      }
    }
#endif

    #endregion
  }
}

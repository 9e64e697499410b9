using System;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// The ScatterSeries class shows the data points in the X and Y axis. If you use the scatter series
    /// you must ensure you set BarSeries and LineSeries to null.
    /// </summary>
    /// <example>
    /// <h3>Example</h3>
    /// Using the ScatterSeries will plot the series on a Cartesian coordinate plane.
    /// <code lang="XAML">
    /// &lt;cf:ChartView x:Name="ChartView" ContentPadding="30"&gt;
    ///     &lt;cf:ChartView.Series&gt;
    ///         &lt;cf:ScatterSeriesColleciton>
    ///             &lt;cf:ScatterSeries Title="Example Scatter Series 2" &gt;
    ///                 &lt;cf:ScatterSeries.ItemsSource&gt;
    ///                     &lt;cf:DataPointSeries&gt;
    ///                         &lt;cf:DataPointSeries.DataPoints&gt;
    ///                             &lt;cf:CartesianDataPoint X="50" Y="100"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="60" Y="110"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="70" Y="120"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="80" Y="140"/&gt;
    ///                         &lt;/cf:DataPointSeries.DataPoints&gt;
    ///                     &lt;/cf:DataPointSeries&gt;
    ///                 &lt;/cf:ScatterSeries.ItemsSource&gt;
    ///             &lt;/cf:ScatterSeries&gt;
    ///         &lt;/cf:ScatterSeriesCollection&gt;
    ///     &lt;/cf:ChartView.Series&gt;
    /// &lt;/cf:ChartView&gt;
    /// </code>
    /// </example>
    public class ScatterSeries : PointSeriesBase
    {
        /// <summary>
        /// Initializes a new instance of the ScatterSeries class.
        /// </summary>
        public ScatterSeries()
        {
            DefaultStyleKey = typeof(ScatterSeries);
        }

        /// <summary>
        /// Build the chart a scatter series.
        /// </summary>
        protected override void BuildChartCore()
        {
            int index = 0;

            foreach (object objectData in ItemsSource)
            {
                Point point;
                ChartSymbol chartSymbol = GetChartSymbol(objectData, index, out point);

                PrepareDataPoint(chartSymbol, index);

                Point p = ConvertLogicalToPhysicalPoint(point);

                chartSymbol.Style = SymbolStyle;

                if (chartSymbol.Background == null && SeriesBrush != null)
                {
                    chartSymbol.Background = SeriesBrush;
                }

                if (chartSymbol.BorderBrush == null && SeriesBrush != null)
                {
                    chartSymbol.BorderBrush = SeriesBrush;
                }

                Canvas.SetLeft(chartSymbol, Math.Round(p.X));
                Canvas.SetTop(chartSymbol, Math.Round(p.Y));

                Canvas.SetZIndex(chartSymbol, 1);

                Canvas.Children.Add(chartSymbol);

                AddDataLabel(index, chartSymbol.Background);

                index++;
            }
        }
    }
}

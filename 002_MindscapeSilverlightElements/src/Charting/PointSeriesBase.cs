using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// A series that draws a ChartSymbol per data item, styled by SymbolStyle, with an optional
    /// data label showing each item's Y value.
    /// </summary>
    public abstract class PointSeriesBase : DataSeries
    {
        /// <summary>
        /// Identifies the SymbolStyle dependency property
        /// </summary>
        public static readonly DependencyProperty SymbolStyleProperty =
            DependencyProperty.Register("SymbolStyle", typeof (Style), typeof (PointSeriesBase),
                                        new PropertyMetadata(OnLookChanged));

        /// <summary>
        /// Identifies the ShowDataLabels dependency property
        /// </summary>
        public static readonly DependencyProperty ShowDataLabelsProperty =
            DependencyProperty.Register("ShowDataLabels", typeof (bool), typeof (PointSeriesBase),
                                        new PropertyMetadata(false, OnLookChanged));

        /// <summary>
        /// Gets or sets the style of the symbols
        /// </summary>
        public Style SymbolStyle
        {
            get { return (Style) GetValue(SymbolStyleProperty); }
            set { SetValue(SymbolStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether each point shows its Y value
        /// </summary>
        public bool ShowDataLabels
        {
            get { return (bool) GetValue(ShowDataLabelsProperty); }
            set { SetValue(ShowDataLabelsProperty, value); }
        }

        /// <summary>
        /// A change of look redraws the series, and its legend icon reads the new look.
        /// </summary>
        internal static void OnLookChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (PointSeriesBase) d;
            series.OnLegendItemsChanged();
            series.Rebuild();
        }

        /// <summary>
        /// Gets the symbol for an item, reusing the one cached for its slot, and its logical point.
        /// </summary>
        protected ChartSymbol GetChartSymbol(object item, int index, out Point point)
        {
            ChartSymbol symbol = GetDataPoint(item, index) as ChartSymbol ?? new ChartSymbol(item);
            point = GetPoint(symbol, index);
            return symbol;
        }

        /// <summary>
        /// Adds the data label of a prepared point when ShowDataLabels is set.
        /// </summary>
        protected void AddDataLabel(int index, Brush foreground)
        {
            if (ShowDataLabels)
            {
                Point point = GetPoint(index);
                AddDataLabel(index, point, index < ItemsSource.Count - 1 ? GetPoint(index + 1) : point, foreground);
            }
        }

        /// <summary>
        /// Adds the data label of a prepared point at a logical point; the label goes below the
        /// point where the line climbs to the next point and above it otherwise, clear of the line.
        /// </summary>
        protected void AddDataLabel(int index, Point point, Point nextPoint, Brush foreground)
        {
            var label = new TextBlock { Text = Convert.ToString(DataPoints[index].YObject) };
            if (foreground != null)
                label.Foreground = foreground;
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            Point physical = ConvertLogicalToPhysicalPoint(point);
            Canvas.SetLeft(label, physical.X - label.DesiredSize.Width/2);
            Canvas.SetTop(label, nextPoint.Y > point.Y ? physical.Y + 4 : physical.Y - 4 - label.DesiredSize.Height);
            Canvas.SetZIndex(label, 101);
            Canvas.Children.Add(label);
        }
    }
}

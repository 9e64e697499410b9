using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Mindscape.SilverlightElements;
using Mindscape.SilverlightElements.Charting;

namespace Mindscape.SilverlightElements.Charting
{
    public class LineSeries : LineAreaSeriesBase
    {
        Path _path;

        public LineSeries()
        {
            DefaultStyleKey = typeof(LineSeries);
        }

        internal override Path LinePath
        {
            get { return _path; }
        }

        /// <summary>
        /// Build the Chart, including all the elements in the Canvas.
        /// </summary>
        protected override void BuildChartCore()
        {
            PolyLineSegment lineSegment = new PolyLineSegment();
            PathFigure firstFigure;
            _path = GeometryUtils.BuildPath(lineSegment, out firstFigure);
            if (LineStyle != null) _path.Style = LineStyle;
            if (DashArray != null)
            {
                System.Windows.Media.DoubleCollection collection = new System.Windows.Media.DoubleCollection();
                foreach (var dash in DashArray)
                {
                    double dashValue = (double)dash;
                    collection.Add(dashValue);
                }
                _path.StrokeDashArray = collection;
            }
            if (_path.Stroke == null && SeriesBrush != null)
                _path.Stroke = SeriesBrush;
            Canvas.Children.Add(_path);

            for (int i = MinimumIndex; ; )
            {
                if (i > (MaximumIndex))
                    i = MaximumIndex;

                object o = ItemsSource[i];

                Point point;
                ChartSymbol symbol = GetChartSymbol(o, i, out point);

                PrepareDataPoint(symbol, i);

                // During build chart, whether we want to animate or not,
                // we position symbol, path, etc. at new location always.

                Point screenPoint = ConvertLogicalToPhysicalPoint(point);

                if (i == MinimumIndex)
                    firstFigure.StartPoint = screenPoint;
                else lineSegment.Points.Add(screenPoint);

                if (SymbolStyle != null)
                {
                    symbol.Style = SymbolStyle;
                    if (symbol.Background == null && SeriesBrush != null)
                        symbol.Background = SeriesBrush;
                    if (symbol.BorderBrush == null && SeriesBrush != null)
                        symbol.BorderBrush = SeriesBrush;
                    Canvas.SetLeft(symbol, System.Math.Round(screenPoint.X));
                    Canvas.SetTop(symbol, System.Math.Round(screenPoint.Y));
                    Canvas.Children.Add(symbol);
                }

                AddDataLabel(i, _path.Stroke);

                if (i == MaximumIndex)
                    break;

                // Consider the rounding off process, we need a way to let extreme points 
                // be displayed on the line series.
                // If we don't, line will miss those data points.
                // In this way, when we are close to a largest/smallest point, we will special
                // action to make sure our exact value could be iterated, thus includes to Plot.
                if (LargestDataIndex > 0 &&
                    LargestDataIndex > i &&
                    (i >= SmallestDataIndex || SmallestDataIndex > LargestDataIndex) &&
                    LargestDataIndex < i + IndexStep)
                    i = LargestDataIndex;
                else if (SmallestDataIndex > 0 &&
                    SmallestDataIndex > i &&
                    SmallestDataIndex < i + IndexStep)
                    i = SmallestDataIndex;
                else
                    i += IndexStep;
            }
        }
    }
}

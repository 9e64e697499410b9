/*
 * Gives the stroke brush for a legend line. The series' LineStyle is applied to a scratch Path,
 * and SeriesBrush is used when the style sets no Stroke. Cartesian line or area series are checked
 * first, then polar ones.
 */
using System;
using System.Windows.Media;
using System.Globalization;
using System.Windows.Shapes;
using System.Windows.Data;

namespace Mindscape.SilverlightElements.Charting
{
	public class LegendItemToLineStrokeConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			LegendItem item = value as LegendItem;
			Brush newStroke = null;
			if (item != null)
			{
				Path path = new Path();
				LineAreaSeriesBase lineSeries = item.DataSeries as LineAreaSeriesBase;
				if (lineSeries != null)
				{
					// LineStyle is assigned even when null, in which case Stroke stays unset and
					// the fallback applies.
					path.Style = lineSeries.LineStyle;
					if (path.Stroke == null)
					{
						path.Stroke = lineSeries.SeriesBrush;
					}
				}
#if POLAR
				else
				{
					PolarLineAreaSeriesBase polarSeries = item.PolarSeries as PolarLineAreaSeriesBase;
					if (polarSeries != null)
					{
						path.Style = polarSeries.LineStyle;
						if (path.Stroke == null)
						{
							path.Stroke = polarSeries.SeriesBrush;
						}
					}
				}
#endif
				newStroke = path.Stroke;
			}
			// Null for a non-LegendItem value or a series that is not a line or area type.
			return newStroke;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}

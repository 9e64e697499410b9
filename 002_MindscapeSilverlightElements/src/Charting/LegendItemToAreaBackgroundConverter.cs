/*
 * Converts a legend item into the fill brush shown for an area or radar series in the legend. A
 * Cartesian AreaSeries is checked first and a RadarSeries only when that fails. In each case the
 * series' AreaStyle is applied to a scratch Path. If the style gives no Fill, the series' own area
 * brush is used instead.
 */
using System;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Globalization;

namespace Mindscape.SilverlightElements.Charting
{
	public class LegendItemToAreaBackgroundConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			LegendItem item = value as LegendItem;
			Brush newBackground = null;
			if (item != null)
			{
				// The Path is never shown; applying a Style to it is a way to read the Fill that
				// the style's setters produce.
				Path path = new Path();
				AreaSeries areaSeries = item.DataSeries as AreaSeries;
				if (areaSeries != null)
				{
					if (areaSeries.AreaStyle != null)
					{
						path.Style = areaSeries.AreaStyle;
					}
					// Covers both a missing style and a style with no Fill setter.
					if (path.Fill == null)
					{
						path.Fill = areaSeries.GetAreaBrush();
					}
				}
#if POLAR
				else
				{
					RadarSeries radarSeries = item.PolarSeries as RadarSeries;
					if (radarSeries != null)
					{
						if (radarSeries.AreaStyle != null)
						{
							path.Style = radarSeries.AreaStyle;
						}
						if (path.Fill == null)
						{
							path.Fill = radarSeries.GetAreaBrush();
						}
					}
				}
#endif
				newBackground = path.Fill;
			}
			// Null when the value is not a LegendItem or the series is neither an area nor a radar
			// series.
			return newBackground;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}

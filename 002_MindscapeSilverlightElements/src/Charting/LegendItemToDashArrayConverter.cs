/*
 * Gives the legend line's dash pattern for line or area series. It copies the series' DashArray
 * values into a new DoubleCollection rather than returning the series' own collection.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace Mindscape.SilverlightElements.Charting
{
	public class LegendItemToDashArrayConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			LegendItem item = value as LegendItem;
			DoubleCollection DoubleColl = new DoubleCollection();
			if (item != null)
			{
				LineAreaSeriesBase lineSeries = item.DataSeries as LineAreaSeriesBase;
				// A Cartesian line series with a null DashArray also drops into the polar branch,
				// which checks PolarSeries instead.
				if (lineSeries != null && lineSeries.DashArray != null)
				{
					foreach (double d in lineSeries.DashArray)
					{
						DoubleColl.Add(d);
					}
				}
#if POLAR
				else
				{
					PolarLineAreaSeriesBase polarSeries = item.PolarSeries as PolarLineAreaSeriesBase;
					if (polarSeries != null && polarSeries.DashArray != null)
					{
						foreach (double d in polarSeries.DashArray)
						{
							DoubleColl.Add(d);
						}
					}
				}
#endif
			}
			// An empty collection when nothing applies; an empty dash array draws a solid stroke.
			return DoubleColl;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}

/*
 * Works out the legend symbol fill for point series. The series' SymbolStyle is applied to a
 * scratch symbol, and the series' SeriesBrush is used when the style sets no Background. Cartesian
 * series are tried first, then polar ones.
 */
using System;
using System.Windows.Media;
using System.Windows.Data;
using System.Globalization;

namespace Mindscape.SilverlightElements.Charting
{
	public class LegendItemToChartSymbolBackgroundConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			LegendItem item = value as LegendItem;
			Brush newBackground = null;
			if (item != null)
			{
				// The polar branch runs only when DataSeries is not a PointSeriesBase.
				PointSeriesBase pointSeries = item.DataSeries as PointSeriesBase;
				if (pointSeries != null)
				{
					ChartSymbol symbol = new ChartSymbol();
					symbol.Style = pointSeries.SymbolStyle;
					// Covers both a null SymbolStyle and a style with no Background setter.
					if (symbol.Background == null)
					{
						symbol.Background = pointSeries.SeriesBrush;
					}
					newBackground = symbol.Background;
				}
#if POLAR
				else
				{
					PolarPointSeriesBase polarSeries = item.PolarSeries as PolarPointSeriesBase;
					if (polarSeries != null)
					{
						PolarChartSymbol symbol = new PolarChartSymbol();
						symbol.Style = polarSeries.SymbolStyle;
						if (symbol.Background == null)
						{
							symbol.Background = polarSeries.SeriesBrush;
						}
						newBackground = symbol.Background;
					}
				}
#endif
			}
			// Null for a non-LegendItem value or a series of another kind.
			return newBackground;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}

/*
 * Works out the legend symbol border brush for point series. The series' SymbolStyle is applied to
 * a scratch symbol, and the series' SeriesBrush is used when the style sets no BorderBrush.
 * Cartesian point series are tried before polar ones.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace Mindscape.SilverlightElements.Charting
{
	public class LegendItemToChartSymbolBorderBrushConverter : IValueConverter
	{

		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			LegendItem item = value as LegendItem;
			Brush newBorder = null;
			if (item != null)
			{
				// The polar branch runs only when DataSeries is not a PointSeriesBase.
				PointSeriesBase pointSeries = item.DataSeries as PointSeriesBase;
				if (pointSeries != null)
				{
					ChartSymbol symbol = new ChartSymbol();
					symbol.Style = pointSeries.SymbolStyle;
					// The fallback colour is the same SeriesBrush used for the symbol fill.
					if (symbol.BorderBrush == null)
					{
						symbol.BorderBrush = pointSeries.SeriesBrush;
					}
					newBorder = symbol.BorderBrush;
				}
#if POLAR
				else
				{
					PolarPointSeriesBase polarSeries = item.PolarSeries as PolarPointSeriesBase;
					if (polarSeries != null)
					{
						PolarChartSymbol symbol = new PolarChartSymbol();
						symbol.Style = polarSeries.SymbolStyle;
						if (symbol.BorderBrush == null)
						{
							symbol.BorderBrush = polarSeries.SeriesBrush;
						}
						newBorder = symbol.BorderBrush;
					}
				}
#endif
			}
			// Null for a non-LegendItem value or a series of another kind.
			return newBorder;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}

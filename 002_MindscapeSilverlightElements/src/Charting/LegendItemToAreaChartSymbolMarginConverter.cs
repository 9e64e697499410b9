/*
 * Gives the margin for the legend symbol of an area or radar series. The top and bottom margins
 * come from the series' symbol style, and the left and right are fixed at -1 and 1.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace Mindscape.SilverlightElements.Charting
{
	public class LegendItemToAreaChartSymbolMarginConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			LegendItem item = value as LegendItem;
			Thickness margin = new Thickness();
			if (item != null)
			{
				AreaSeries areaSeries = item.DataSeries as AreaSeries;
				if (areaSeries != null)
				{
					// A scratch symbol reads the Margin that SymbolStyle resolves to.
					ChartSymbol symbol = new ChartSymbol();
					symbol.Style = areaSeries.SymbolStyle;
					// Example: a style margin of 0,2,0,2 becomes -1,2,1,2, moving the symbol one
					// pixel to the left.
					margin = new Thickness(-1, symbol.Margin.Top, 1, symbol.Margin.Bottom);
				}
#if POLAR
				else
				{
					RadarSeries radarSeries = item.PolarSeries as RadarSeries;
					if (radarSeries != null)
					{
						PolarChartSymbol polarSymbol = new PolarChartSymbol();
						polarSymbol.Style = radarSeries.SymbolStyle;
						margin = new Thickness(-1, polarSymbol.Margin.Top, 1, polarSymbol.Margin.Bottom);
					}
				}
#endif
			}
			// An all-zero Thickness when no area or radar series applies.
			return margin;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}

/*
 * Maps an Orientation to one of two configurable Visibility values, so an element can show for one
 * orientation and hide for the other.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace Mindscape.SilverlightElements.Charting
{
	public class OrientationToVisibilityConverter : IValueConverter
	{
		#region public Visibility VerticalVisibility
		public Visibility VerticalVisibility { get; set; }
		#endregion


		#region public Visibility HorizontalVisibility
		public Visibility HorizontalVisibility { get; set; }
		#endregion


		/// <summary>
		/// Defaults: visible when vertical, collapsed when horizontal.
		/// </summary>
		public OrientationToVisibilityConverter()
		{
			VerticalVisibility = Visibility.Visible;
			HorizontalVisibility = Visibility.Collapsed;
		}


		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unboxing fails with an exception if the value is null or not an Orientation.
			Orientation orientation = (Orientation)value;
			// Any value other than Horizontal gets VerticalVisibility.
			return (orientation == Orientation.Horizontal) ? HorizontalVisibility : VerticalVisibility;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
		#endregion
	}
}

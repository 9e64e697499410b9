/*
 * Builds a radial gradient brush for one pie or doughnut slice. The gradient is sized and placed
 * in the slice's own coordinates, so it lines up with the whole circle even when the slice is
 * exploded outwards. The stops come from GradientStops for a full pie, or from
 * DoughnutGradientStops when DoughnutScale is not 1. Their offsets are squeezed toward the outer
 * edge by how far the gradient center sits from the slice's CenterPoint.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows;
using System.Windows.Data;
using System.Security.Cryptography;

namespace Mindscape.SilverlightElements.Charting
{
	public class PieSliceToRadialGradientBrushConverter : IValueConverter
	{
		#region public ObservableCollection<GradientStop> GradientStops
		/// <summary>
		/// Both collections are get-only and are filled with stops, for example from XAML; Convert
		/// reads them but never changes them.
		/// </summary>
		private ObservableCollection<GradientStop> _gradientStops = new ObservableCollection<GradientStop>();
		public ObservableCollection<GradientStop> GradientStops
		{
			get { return _gradientStops; }
		}

		private ObservableCollection<GradientStop> _doughnutGradientStops = new ObservableCollection<GradientStop>();
		public ObservableCollection<GradientStop> DoughnutGradientStops
		{
			get { return _doughnutGradientStops; }
		}
		#endregion

		#region public Point GradientCenter
		/// <summary>
		/// A position given as a fraction of the circle's diameter; the default 0.5,0.5 is the
		/// circle's center.
		/// </summary>
		public Point GradientCenter { get; set; }
		#endregion


		public PieSliceToRadialGradientBrushConverter()
		{
			GradientCenter = new Point(0.5, 0.5);
		}


		#region IValueConverter implementation
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			PieSlice slice = value as PieSlice;
			RadialGradientBrush brush = new RadialGradientBrush();

			// The guard prevents division by zero below; when it fails, a brush with no stops is
			// returned.
			if (slice != null && slice.Radius != 0
				&& slice.Width != 0 && slice.Height != 0)
			{
				double startAngle = slice.StartAngle;
				double endAngle = slice.EndAngle;
				double sweepAngle = endAngle - startAngle;
				// And the exploded offsets
				double deltaX = slice.ExplodedDistance * Math.Cos(startAngle + sweepAngle / 2);
				double deltaY = slice.ExplodedDistance * Math.Sin(startAngle + sweepAngle / 2);

				// Calculate actual gradient center point (in pixel offsets)
				double offsetX = slice.Width / 2f - slice.Radius
					+ slice.Diameter * GradientCenter.X + deltaX;
				double offsetY = slice.Height / 2f - slice.Radius
					+ slice.Diameter * GradientCenter.Y + deltaY;
				// Use offsets to calculate percentage offset from our slice width
				// for use in GradientBrush's RadialOrigin property
				double radialOriginX = offsetX / slice.Width;
				double radialOriginY = offsetY / slice.Height;
				Point radialOrigin = new Point(radialOriginX, radialOriginY);
				// Calculate the percentage radial value of the gradient as it represents
				// the Radius amount of the width and height of the slice
				double radialRadiusX = slice.Radius / slice.Width;
				double radialRadiusY = slice.Radius / slice.Height;
				// Set properties required to form gradient
				brush.Center = radialOrigin;
				brush.GradientOrigin = radialOrigin;
				brush.RadiusX = radialRadiusX;
				brush.RadiusY = radialRadiusY;
				// Calculate the center percentage of our circular gradient in order to re-stack 
				// the gradient stops in order to form a gradient fill that is consistant regardless
				// of where the slice is translated to via exploding the pie or donut slice,
				double centerPointPercentage = Math.Sqrt(GeometryUtils.DistanceMagnitude(
					new Point(offsetX, offsetY), slice.CenterPoint)) / slice.Radius;
				double centerPointInvertPercentage = 1 - centerPointPercentage;
				// An exact comparison: any DoughnutScale other than 1 uses the doughnut stops.
				foreach (GradientStop originalStop in
					(slice.DoughnutScale == 1) ? _gradientStops : _doughnutGradientStops)
				{
					// Theory: the offset must be scaled between the start value and end value
					double offset = (originalStop.Offset * centerPointInvertPercentage)
						+ centerPointPercentage;
					// New stops are created so the converter's own collections are left unchanged.
					GradientStop newStop = new GradientStop() { Offset = offset, Color = originalStop.Color };
					brush.GradientStops.Add(newStop);
				}
			}
			return brush;
		}

		/// <summary>
		/// One-way only; converting back throws.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
		#endregion
	}
}

/*
 * Lays out its children in a single row or a single column and gives each child an equal share of
 * the panel's width or height, rounded to whole pixels. Measure and arrange split the length with
 * the same running-total rounding, so each child is measured in the slot it later receives.
 * Orientation chooses the axis. Measure reports the height of the tallest child in a row, or the
 * width of the widest child in a column.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
	public class UniformGrid : Panel
	{
	    #region public Orientation Orientation
	    /// <summary>
	    /// Gets or sets the orientation of the grid, that is whether the rows or columns alternate.
	    /// </summary>
	    public Orientation Orientation
	    {
	        get
	        {
	            return (Orientation)GetValue(OrientationProperty);
	        }
	        set
	        {
	            SetValue(OrientationProperty, value);
	        }
	    }
	    /// <summary>
	    /// Defaults to Horizontal, so the children form one row unless this is set.
	    /// </summary>
	    public static readonly DependencyProperty OrientationProperty = DependencyProperty
	        .Register("Orientation", typeof(Orientation), typeof(UniformGrid),
	            new PropertyMetadata(Orientation.Horizontal));
	    #endregion

		#region protected override Size MeasureOverride(Size constraint)
		protected override Size MeasureOverride(Size constraint)
		{
			var childrenCount = Children.Count;

			if (constraint.Width == Double.NaN)
				constraint.Width = Double.PositiveInfinity;
                
			if (constraint.Height == Double.NaN)
				constraint.Height = Double.PositiveInfinity;

			if (Orientation == Orientation.Horizontal)
			{
				var maxColumnHeight = 0d;
				var entryWidth = constraint.Width / childrenCount;

				var totalColumnWidth = 0d;
				var i = 1;

				foreach (UIElement child in Children)
				{
					// Each width is the distance from this slot's ideal right edge to the sum of
					// the earlier rounded widths, so rounding never drifts and the widths add up
					// to the full width: 100 across 3 children gives 33, then round(66.67 - 33) =
					// 34, then 100 - 67 = 33.
					var columnWidth = Math.Round(entryWidth*i - totalColumnWidth);
					totalColumnWidth += columnWidth;
					i++;
					
					child.Measure(
						new Size(
							columnWidth.Equals(Double.NaN) ? Double.PositiveInfinity : columnWidth, 
							constraint.Height
                         )
                     );

					maxColumnHeight = Math.Max(maxColumnHeight, child.DesiredSize.Height);
				}

				// An unbounded width is reported as 0, so the row asks for no width of its own and
				// takes the height of its tallest child.
				return new Size(
					constraint.Width.Equals(Double.PositiveInfinity) ? 0 : constraint.Width,
					maxColumnHeight
                );
			}
			else
			{
				var maxRowWidth = 0d;
				var entryHeight = constraint.Height / childrenCount;

				var totalRowHeight = 0d;
				var i = 1;

				foreach (UIElement child in Children)
				{
					// Uses the same running-total rounding as the horizontal branch, applied to
					// height, so the row heights add up to the full height.
					var rowHeight = Math.Round(entryHeight * i - totalRowHeight);
					totalRowHeight += rowHeight;
					i++;

					child.Measure(
						new Size(
							constraint.Width,
							rowHeight.Equals(Double.NaN) ? Double.PositiveInfinity : rowHeight
                        )
                    );
					maxRowWidth = Math.Max(maxRowWidth, child.DesiredSize.Width);
				}

				// Reports the width of the widest child and passes the height constraint back,
				// reporting an unbounded height as 0 as the row does with width.
				return new Size(
					maxRowWidth,
					constraint.Height.Equals(Double.PositiveInfinity) ? 0 : constraint.Height
				);
			}
		}
        #endregion

		#region protected override Size ArrangeOverride(Size arrangeSize)
		protected override Size ArrangeOverride(Size arrangeSize)
		{
			var childrenCount = Children.Count;
			var columnPos = 1;

			if (Orientation == Orientation.Horizontal)
			{
				var childWidth = arrangeSize.Width / childrenCount;
				var totalColumnWidth = 0d;

				foreach (UIElement child in Children)
				{
					// Repeats the measure pass's rounding so each child is arranged at exactly the
					// width it was measured against; despite its name, nextRight holds the slot
					// width, not an edge.
					var nextRight = Math.Round(childWidth * columnPos - totalColumnWidth);
					columnPos++;

					// Rect takes x, y, width and height, so each slot starts where the earlier
					// slots end and spans the full height.
					Rect rect = new Rect(totalColumnWidth, 0, nextRight, arrangeSize.Height);

					child.Arrange(rect);
					totalColumnWidth += nextRight;
				}
			}
			else
			{
				var childHeight = arrangeSize.Height / childrenCount;
				var totalRowHeight = 0d;

				foreach (UIElement child in Children)
				{
					var nextBottom = Math.Round(childHeight * columnPos - totalRowHeight);
					columnPos++;

					Rect rect = new Rect(0, totalRowHeight, arrangeSize.Width, nextBottom);

					child.Arrange(rect);
					totalRowHeight += nextBottom;
				}
			}

		    return arrangeSize;
		}
		#endregion
    }
}

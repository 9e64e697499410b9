/*
 * Lays out children in row-major order in a grid of equal cells. The grid's Columns and Rows come
 * either from MaxColumns and MaxRows, or from how many DesiredChildWidth-by-DesiredChildHeight
 * cells fit in the last measured constraint. That constraint is cached in MeasureOverride so that
 * size changes and property setters can recompute the grid later. Measure and arrange share one
 * rounding scheme, so each child gets the same whole-pixel rectangle in both passes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
  public class FixedCellSizeGrid : Panel
  {
    private int _maxColumns;
    private int _maxRows;
    private int _columns;
    private int _rows;
    private double _childWidth;
    private double _childHeight;
    /// <summary>
    /// The constraint from the most recent MeasureOverride. It is reused when the grid is
    /// recomputed outside a layout pass.
    /// </summary>
    private Size _constraintCache;

    public FixedCellSizeGrid()
    {
      _rows = 1;
      _columns = 1;
      _maxRows = 1;
      _maxColumns = 1;
      _childHeight = double.NaN;
      _childWidth = double.NaN;

      SizeChanged += FixedCellSizeGrid_SizeChanged;
    }

    private void FixedCellSizeGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateRowsAndColumns();
    }

    private void UpdateRowsAndColumns()
    {
      UpdateRowsAndColumns(_constraintCache);
    }

    private void UpdateRowsAndColumns(Size size)
    {
      // With no desired width, the grid uses MaxColumns. Otherwise the count is the whole number
      // of cells that fit, clamped by the Columns setter to the range 1..MaxColumns. For example,
      // width 250 with desired width 60 gives (int)4.16 = 4 columns.
      Columns = DesiredChildWidth.Equals(double.NaN) ? MaxColumns : (int)(size.Width / DesiredChildWidth);
      Rows = DesiredChildHeight.Equals(double.NaN) ? MaxRows : (int)(size.Height / DesiredChildHeight);
    }

    public int MaxColumns
    {
      get
      {
        return _maxColumns;
      }

      set
      {
        if (value < 1)
        {
          value = 1;
        }

        if (_maxColumns != value)
        {
          _maxColumns = value;

          // Columns is lowered here before the recompute, so it never stays above the new maximum
          // even if the recompute leaves it unchanged.
          if (Columns > MaxColumns)
          {
            Columns = MaxColumns;
          }

          UpdateRowsAndColumns();
        }
      }
    }

    public int MaxRows
    {
      get
      {
        return _maxRows;
      }

      set
      {
        if (value < 1)
        {
          value = 1;
        }

        if (_maxRows != value)
        {
          _maxRows = value;

          if (Rows > MaxRows)
          {
            Rows = MaxRows;
          }

          UpdateRowsAndColumns();
        }
      }
    }

    public int Columns
    {
      get
      {
        return _columns;
      }

      // The value is clamped to 1..MaxColumns, so later divisions by Columns never divide by zero.
      private set
      {
        if (value < 1)
        {
          value = 1;
        }

        if (value > _maxColumns)
        {
          value = _maxColumns;
        }

        _columns = value;

        InvalidateMeasure();
        InvalidateArrange();
      }
    }

    public int Rows
    {
      get
      {
        return _rows;
      }

      private set
      {
        if (value < 1)
        {
          value = 1;
        }

        if (value > _maxRows)
        {
          value = _maxRows;
        }

        _rows = value;

        InvalidateMeasure();
        InvalidateArrange();
      }
    }

    public double DesiredChildWidth
    {
      get
      {
        return _childWidth;
      }

      set
      {
        _childWidth = value;
        UpdateRowsAndColumns();
      }
    }

    public double DesiredChildHeight
    {
      get
      {
        return _childHeight;
      }

      set
      {
        _childHeight = value;
        UpdateRowsAndColumns();
      }
    }

    protected override Size MeasureOverride(Size constraint)
    {
      _constraintCache = constraint;

      UpdateRowsAndColumns(constraint);

      if (constraint.Width == double.NaN)
      {
        constraint.Width = double.PositiveInfinity;
      }

      if (constraint.Height == double.NaN)
      {
        constraint.Height = double.PositiveInfinity;
      }

      double colWidth = constraint.Width / Columns;

      // With unbounded height, the cells are square, taking their height from the column width.
      double rowHeight = constraint.Height == double.PositiveInfinity ? colWidth : constraint.Height / Rows;

      if (!_childWidth.Equals(double.NaN))
      {
        colWidth = _childWidth;
      }

      if (!_childHeight.Equals(double.NaN))
      {
        rowHeight = _childHeight;
      }

      double x = 0;
      double y = 0;
      int col = 1;
      int row = 1;

      foreach (UIElement child in Children)
      {
        // Each cell's size is the rounded distance from the running edge to the next ideal edge,
        // so rounding error does not add up. For example, a column width of 33.3 gives cells of
        // 33, round(66.6-33)=34 and round(99.9-67)=33, for a total of 100.
        double xAmount = Math.Round((colWidth * col) - x);
        double yAmount = Math.Round((rowHeight * row) - y);

        x += xAmount;
        col++;
        // A NaN size, such as infinity minus infinity, is measured as unbounded instead.
        child.Measure(new Size(xAmount.Equals(double.NaN) ? double.PositiveInfinity : xAmount, yAmount.Equals(double.NaN) ? double.PositiveInfinity : yAmount));

        // Children beyond Columns wrap to a new row. Rows are not capped here, so extra children
        // continue past Rows.
        if (col > Columns)
        {
          col = 1;
          row++;
          y += yAmount;
          x = 0;
        }
      }

      // An unbounded cell size would make an infinite desired size, so that dimension reports 0
      // instead.
      if (colWidth.Equals(double.PositiveInfinity))
      {
        colWidth = 0;
      }

      if (rowHeight.Equals(double.PositiveInfinity))
      {
        rowHeight = 0;
      }

      return new Size(colWidth * Columns, rowHeight * Rows);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
      int col = 1;
      int row = 1;

      // The arrange pass divides the final size evenly unless an explicit child size overrides it.
      // It then uses the same edge-rounding as measure.
      double colWidth = arrangeSize.Width / Columns;
      double rowHeight = arrangeSize.Height / Rows;

      if (!_childWidth.Equals(double.NaN))
      {
        colWidth = _childWidth;
      }

      if (!_childHeight.Equals(double.NaN))
      {
        rowHeight = _childHeight;
      }

      double x = 0;
      double y = 0;

      foreach (UIElement child in Children)
      {
        double xAmount = Math.Round((colWidth * col) - x);
        double yAmount = Math.Round((rowHeight * row) - y);
        col++;

        Rect childRect = new Rect(x, y, xAmount, yAmount);
        child.Arrange(childRect);

        x += xAmount;

        if (col > Columns)
        {
          col = 1;
          row++;
          y += yAmount;
          x = 0;
        }
      }

      return arrangeSize;
    }
  }
}

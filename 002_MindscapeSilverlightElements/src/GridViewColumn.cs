/*
 * One column of a ListView: its header, how its cells show an item, and its width. Width raises
 * WidthChanged so rows can follow it; MinimumFitWidth is the widest content the ListView has
 * measured for the column, which a double-click on the resizer applies.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Mindscape.SilverlightElements
{
    public class GridViewColumn : DependencyObject
    {
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register("Width", typeof(double), typeof(GridViewColumn), new PropertyMetadata(100.0, OnWidthChanged));

        public event EventHandler WidthChanged;

        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        private static void OnWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EventHandler handler = ((GridViewColumn)d).WidthChanged;
            if (handler != null)
            {
                handler(d, EventArgs.Empty);
            }
        }

        public double MinimumFitWidth { get; set; }

        public object Header { get; set; }

        /// <summary>
        /// The template of the column's cells; when it is null, a cell shows the member that
        /// DisplayMemberBinding names.
        /// </summary>
        public DataTemplate CellTemplate { get; set; }

        public Binding DisplayMemberBinding { get; set; }
    }
}

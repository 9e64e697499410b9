/*
 * Base for list rows that expose a read-only hover flag, IsMouseOver, set on mouse enter and
 * cleared on mouse leave, and a Columns collection whose replacement is passed to the overridable
 * OnColumnsChanged.
 */
using System;
using System.Windows.Input;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    public abstract class ListViewItemBase : System.Windows.Controls.ListBoxItem
    {
        protected ListViewItemBase()
        {
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // Base handling runs first; the flag changes only here and in OnMouseLeave, through
            // the private setter.
            this.IsMouseOver = true;
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            this.IsMouseOver = false;
        }

        #region Columns
        public GridViewColumnCollection Columns
        {
            get { return (GridViewColumnCollection)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register(
                "Columns",
                typeof(GridViewColumnCollection),
                typeof(ListViewItemBase),
                new PropertyMetadata(new PropertyChangedCallback(OnColumnsChanged)));

        /// <summary>
        /// Static callback required by the property metadata; it forwards to the item whose Columns
        /// value changed.
        /// </summary>
        private static void OnColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ListViewItemBase)d).OnColumnsChanged();
        }

        /// <summary>
        /// Called only when Columns is set to a different collection, not when columns are added to
        /// or removed from the same one; it does nothing here, so derived rows override it.
        /// </summary>
        protected virtual void OnColumnsChanged()
        {
        }

        #endregion

        #region IsMouseOver
        public Boolean IsMouseOver
        {
            get { return (Boolean)GetValue(IsMouseOverProperty); }
            private set { SetValue(IsMouseOverProperty, value); }
        }

        public static readonly DependencyProperty IsMouseOverProperty =
            DependencyProperty.Register(
                "IsMouseOver",
                typeof( Boolean ),
                typeof(ListViewItemBase),
                new PropertyMetadata( false ));

        #endregion

    }
}

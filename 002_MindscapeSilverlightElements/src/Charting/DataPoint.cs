using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// A point drawn by a series. A click asks the series, through IsSelectedChangeRequested, to
    /// toggle its selection; the series applies the request under its selection mode. The pointer
    /// highlights the point while over it, when the point can highlight.
    /// </summary>
    public abstract class DataPoint : Control
    {
        private static readonly DependencyPropertyKey IsSelectedPropertyKey =
            DependencyProperty.RegisterReadOnly("IsSelected", typeof (bool), typeof (DataPoint), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the IsSelected dependency property
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = IsSelectedPropertyKey.DependencyProperty;

        /// <summary>
        /// Identifies the IsHighlighted dependency property
        /// </summary>
        public static readonly DependencyProperty IsHighlightedProperty =
            DependencyProperty.Register("IsHighlighted", typeof (bool), typeof (DataPoint), new PropertyMetadata(false));

        /// <summary>
        /// Occurs when the point is clicked, asking for the opposite of its selection state
        /// </summary>
        public event EventHandler<SelectionChangeRequestArgs> IsSelectedChangeRequested;

        /// <summary>
        /// Gets a value indicating whether the point is selected
        /// </summary>
        public bool IsSelected
        {
            get { return (bool) GetValue(IsSelectedProperty); }
        }

        internal void SetIsSelected(bool isSelected)
        {
            SetValue(IsSelectedPropertyKey, isSelected);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the point is highlighted
        /// </summary>
        public bool IsHighlighted
        {
            get { return (bool) GetValue(IsHighlightedProperty); }
            set { SetValue(IsHighlightedProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the pointer highlights the point
        /// </summary>
        public bool CanHighlight { get; set; }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (CanHighlight)
                IsHighlighted = true;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            IsHighlighted = false;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            EventHandler<SelectionChangeRequestArgs> handler = IsSelectedChangeRequested;
            if (handler != null) handler(this, new SelectionChangeRequestArgs(!IsSelected));
        }

        /// <summary>
        /// Provides data for the IsSelectedChangeRequested event.
        /// </summary>
        public class SelectionChangeRequestArgs : EventArgs
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="SelectionChangeRequestArgs"/> class.
            /// </summary>
            public SelectionChangeRequestArgs(bool requestedSelection)
            {
                RequestedSelection = requestedSelection;
            }

            /// <summary>
            /// Gets the selection state asked for
            /// </summary>
            public bool RequestedSelection { get; private set; }
        }
    }
}

/*
 * Turns a ListBox into a cover-flow strip: each item is wrapped in a CoverFlowItem container, and
 * RefreshUI places every container outward from the selected index, giving each an x offset, a
 * scale, a shear and a z-order. Selection changes, resizes, layout property changes and newly
 * prepared containers all lead back to RefreshUI. Reflection settings only resize the existing
 * containers through RepositionItems. An ItemContainerHelper holds the item-to-container and
 * index-to-container lookups that both methods use, so it must be told about every prepared
 * container and every change to Items. The Left and Right keys and a shared mouse wheel source
 * move SelectedIndex, which is clamped to the item range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Mindscape.SilverlightElements
{
    public class CoverFlow : ListBox, IMouseWheelObserver
    {

        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register("ItemHeight", typeof(double), typeof(CoverFlow), new PropertyMetadata(150.0));

        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register("ItemWidth", typeof(double), typeof(CoverFlow), new PropertyMetadata(180.0));

        public static readonly DependencyProperty MouseSelectionModeProperty =
            DependencyProperty.Register("MouseSelectionMode", typeof(CoverFlowMouseSelectionMode), typeof(CoverFlow), new PropertyMetadata(CoverFlowMouseSelectionMode.MousePressed));

        /// <summary>
        /// Right-hand items get this angle and left-hand items its negation. A value below -5 also
        /// reverses the stacking order in RefreshUI.
        /// </summary>
        public static readonly DependencyProperty ShearAngleProperty =
            DependencyProperty.Register("ShearAngle", typeof(double), typeof(CoverFlow), new PropertyMetadata(10.0, new PropertyChangedCallback(OnShearAngleChanged)));

        /// <summary>
        /// Gap from the centred item to its nearest neighbour on each side. ItemSeparation is the
        /// step between neighbours that are farther out.
        /// </summary>
        public static readonly DependencyProperty SelectedItemSeparationProperty =
            DependencyProperty.Register("SelectedItemSeparation", typeof(double), typeof(CoverFlow), new PropertyMetadata(200.0, new PropertyChangedCallback(OnSelectedItemSeparationChanged)));

        public static readonly DependencyProperty ItemSeparationProperty =
            DependencyProperty.Register("ItemSeparation", typeof(double), typeof(CoverFlow), new PropertyMetadata(120.0, new PropertyChangedCallback(OnItemSeparationChanged)));

        /// <summary>
        /// Scale applied to every unselected item. The selected item is always drawn at 1.0.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register("ScaleX", typeof(double), typeof(CoverFlow), new PropertyMetadata(0.75, new PropertyChangedCallback(OnScaleXChanged)));

        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register("ScaleY", typeof(double), typeof(CoverFlow), new PropertyMetadata(0.75, new PropertyChangedCallback(OnScaleYChanged)));

        /// <summary>
        /// Shares the ShowReflection callback, so a change resizes the existing containers but does
        /// not rerun RefreshUI.
        /// </summary>
        public static readonly DependencyProperty ReflectionScaleYProperty =
            DependencyProperty.Register("ReflectionScaleY", typeof(double), typeof(CoverFlow), new PropertyMetadata(0.6, new PropertyChangedCallback(OnShowReflectionChanged)));
       
        public static readonly DependencyProperty ShowReflectionProperty =
            DependencyProperty.Register("ShowReflection", typeof(bool), typeof(CoverFlow), new PropertyMetadata(true, new PropertyChangedCallback(OnShowReflectionChanged)));

        /// <summary>
        /// Has no change callback. It is handed to each container only in
        /// PrepareContainerForItemOverride, so a new brush reaches only containers prepared after
        /// the change.
        /// </summary>
        public static readonly DependencyProperty ReflectionBrushProperty =
            DependencyProperty.Register("ReflectionBrush", typeof(Brush), typeof(CoverFlow), new PropertyMetadata((PropertyChangedCallback)null));

        private ItemContainerHelper _itemContainerHelper;
        /// <summary>
        /// True only while RefreshUI's loop runs. A nested RefreshUI ends by clearing it, which
        /// stops the outer loop early.
        /// </summary>
        private bool _isAnimating;

        public CoverFlow()
        {
            this.DefaultStyleKey = typeof(CoverFlow);
            _itemContainerHelper = new ItemContainerHelper(this);
            // Positions depend on ActualWidth, so every resize recomputes them.
            this.SizeChanged += new SizeChangedEventHandler(CoverFlow_SizeChanged);
            this.SelectionChanged += new SelectionChangedEventHandler(CoverFlow_SelectionChanged);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(CoverFlow_MouseLeftButtonDown);
            // Registers with the shared wheel source. OnMouseWheel and the explicit MouseEnter and
            // MouseLeave events below form the observer contract.
            Mindscape.SilverlightElements.MouseWheel.Instance.AddObserver(this);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Both keys clamp to the item range. With SelectedIndex -1, Left selects 0. On an
            // empty list, Right yields Min(-1, 0) = -1.
            switch (e.Key)
            {
                case Key.Left:
                    this.SelectedIndex = Math.Max(0, this.SelectedIndex - 1);
                    break;
                case Key.Right:
                    this.SelectedIndex = Math.Min(this.Items.Count - 1, this.SelectedIndex + 1);
                    break;
            }
        }

        private void CoverFlow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking gives the control focus, so OnKeyDown then receives the arrow keys.
            this.Focus();
        }

        private void CoverFlow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshUI();
        }

        private void CoverFlow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshUI();
        }

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        public CoverFlowMouseSelectionMode MouseSelectionMode
        {
            get { return (CoverFlowMouseSelectionMode)GetValue(MouseSelectionModeProperty); }
            set { SetValue(MouseSelectionModeProperty, value); }
        }

        public double ShearAngle
        {
            get { return (double)GetValue(ShearAngleProperty); }
            set { SetValue(ShearAngleProperty, value); }
        }

        private static void OnShearAngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoverFlow)d).OnShearAngleChanged();
        }

        private void OnShearAngleChanged()
        {
            OnLayoutPropertyChanged();
        }

        public double SelectedItemSeparation
        {
            get { return (double)GetValue(SelectedItemSeparationProperty); }
            set { SetValue(SelectedItemSeparationProperty, value); }
        }

        private static void OnSelectedItemSeparationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoverFlow)d).OnSelectedItemSeparationChanged();
        }

        private void OnSelectedItemSeparationChanged()
        {
            OnLayoutPropertyChanged();
        }


        public double ItemSeparation
        {
            get { return (double)GetValue(ItemSeparationProperty); }
            set { SetValue(ItemSeparationProperty, value); }
        }

        private static void OnItemSeparationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoverFlow)d).OnItemSeparationChanged();
        }

        private void OnItemSeparationChanged()
        {
            OnLayoutPropertyChanged();
        }

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        private static void OnScaleXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoverFlow)d).OnScaleXChanged();
        }

        private void OnScaleXChanged()
        {
            OnLayoutPropertyChanged();
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        private static void OnScaleYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoverFlow)d).OnScaleYChanged();
        }

        private void OnScaleYChanged()
        {
            OnLayoutPropertyChanged();
        }

        public double ReflectionScaleY
        {
            get { return (double)GetValue(ReflectionScaleYProperty); }
            set { SetValue(ReflectionScaleYProperty, value); }
        }

        public bool ShowReflection
        {
            get { return (bool)GetValue(ShowReflectionProperty); }
            set { SetValue(ShowReflectionProperty, value); }
        }

        private static void OnShowReflectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoverFlow)d).OnShowReflectionChanged();
        }

        private void OnShowReflectionChanged()
        {
            RepositionItems();
        }

        public Brush ReflectionBrush
        {
            get { return (Brush)GetValue(ReflectionBrushProperty); }
            set { SetValue(ReflectionBrushProperty, value); }
        }

        /// <summary>
        /// Containers are resized first, then positions are recomputed from the new values.
        /// </summary>
        private void OnLayoutPropertyChanged()
        {
            RepositionItems();
            RefreshUI();
        }

        private void RepositionItems()
        {
            foreach (var item in Items)
            {
                // A lookup that throws KeyNotFoundException is swallowed, so the remaining items
                // are still resized. Items with no CoverFlowItem container give null and are
                // skipped.
                try
                {
                    var containerItem = _itemContainerHelper.ContainerFromItem(item) as CoverFlowItem;
                    if (containerItem != null)
                    {

                        containerItem.SetItemHeightWidth(ItemWidth, ItemHeight, ShowReflection, ReflectionScaleY);
                    }

                }
                catch (KeyNotFoundException) { }
            }
        }

        internal void RefreshUI()
        {
            _isAnimating = false;
            // With the default positive ShearAngle, multiplier is -1, so left items get z = i and
            // right items get z = -i, and covers nearer the selection draw over farther ones. A
            // ShearAngle below -5 flips the sign, which brings the farther covers to the front.
            int multiplier = (ShearAngle < -5) ? 1 : -1;
            int itemCount = this.Items.Count;
            // Assigning SelectedIndex raises SelectionChanged, whose handler runs RefreshUI again
            // before this call goes on with index 0. An empty list leaves the index at -1, and the
            // loop below does nothing.
            if (this.SelectedIndex == -1 && Items.Count > 0)
                this.SelectedIndex = 0;
            int selectedIndex = this.SelectedIndex;
            // Left edge that centres the selected item. For example, ActualWidth 800 and ItemWidth
            // 180 give middleX = 310.
            double middleX = (this.ActualWidth - ItemWidth) / 2.0;
            // The loop also tests this flag. If anything run during the loop calls RefreshUI
            // again, that nested call's final reset to false stops this pass from going on with
            // older values.
            _isAnimating = true;
            for (int i = 0; i < itemCount && _isAnimating; i++)
            {
                // Not every index may have a container yet. Missing ones are skipped, and each
                // container prepared later queues its own RefreshUI.
                CoverFlowItem item = _itemContainerHelper.ContainerFromIndex(i) as CoverFlowItem;
                if (item != null)
                {

                    if (i < selectedIndex)
                    {
                        item.SetZIndex(i * -multiplier);
                        // delta counts the covers between this one and the selected one. With the
                        // defaults and middleX 310, index selected-1 has delta 0 and x = 310 - 200
                        // = 110, and index selected-2 has x = 310 - (200 + 120) = -10.
                        int delta = selectedIndex - 1 - i;
                        double x = middleX - (SelectedItemSeparation + delta * ItemSeparation);
                        item.MoveTo(ScaleX, ScaleY, -ShearAngle, x, ItemWidth);
                    }
                    else if (i > selectedIndex)
                    {

                        item.SetZIndex(i * multiplier);
                        // Mirror of the left side: index selected+1 sits at 310 + 200 = 510 and
                        // index selected+2 at 630.
                        int delta = i - selectedIndex - 1;
                        double x = middleX + (SelectedItemSeparation + delta * ItemSeparation);
                        item.MoveTo(ScaleX, ScaleY, ShearAngle, x, ItemWidth);
                    }
                    else
                    {
                        // itemCount + 1 is larger than any z a side item can get (at most
                        // itemCount - 1), so the selected cover is always on top.
                        item.SetZIndex(itemCount + 1);
                        item.MoveTo(1.0, 1.0, 0.0, middleX, ItemWidth);
                    }
                }

            }
            _isAnimating = false;

        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new CoverFlowItem();
        }

        /// <summary>
        /// Items that are already a CoverFlowItem are used directly and get no new container.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is CoverFlowItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            // The cast holds because the two container overrides only create or accept
            // CoverFlowItem.
            CoverFlowItem cfItem = (CoverFlowItem)element;            
            cfItem.SetItemHeightWidth(ItemWidth, ItemHeight, ShowReflection, ReflectionScaleY);
            cfItem.ReflectionOverlayBrush = this.ReflectionBrush;
            // Registration lets RepositionItems and RefreshUI find this container.
            _itemContainerHelper.RegisterContainer(element, item);
            // Queued on the dispatcher, so it runs after this call returns. Containers prepared in
            // the same pass are registered by then, and each of them queues one refresh.
            Dispatcher.BeginInvoke(new Action(this.RefreshUI));
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // Every collection change is passed to the helper, so its lookups follow Items.
            _itemContainerHelper.OnItemsControlItemsChanged(e);
        }

        public void OnMouseWheel(MouseWheelEventArgs e)
        {
            // The wheel delta, cast to int, is added as a whole number of items and then clamped.
            // For example, from index 3 with delta 2 in a five-item list, the result is Min(5, 4)
            // = 4. Max runs before Min, so an empty list yields -1.
            this.SelectedIndex = Math.Min(Math.Max(0, this.SelectedIndex + (int)e.Delta), this.Items.Count - 1);
        }

        /// <summary>
        /// These explicit events forward subscriptions to the control's own MouseEnter and
        /// MouseLeave, so handlers attached through the observer interface are raised by this
        /// control.
        /// </summary>
        event MouseEventHandler IMouseWheelObserver.MouseEnter
        {
            add { this.MouseEnter += value; }
            remove { this.MouseEnter -= value; }
        }

        event MouseEventHandler IMouseWheelObserver.MouseLeave
        {
            add { this.MouseLeave += value; }
            remove { this.MouseLeave -= value; }
        }
    }
}

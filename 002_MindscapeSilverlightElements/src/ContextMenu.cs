/*
 * Shows a list of menu items and separators inside a templated popup and closes it when the user
 * clicks outside the menu or on an item. When the popup opens with a PlacementTarget set, its
 * child is moved into a new Canvas. Four transparent click-catching canvases around the menu set
 * IsOpen to false. When the popup closes, the original child is put back. Item and separator
 * styles flow from this control to its items when items are added and whenever either style
 * changes. Setting IsOpen to false collapses every submenu.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// DefaultStyleKey points at this type so the control's default template is used; that template
    /// must supply a Popup named PART_Popup for the open and close handling to work.
    /// </summary>
    public class ContextMenu : ItemsControl
    {
        #region Fields
        public static readonly DependencyProperty SeparatorStyleProperty =
                    DependencyProperty.Register("SeparatorStyle", typeof(Style), typeof(ContextMenu), new PropertyMetadata(OnSeparatorStyleChanged));

        public static readonly DependencyProperty ItemStyleProperty =
                    DependencyProperty.Register("ItemStyle", typeof(Style), typeof(ContextMenu), new PropertyMetadata(OnItemStyleChanged));

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(ContextMenu), new PropertyMetadata(OnIsOpenChanged));

        public static readonly DependencyProperty PlacementTargetProperty =
            DependencyProperty.Register("PlacementTarget", typeof(UIElement), typeof(ContextMenu), new PropertyMetadata(OnPlacementTargetChanged));

        /// <summary>
        /// Both fields are set only through the template and the popup's events; _popupElement
        /// holds the popup's own child while it sits inside the wrapper canvas.
        /// </summary>
        private Popup _popup;
        private UIElement _popupElement;
        #endregion

        #region Constructors
        public ContextMenu()
        {
            this.DefaultStyleKey = typeof(ContextMenu);

			LicensingUtils.NotifyTrialVersion();
        }
        #endregion

        #region Overrides
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // A template without PART_Popup leaves _popup null, so no outside-click handling is
            // wired up.
            _popup = GetTemplateChild("PART_Popup") as Popup;

            if (_popup != null)
            {
                _popup.Opened += new EventHandler(Popup_Opened);
                _popup.Closed += new EventHandler(Popup_Closed);
            }
        }

        void Popup_Closed(object sender, EventArgs e)
        {
            // The handler acts only when a PlacementTarget exists and Popup_Opened has already
            // saved an element to restore.
            if (this.PlacementTarget != null && _popupElement != null)
            {
                Canvas parent = _popup.Child as Canvas;
                UIElement child = null;

                // A count of 5 identifies the wrapper built in Popup_Opened: four click canvases
                // plus the menu element.
                if (parent != null && parent.Children.Count == 5)
                {
                    foreach (UIElement element in parent.Children)
                    {
                        Canvas canvas = element as Canvas;

                        if (canvas != null)
                        {
                            // Removing with a new delegate works because delegate equality
                            // compares the target and the method.
                            canvas.MouseLeftButtonDown -= new MouseButtonEventHandler(Canvas_MouseLeftButtonDown);
                        }
                        else
                        {
                            child = element;
                        }
                    }

                    // The one child that is not a Canvas is the original popup content; it is
                    // detached from the wrapper before it becomes the popup child again, since an
                    // element can have only one parent.
                    if (child != null)
                    {
                        parent.Children.Remove(child);
                        _popup.Child = child;
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when PlacementTarget is set; otherwise the popup keeps its child unchanged and
        /// outside clicks do not close it.
        /// </summary>
        void Popup_Opened(object sender, EventArgs e)
        {
            if (this.PlacementTarget != null)
            {
                _popupElement = _popup.Child;

                Canvas canvas = new Canvas();
                // Alpha 0 keeps the canvases invisible, but a non-null background still makes them
                // receive mouse clicks, which a null background would not.
                Brush brush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

                canvas.Background = brush;

                Canvas topCanvas = new Canvas() { Background = brush };
                Canvas leftCanvas = new Canvas() { Background = brush };
                Canvas rightCanvas = new Canvas() { Background = brush };
                Canvas bottomCanvas = new Canvas() { Background = brush };

                topCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(Canvas_MouseLeftButtonDown);
                leftCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(Canvas_MouseLeftButtonDown);
                rightCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(Canvas_MouseLeftButtonDown);
                bottomCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(Canvas_MouseLeftButtonDown);

                var renderSize = this.PlacementTarget.RenderSize;
                double renderWidth = renderSize.Width;
                // renderHeight is the target height minus the popup height; for a target 30 high
                // and a popup 100 high it is -70.
                double renderHeight = this.PlacementTarget.RenderSize.Height - _popup.ActualHeight;

                topCanvas.Height = 10000;
                topCanvas.Width = renderWidth;
                // With renderHeight -70, Top is -9930, so the 10000-high top canvas spans y from
                // -9930 to 70.
                Canvas.SetTop(topCanvas, -10000 - renderHeight);

                leftCanvas.Width = 10000;
                leftCanvas.Height = 10000;
                Canvas.SetLeft(leftCanvas, -10000);
                // This puts a 10000 square to the left of x = 0, running vertically from -5000 to
                // 5000.
                Canvas.SetTop(leftCanvas, -5000);

                rightCanvas.Width = 10000;
                rightCanvas.Height = 10000;
                // The right canvas starts where the target's width ends and covers the same
                // vertical band as the left canvas.
                Canvas.SetLeft(rightCanvas, renderWidth);
                Canvas.SetTop(rightCanvas, -5000);

                // No position is set, so the bottom canvas sits at the wrapper origin.
                bottomCanvas.Width = renderWidth;
                bottomCanvas.Height = 10000;

                // The wrapper replaces the popup child before the menu element is added to it,
                // because _popupElement must first be released by the popup.
                _popup.Child = canvas;

                canvas.Children.Add(topCanvas);
                canvas.Children.Add(leftCanvas);
                canvas.Children.Add(bottomCanvas);
                canvas.Children.Add(rightCanvas);

                // The menu element is added last, so it draws above the click canvases and
                // receives clicks itself.
                canvas.Children.Add(_popupElement);
            }
        }

        void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IsOpen = false;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e) {
            base.OnItemsChanged(e);

            // Only added items are styled and wired; removed items keep their handlers.
            if (e.NewItems != null) {
                foreach (object item in e.NewItems) {
                    if (item is MenuItem) {
                        MenuItem menuItem = item as MenuItem;

                        menuItem.Style = this.ItemStyle;
                        menuItem.SeparatorStyle = this.SeparatorStyle;

                        // The role depends on the item's children at the moment it is added;
                        // ItemStyle's change handler later refreshes it.
                        if (menuItem.Items.Count > 0) {
                            menuItem.Role = MenuItemRole.SubmenuHeader;
                        }
                        else {
                            menuItem.Role = MenuItemRole.SubmenuItem;
                        }

                        AttachEventHandlers(menuItem);
                    }
                    else if (item is Separator) {
                        Separator separator = item as Separator;

                        separator.Style = this.SeparatorStyle;
                    }
                }
            }
        }

        /// <summary>
        /// Only MouseEnter is removed; ChildClick stays attached.
        /// </summary>
        private void RemoveEventHandlers(MenuItem item)
        {
            item.MouseEnter -= new MouseEventHandler(MenuItem_MouseEnter);
        }

        private void AttachEventHandlers(MenuItem item)
        {
            item.MouseEnter += new MouseEventHandler(MenuItem_MouseEnter);
            item.ChildClick += new RoutedEventHandler(Item_ChildClick);
        }

        private void Item_ChildClick(object sender, RoutedEventArgs e)
        {
            this.IsOpen = false;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Collapses the submenu of every direct MenuItem; separators and other items are skipped.
        /// </summary>
        private void CloseAll()
        {
            foreach (MenuItem item in MenuItems)
            {
                MenuItem.CloseSubmenu(item);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Hovering one item collapses every sibling submenu, so at most the hovered item's submenu
        /// stays open.
        /// </summary>
        void MenuItem_MouseEnter(object sender, MouseEventArgs e)
        {
            foreach (MenuItem item in MenuItems)
            {
                if (item != sender)
                {
                    MenuItem.CloseSubmenu(item);
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Builds a new list on each read, holding only the MenuItem entries of Items in their
        /// order.
        /// </summary>
        private IList<MenuItem> MenuItems
        {
            get
            {
                IList<MenuItem> items = new List<MenuItem>();

                foreach (object item in this.Items)
                {
                    if (item is MenuItem)
                    {
                        items.Add(item as MenuItem);
                    }
                }

                return items;
            }
        }

        public Style SeparatorStyle
        {
            get { return (Style)GetValue(SeparatorStyleProperty); }
            set { SetValue(SeparatorStyleProperty, value); }
        }

        private static void OnSeparatorStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ContextMenu)d).OnSeparatorStyleChanged();
        }

        /// <summary>
        /// Items that are MenuItems get the separator style for their own submenu separators; plain
        /// Separators get it as their Style.
        /// </summary>
        private void OnSeparatorStyleChanged()
        {
            foreach (object item in this.Items)
            {
                if (item is MenuItem)
                {
                    (item as MenuItem).SeparatorStyle = this.SeparatorStyle;
                }
                else if (item is Separator)
                {
                    (item as Separator).Style = this.SeparatorStyle;
                }
            }
        }

        public Style ItemStyle
        {
            get { return (Style)GetValue(ItemStyleProperty); }
            set { SetValue(ItemStyleProperty, value); }
        }

        private static void OnItemStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ContextMenu)d).OnItemStyleChanged();
        }

        /// <summary>
        /// Reapplies both styles and recomputes each item's role, so roles also follow submenu
        /// items added since the item was inserted.
        /// </summary>
        private void OnItemStyleChanged()
        {
            foreach (object item in this.Items)
            {
                if (item is MenuItem)
                {
                    MenuItem menuItem = item as MenuItem;

                    menuItem.Style = this.ItemStyle;
                    menuItem.SeparatorStyle = this.SeparatorStyle;

                    if (menuItem.Items.Count > 0)
                    {
                        menuItem.Role = MenuItemRole.SubmenuHeader;
                    }
                    else
                    {
                        menuItem.Role = MenuItemRole.SubmenuItem;
                    }

                    // Removing MouseEnter first keeps that handler from being attached twice when
                    // ItemStyle changes more than once.
                    RemoveEventHandlers(menuItem);
                    AttachEventHandlers(menuItem);
                }
            }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ContextMenu)d).OnIsOpenChanged();
        }

        /// <summary>
        /// Opening does nothing here; closing collapses all submenus so the next opening starts
        /// with none expanded.
        /// </summary>
        private void OnIsOpenChanged()
        {
            if (this.IsOpen == false)
            {
                CloseAll();
            }
        }

        /// <summary>
        /// When null, Popup_Opened and Popup_Closed skip the wrapper canvases entirely.
        /// </summary>
        public UIElement PlacementTarget
        {
            get { return (UIElement)GetValue(PlacementTargetProperty); }
            set { SetValue(PlacementTargetProperty, value); }
        }

        private static void OnPlacementTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ContextMenu)d).OnPlacementTargetChanged();
        }

        private void OnPlacementTargetChanged()
        {
        }
        #endregion
    }
}

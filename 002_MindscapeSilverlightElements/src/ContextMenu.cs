/*
 * Shows a list of menu items and separators inside a templated popup and closes it when the user
 * clicks outside the menu or on an item. When the popup opens with a PlacementTarget set, a press
 * elsewhere in the window sets IsOpen to false while the popup stays open. Item and separator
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
        /// Both fields are set only through the template and the popup's events; _window is the
        /// window whose presses close the menu while the popup is open.
        /// </summary>
        private Popup _popup;
        private Window _window;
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
            // Acts only when Popup_Opened has hooked a window.
            if (_window != null)
            {
                _window.PreviewMouseLeftButtonDown -= Window_PreviewMouseLeftButtonDown;
            }
        }

        /// <summary>
        /// Runs only when PlacementTarget is set; otherwise outside clicks do not close the menu.
        /// A WPF popup is a window sized to its child, so no click catcher put into it could reach
        /// past the menu: the window the menu is in takes the presses outside it.
        /// </summary>
        void Popup_Opened(object sender, EventArgs e)
        {
            if (this.PlacementTarget != null)
            {
                _window = Window.GetWindow(this);
                _window.PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
            }
        }

        /// <summary>
        /// The menu's drop-down counts as under the mouse through the popup; a press anywhere else
        /// in the window closes the menu.
        /// </summary>
        void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsMouseOver)
            {
                IsOpen = false;
            }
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
        /// Removes both the MouseEnter and the ChildClick handlers.
        /// </summary>
        private void RemoveEventHandlers(MenuItem item)
        {
            item.MouseEnter -= new MouseEventHandler(MenuItem_MouseEnter);
            item.ChildClick -= new RoutedEventHandler(Item_ChildClick);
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

                    // Removing the handlers first keeps them from being attached twice when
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
        /// When null, Popup_Opened hooks no window, so outside clicks leave the menu open.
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

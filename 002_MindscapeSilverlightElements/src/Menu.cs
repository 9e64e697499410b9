/*
 * Hosts menu items and wires up each item that is a MenuItem when it is added. The item gets the
 * shared item style and the menu subscribes to its mouse-down, submenu-opened and child-click
 * events; when the item is removed, the menu unsubscribes. When one item's submenu opens, its
 * siblings' submenus close. A child click, loss of focus or a mouse-down on the menu itself closes
 * every submenu through CloseAll.
 */
namespace Mindscape.SilverlightElements
{
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public class Menu : ItemsControl
    {
        public Menu()
        {
            // Makes the control use the theme style keyed by this type as its default style.
            DefaultStyleKey = typeof(Menu);
            LicensingUtils.NotifyTrialVersion();
        }

        public static readonly DependencyProperty MenuItemStyleProperty = 
            DependencyProperty.Register("MenuItemStyle", typeof(Style), typeof(Menu), new PropertyMetadata(OnMenuItemStyleChanged));

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            // Only MenuItem instances are styled and wired; other item objects pass through
            // untouched. Any style an added item already had is overwritten by MenuItemStyle.
            if (e.NewItems != null)
            {
                foreach (MenuItem menuItem in e.NewItems.OfType<MenuItem>())
                {
                    menuItem.Style = MenuItemStyle;

                    AttachEventHandlers(menuItem);
                }
            }

            // Unsubscribing removed items stops the menu from reacting to items it no longer
            // holds.
            if (e.OldItems != null)
            {
                foreach (MenuItem menuItem in e.OldItems.OfType<MenuItem>())
                {
                    RemoveEventHandlers(menuItem);
                }
            }
        }

        private void RemoveEventHandlers(MenuItem item)
        {
            item.MouseLeftButtonDown -= MenuItem_MouseLeftButtonDown;
            item.SubmenuOpened -= MenuItem_SubmenuOpened;
            item.ChildClick -= MenuItem_ChildClick;
        }

        private void AttachEventHandlers(MenuItem item)
        {
            item.MouseLeftButtonDown += MenuItem_MouseLeftButtonDown;
            item.SubmenuOpened += MenuItem_SubmenuOpened;
            item.ChildClick += MenuItem_ChildClick;
        }

        private void MenuItem_ChildClick(object sender, RoutedEventArgs e)
        {
            CloseAll();
        }

        private void MenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            foreach (MenuItem menuItem in Items.OfType<MenuItem>())
            {
                // The item that raised the event is skipped so its newly opened submenu stays
                // open.
                if (menuItem != sender)
                {
                    MenuItem.CloseSubmenu(menuItem);
                }
            }
        }

        private void MenuItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With the menu focused, a later click elsewhere raises OnLostFocus, which closes all
            // submenus.
            Focus();
            e.Handled = true;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);

            CloseAll();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            CloseAll();
        }

        internal void CloseAll()
        {
            foreach (MenuItem menuItem in Items.OfType<MenuItem>())
            {
                MenuItem.CloseSubmenu(menuItem);
            }
        }

        public Style MenuItemStyle
        {
            get { return (Style)GetValue(MenuItemStyleProperty); }
            set { SetValue(MenuItemStyleProperty, value); }
        }

        private static void OnMenuItemStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Menu)d).OnMenuItemStyleChanged();
        }

        /// <summary>
        /// Reapplies the style to MenuItems already in Items; items added later receive it in
        /// OnItemsChanged.
        /// </summary>
        private void OnMenuItemStyleChanged()
        {
            foreach (var item in Items)
            {
                var menuItem = item as MenuItem;
                if (menuItem != null)
                {
                    menuItem.Style = MenuItemStyle;
                }
            }
        }
    }
}

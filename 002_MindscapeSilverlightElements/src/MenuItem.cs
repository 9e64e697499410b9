/*
 * Implements a menu entry whose look and behaviour follow one of four roles, chosen by whether it
 * has child items and whether it sits inside a Popup. OnItemsChanged sets the role of the item and
 * of each new child, and the Role setter swaps in the matching template. A top-level header then
 * hooks its PART_Popup so that, while the popup is open, a press elsewhere in the window closes
 * the submenu. Mouse handlers highlight, open and close submenus, toggle checking on leaf items
 * and raise Click. A submenu leaf that does not stay open raises ChildClick, which each parent
 * forwards upward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Children are tracked through Items: each child MenuItem gets a role, this item's Style and a
    /// pair of forwarded event handlers when added, and loses the handlers when removed.
    /// </summary>
    public class MenuItem : HeaderedItemsControl, INotifyPropertyChanged
    {
        public static readonly DependencyProperty IsCheckableProperty =
            DependencyProperty.Register("IsCheckable", typeof(bool), typeof(MenuItem), null);
        /// <summary>
        /// The change callback fires only when the stored value actually changes, so setting
        /// IsChecked to its current value raises neither Checked nor Unchecked.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool), typeof(MenuItem), new PropertyMetadata(OnIsCheckedChanged));
        /// <summary>
        /// All four role templates share the same callback pattern: changing any of them re-runs
        /// UpdateTemplate, which applies only the template matching the current Role.
        /// </summary>
        public static readonly DependencyProperty TopLevelHeaderTemplateProperty =
            DependencyProperty.Register("TopLevelHeaderTemplate", typeof(ControlTemplate), typeof(MenuItem), new PropertyMetadata(OnTopLevelHeaderTemplateChanged));
        public static readonly DependencyProperty TopLevelItemTemplateProperty =
            DependencyProperty.Register("TopLevelItemTemplate", typeof(ControlTemplate), typeof(MenuItem), new PropertyMetadata(OnTopLevelItemTemplateChanged));
        public static readonly DependencyProperty SubmenuItemTemplateProperty =
            DependencyProperty.Register("SubmenuItemTemplate", typeof(ControlTemplate), typeof(MenuItem), new PropertyMetadata(OnSubmenuItemTemplateChanged));
        public static readonly DependencyProperty SubmenuHeaderTemplateProperty =
            DependencyProperty.Register("SubmenuHeaderTemplate", typeof(ControlTemplate), typeof(MenuItem), new PropertyMetadata(OnSubmenuHeaderTemplateChanged));
        public static readonly DependencyProperty SeparatorStyleProperty =
            DependencyProperty.Register("SeparatorStyle", typeof(Style), typeof(MenuItem), null);
        public static readonly DependencyProperty IsHighlightedProperty =
            DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(MenuItem), null);
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(object), typeof(MenuItem), null);
        /// <summary>
        /// The change callback turns each transition into SubmenuOpened or SubmenuClosed; the popup
        /// itself is expected to follow this value through the control template.
        /// </summary>
        public static readonly DependencyProperty IsSubmenuOpenProperty =
            DependencyProperty.Register("IsSubmenuOpen", typeof(bool), typeof(MenuItem), new PropertyMetadata(OnIsSubmenuOpenChanged));
        public static readonly DependencyProperty StaysOpenOnClickProperty =
            DependencyProperty.Register("StaysOpenOnClick", typeof(bool), typeof(MenuItem), null);
        /// <summary>
        /// Backing field for Role; it is written only through the setter so that template, popup
        /// hookup and change notification stay in step.
        /// </summary>
        private MenuItemRole _role;
        /// <summary>
        /// Set only for a TopLevelHeader, once its template supplies an element named PART_Popup;
        /// it stays null otherwise.
        /// </summary>
        private Popup _popup;
        /// <summary>
        /// The window whose presses close the submenu while the popup is open.
        /// </summary>
        private Window _window;

        #region Constructor

        public MenuItem()
        {
            // Looks up the default style keyed by this type, which is expected to supply the four
            // role templates.
            DefaultStyleKey = typeof(MenuItem);
            // Starts every item as a top-level leaf; OnItemsChanged later corrects the role once
            // items or a Popup ancestor are known.
            Role = MenuItemRole.TopLevelItem;
        }


        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets or sets whether the MenuItem is a checkbox of not
        /// </summary>
        public bool IsCheckable
        {
            get
            {
                return (bool)GetValue(IsCheckableProperty);
            }
            set
            {
                SetValue(IsCheckableProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the MenuItem is checked or not (if it's a checkbox)
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return (bool)GetValue(IsCheckedProperty);
            }
            set
            {
                SetValue(IsCheckedProperty, value);
            }
        }

        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MenuItem)d).OnIsCheckedChanged();
        }

        /// <summary>
        /// Raised on any change of IsChecked, whether it came from a click or from code, and
        /// without checking IsCheckable.
        /// </summary>
        private void OnIsCheckedChanged()
        {
            if (IsChecked)
            {
                OnChecked(new RoutedEventArgs());
            }
            else
            {
                OnUnchecked(new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Gets or sets the template to apply to the MenuItem when it's the header of a top-level
        /// menu
        /// </summary>
        public ControlTemplate TopLevelHeaderTemplate
        {
            get
            {
                return (ControlTemplate)GetValue(TopLevelHeaderTemplateProperty);
            }
            set
            {
                SetValue(TopLevelHeaderTemplateProperty, value);
            }
        }

        private static void OnTopLevelHeaderTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MenuItem)d).OnTopLevelHeaderTemplateChanged();
        }

        private void OnTopLevelHeaderTemplateChanged()
        {
            UpdateTemplate();
        }

        /// <summary>
        /// Gets or sets the template to apply to the MenuItem when it's an item in a top-level
        /// menu
        /// </summary>
        public ControlTemplate TopLevelItemTemplate
        {
            get
            {
                return (ControlTemplate)GetValue(TopLevelItemTemplateProperty);
            }
            set
            {
                SetValue(TopLevelItemTemplateProperty, value);
            }
        }

        private static void OnTopLevelItemTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MenuItem)d).OnTopLevelItemTemplateChanged();
        }

        private void OnTopLevelItemTemplateChanged()
        {
            UpdateTemplate();
        }

        /// <summary>
        /// Gets or sets the template to apply to the MenuItem when it's an item inside a submenu
        /// </summary>
        public ControlTemplate SubmenuItemTemplate
        {
            get
            {
                return (ControlTemplate)GetValue(SubmenuItemTemplateProperty);
            }
            set
            {
                SetValue(SubmenuItemTemplateProperty, value);
            }
        }

        private static void OnSubmenuItemTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MenuItem)d).OnSubmenuItemTemplateChanged();
        }

        private void OnSubmenuItemTemplateChanged()
        {
            UpdateTemplate();
        }

        /// <summary>
        /// Gets or sets the template to apply to the MenuItem when it's a header of a submenu
        /// </summary>
        public ControlTemplate SubmenuHeaderTemplate
        {
            get
            {
                return (ControlTemplate)GetValue(SubmenuHeaderTemplateProperty);
            }
            set
            {
                SetValue(SubmenuHeaderTemplateProperty, value);
            }
        }

        private static void OnSubmenuHeaderTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MenuItem)d).OnSubmenuHeaderTemplateChanged();
        }

        private void OnSubmenuHeaderTemplateChanged()
        {
            UpdateTemplate();
        }

        /// <summary>
        /// Gets or sets the style to apply to separators inside a menu
        /// </summary>
        public Style SeparatorStyle
        {
            get
            {
                return (Style)GetValue(SeparatorStyleProperty);
            }
            set
            {
                SetValue(SeparatorStyleProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the MenuItem is currently highlighted, ie mouse over it. Used
        /// when the control template is created
        /// </summary>
        public bool IsHighlighted
        {
            get
            {
                return (bool)GetValue(IsHighlightedProperty);
            }
            set
            {
                SetValue(IsHighlightedProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the icon to display in the MenuItem. Used when the control template is created
        /// </summary>
        public object Icon
        {
            get
            {
                return GetValue(IconProperty);
            }
            set
            {
                SetValue(IconProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the submenu is open. Used when the control template is created
        /// </summary>
        public bool IsSubmenuOpen
        {
            get
            {
                return (bool)GetValue(IsSubmenuOpenProperty);
            }
            set
            {
                SetValue(IsSubmenuOpenProperty, value);
            }
        }

        private static void OnIsSubmenuOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MenuItem)d).OnIsSubmenuOpenChanged();
        }

        /// <summary>
        /// The true branch raises SubmenuOpened and the false branch SubmenuClosed, so both events
        /// follow every change of the value, including closes from CloseSubmenu or outside clicks.
        /// </summary>
        private void OnIsSubmenuOpenChanged()
        {
            if (IsSubmenuOpen)
            {
                OnSubmenuOpened(new RoutedEventArgs());
            }
            else
            {
                OnSubmenuClosed(new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Gets or sets whether the menu should stay open after a child has been clicked
        /// </summary>
        public bool StaysOpenOnClick
        {
            get
            {
                return (bool)GetValue(StaysOpenOnClickProperty);
            }
            set
            {
                SetValue(StaysOpenOnClickProperty, value);
            }
        }

        #endregion Properties

        #region Events

        /// <summary>
        /// Raised when the submenu is opened
        /// </summary>
        public event RoutedEventHandler SubmenuOpened;

        /// <summary>
        /// Raised when the submenu is closed
        /// </summary>
        public event RoutedEventHandler SubmenuClosed;

        /// <summary>
        /// Raised when the MenuItem is checked. Only raised if the MenuItem is checkable of course
        /// </summary>
        public event RoutedEventHandler Checked;

        /// <summary>
        /// Raised when the MenuItem is unchecked. Only raised if the Menu item is checkable of course
        /// </summary>
        public event RoutedEventHandler Unchecked;

        /// <summary>
        /// Raised when the MenuItem is clicked
        /// </summary>
        public event RoutedEventHandler Click;

        /// <summary>
        /// Each raiser passes this item as sender and hands the same args object to subscribers;
        /// they are virtual so subclasses can react before or instead of raising.
        /// </summary>
        protected virtual void OnSubmenuOpened(RoutedEventArgs args)
        {
            if (SubmenuOpened != null)
            {
                SubmenuOpened(this, args);
            }
        }

        protected virtual void OnSubmenuClosed(RoutedEventArgs args)
        {
            if (SubmenuClosed != null)
            {
                SubmenuClosed(this, args);
            }
        }

        protected virtual void OnChecked(RoutedEventArgs args)
        {
            if (Checked != null)
            {
                Checked(this, args);
            }
        }

        protected virtual void OnUnchecked(RoutedEventArgs args)
        {
            if (Unchecked != null)
            {
                Unchecked(this, args);
            }
        }

        protected virtual void OnClick(RoutedEventArgs args)
        {
            if (Click != null)
            {
                Click(this, args);
            }
        }

        #endregion Events

        /// <summary>
        /// Gets the role this MenuItem is acting as
        /// </summary>
        public MenuItemRole Role
        {
            get
            {
                return _role;
            }
            // Only code in this assembly sets the role, chiefly OnItemsChanged and the parent that
            // adds this item.
            internal set
            {
                // Guarding on a real change avoids reapplying the template, queuing another popup
                // hookup and raising PropertyChanged when the role is unchanged.
                if (_role != value)
                {
                    _role = value;
                    UpdateTemplate();
                    // Deferred to a later dispatcher turn so the template just assigned has a
                    // chance to be applied before GetTemplateChild looks for PART_Popup.
                    Dispatcher.BeginInvoke(OnRoleChanged);
                    OnPropertyChanged("Role");
                }
            }
        }

        /// <summary>
        /// Only a TopLevelHeader owns a popup to manage; other roles leave _popup as it was.
        /// </summary>
        private void OnRoleChanged()
        {
            if (Role == MenuItemRole.TopLevelHeader)
            {
                _popup = GetTemplateChild("PART_Popup") as Popup;
                if (_popup != null)
                {
                    _popup.Opened += Popup_Opened;
                    _popup.Closed += Popup_Closed;
                }
            }
        }

        /// <summary>
        /// Undoes Popup_Opened.
        /// </summary>
        private void Popup_Closed(object sender, EventArgs e)
        {
            _window.PreviewMouseLeftButtonDown -= Window_PreviewMouseLeftButtonDown;
        }

        /// <summary>
        /// A WPF popup is a window sized to its child, so no click catcher put into it could reach
        /// past its content: the window the header is in takes the presses outside the content.
        /// </summary>
        private void Popup_Opened(object sender, EventArgs e)
        {
            _window = Window.GetWindow(this);
            _window.PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
        }

        /// <summary>
        /// A press anywhere in the window but on this header or its drop-down, which counts as
        /// under the mouse through the popup, closes this header's submenu and drops its highlight.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsMouseOver)
            {
                IsSubmenuOpen = false;
                IsHighlighted = false;
            }
        }

        /// <summary>
        /// If the template for the current role is null, Template becomes null as well; the loop
        /// afterwards copies this item's Style to every child MenuItem, even a null one, but
        /// SeparatorStyle only when it is set.
        /// </summary>
        private void UpdateTemplate()
        {
            switch (Role)
            {
                case MenuItemRole.TopLevelItem:
                    Template = TopLevelItemTemplate;
                    break;
                case MenuItemRole.TopLevelHeader:
                    Template = TopLevelHeaderTemplate;
                    break;
                case MenuItemRole.SubmenuItem:
                    Template = SubmenuItemTemplate;
                    break;
                case MenuItemRole.SubmenuHeader:
                    Template = SubmenuHeaderTemplate;
                    break;
            }

            // we have to inherit the Style for all the inner MenuItems here if it's
            // not set. I don't know why they don't inherit from the parent automatically...
            // Also do the same thing for separators
            foreach (var item in Items)
            {
                MenuItem menuItem = item as MenuItem;
                if (menuItem != null)
                {
                    menuItem.Style = Style;
                }
                else
                {
                    Separator separator = item as Separator;
                    if (separator != null && SeparatorStyle != null)
                    {
                        separator.Style = SeparatorStyle;
                    }
                }
            }
        }

        /// <summary>
        /// A SubmenuHeader opens its submenu on hover alone; other roles look at the Menu returned
        /// by VisualTreeUtils.FindAncestor to decide whether something is already open.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            IsHighlighted = true;
            var isSubmenuVisible = Role == MenuItemRole.SubmenuHeader;
            if (!isSubmenuVisible)
            {
                // close 'em!
                Menu menu = VisualTreeUtils.FindAncestor<Menu>(this);
                if (menu != null)
                {
                    // Example: with one top-level menu open, hovering a TopLevelHeader stops at
                    // the open item and opens its own submenu, while hovering a TopLevelItem
                    // closes every open menu instead.
                    foreach (var obj in menu.Items)
                    {
                        MenuItem item = obj as MenuItem;
                        if (item != null && item.IsSubmenuOpen)
                        {
                            if (Role != MenuItemRole.TopLevelItem)
                            {
                                isSubmenuVisible = true;
                                break;
                            }
                            CloseSubmenu(item);
                        }
                    }
                }
            }
            // Only reached as true for a SubmenuHeader, or for a non-leaf-top-level role while
            // some top-level submenu is open.
            if (isSubmenuVisible)
            {
                IsSubmenuOpen = true;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Keeps a header highlighted while its submenu is open so the path to the open submenu
            // stays visible.
            if (!IsSubmenuOpen)
            {
                IsHighlighted = false;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // In WPF a press in the drop-down bubbles up to the header through the popup, which
            // then is under the mouse; only a press on the header itself toggles it.
            if (Role == MenuItemRole.TopLevelHeader && (_popup == null || !_popup.IsMouseOver))
            {
                // Only top-level headers toggle on press; submenu headers open by hover in
                // OnMouseEnter.
                IsSubmenuOpen = !IsSubmenuOpen;
            }
        }

        /// <summary>
        /// Checking, Click and closing happen on release, so a press that ends elsewhere does none
        /// of them.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Only a checkable leaf toggles; an item that has children never changes its check
            // state by click.
            if (Items.Count == 0 && IsCheckable)
            {
                IsChecked = !IsChecked;
            }
            // The same args object goes to Click and ChildClick, so both see one event instance.
            var args = new RoutedEventArgs();
            OnClick(args);
            // A submenu leaf asks its ancestors to close unless StaysOpenOnClick is set; top-level
            // items and headers never raise ChildClick here.
            if (!StaysOpenOnClick && Role == MenuItemRole.SubmenuItem)
            {
                OnChildClick(args);
            }
        }

        /// <summary>
        /// Runs on every change to Items, assigning roles and styles to new children, unhooking
        /// removed ones, and then recomputing this item's own role.
        /// </summary>
        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // do some tracking on the collection here
            if (e.NewItems != null)
            {
                foreach (var obj in e.NewItems)
                {
                    MenuItem menuItem = obj as MenuItem;
                    if (menuItem != null)
                    {
                        menuItem.Style = Style;

                        // A new child's role comes from its own item count at the moment it is
                        // added: a child with none becomes a SubmenuItem, with any a
                        // SubmenuHeader.
                        if (menuItem.Items.Count == 0)
                        {
                            menuItem.Role = MenuItemRole.SubmenuItem;
                        }
                        else
                        {
                            menuItem.Role = MenuItemRole.SubmenuHeader;
                        }
                        // Lets this item close sibling submenus when the child is hovered and
                        // forward the child's ChildClick upward.
                        AttachEventHandlers(menuItem);
                    }
                    else
                    {
                        Separator separator = obj as Separator;
                        if (separator != null && SeparatorStyle != null)
                        {
                            separator.Style = SeparatorStyle;
                        }
                    }
                }
            }
            // Removed children are unhooked so this item stops reacting to their hover and clicks.
            if (e.OldItems != null)
            {
                foreach(var item in e.OldItems)
                {
                    MenuItem menuItem = item as MenuItem;
                    if (menuItem != null)
                    {
                        RemoveEventHandlers(menuItem);
                    }
                }
            }

            // Example: an item inside a Popup with three children becomes a SubmenuHeader; the
            // same item outside any Popup becomes a TopLevelHeader, and with no children a
            // TopLevelItem.
            var popup = VisualTreeUtils.FindAncestor<Popup>(this);
            if (popup != null && Items.Count > 0)
            {
                Role = MenuItemRole.SubmenuHeader;
            }
            else if (popup != null)
            {
                Role = MenuItemRole.SubmenuItem;
            }
            else if (Items.Count > 0)
            {
                Role = MenuItemRole.TopLevelHeader;
            }
            else
            {
                Role = MenuItemRole.TopLevelItem;
            }
        }

        /// <summary>
        /// Must mirror AttachEventHandlers exactly so no handler outlives the child's removal.
        /// </summary>
        private void RemoveEventHandlers(MenuItem item)
        {
            item.MouseEnter -= MenuItem_MouseEnter;
            item.ChildClick -= MenuItem_ChildClick;
        }

        private void AttachEventHandlers(MenuItem item)
        {
            item.MouseEnter += MenuItem_MouseEnter;
            item.ChildClick += MenuItem_ChildClick;
        }

        /// <summary>
        /// Relays a descendant's ChildClick as this item's own, so a click deep in the tree passes
        /// up parent by parent.
        /// </summary>
        private void MenuItem_ChildClick(object sender, RoutedEventArgs e)
        {
            OnChildClick(e);
        }

        /// <summary>
        /// Subscribed to by the parent MenuItem through AttachEventHandlers.
        /// </summary>
        internal event RoutedEventHandler ChildClick;

        private void OnChildClick(RoutedEventArgs args)
        {
            if (ChildClick != null)
            {
                ChildClick(this, args);
            }
        }

        /// <summary>
        /// When one child is hovered, the other children's open submenus, and theirs in turn, are
        /// closed so only one branch stays open.
        /// </summary>
        private void MenuItem_MouseEnter(object sender, MouseEventArgs e)
        {
            foreach (MenuItem item in MenuItems)
            {
                if (item != sender)
                {
                    CloseSubmenu(item);
                }
            }
        }

        /// <summary>
        /// Recursion stops at any item that is already closed, so the children of a closed item are
        /// not visited.
        /// </summary>
        internal static void CloseSubmenu(MenuItem item)
        {
            if (item.IsSubmenuOpen)
            {
                item.IsSubmenuOpen = false;
                item.IsHighlighted = false;
                // close child submenus as well
                foreach (MenuItem child in item.MenuItems)
                {
                    CloseSubmenu(child);
                }
            }
        }

        /// <summary>
        /// Builds a new list on each read with only the MenuItem entries of Items, skipping
        /// separators and other objects; changing the list does not change Items.
        /// </summary>
        internal IList<MenuItem> MenuItems
        {
            get
            {
                IList<MenuItem> items = new List<MenuItem>();
                foreach (var item in Items)
                {
                    if (item is MenuItem)
                    {
                        items.Add((MenuItem)item);
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// Raised when a property changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Currently raised only for Role; the dependency properties report changes through their
        /// own callbacks instead.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

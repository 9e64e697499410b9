/*
 * Wraps a templated combo box and toggle button so a host can read the chosen list style and an
 * on/off flag as dependency properties, and hear one event when either changes. OnApplyTemplate
 * finds both parts by name, gives the combo box the ItemsSource and hooks both parts' events. Each
 * property callback checks its part for null because properties can be set before the template is
 * applied. A combo selection flows into SelectedStyleType, whose callback raises
 * SelectedStyleTypeChanged; a toggle click sets IsChecked and raises the same event directly.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Mindscape.SilverlightElements
{
    public class ListStyleTypePicker : Control
    {
        public ListStyleTypePicker()
        {
            this.DefaultStyleKey = typeof(ListStyleTypePicker);
        }

        private ComboBox _comboBox;
        private ToggleButton _toggleButton;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The control template must name the parts PART_ComboBox and PART_ToggleButton for
            // these lookups to find them.
            _comboBox = GetTemplateChild("PART_ComboBox") as ComboBox;
            // Copying ItemsSource here covers a value set before the template existed, when
            // OnItemsSourceChanged had no combo box to update.
            _comboBox.ItemsSource = this.ItemsSource;
            _comboBox.SelectionChanged += ComboBox_SelectionChanged;
            _toggleButton = GetTemplateChild("PART_ToggleButton") as ToggleButton;
            _toggleButton.IsChecked = this.IsChecked;
            _toggleButton.Click += ToggleButton_Click;
        }

        void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked runs OnIsCheckedChanged, which writes the same value back to the
            // button. The event is raised by hand because a toggle leaves SelectedStyleType
            // unchanged, so that property's callback would not fire.
            this.IsChecked = _toggleButton.IsChecked.Value;
            OnSelectedStyleTypeChanged();
        }

        void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection, or an item that is not an IListStyleType, gives null. The property
            // callback, and so the event, runs only when the stored value actually changes.
            this.SelectedStyleType = _comboBox.SelectedItem as IListStyleType;
        }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(ListStyleTypePicker),
            new PropertyMetadata(OnIsCheckedChanged));

        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ListStyleTypePicker)d).OnIsCheckedChanged();
        }

        private void OnIsCheckedChanged()
        {
            if (_toggleButton != null)
            {
                _toggleButton.IsChecked = IsChecked;
            }
        }

        /// <summary>
        /// Only the combo box writes this inside the control; setting it from code raises the event
        /// but leaves the combo box selection as it was.
        /// </summary>
        public IListStyleType SelectedStyleType
        {
            get { return (IListStyleType)GetValue(SelectedStyleTypeProperty); }
            set { SetValue(SelectedStyleTypeProperty, value); }
        }

        public static readonly DependencyProperty SelectedStyleTypeProperty = DependencyProperty.Register("SelectedStyleType", typeof(IListStyleType), 
            typeof(ListStyleTypePicker), new PropertyMetadata(OnSelectedStyleTypeChanged));

        private static void OnSelectedStyleTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ListStyleTypePicker)d).OnSelectedStyleTypeChanged();
        }

        private void OnSelectedStyleTypeChanged()
        {
            if (SelectedStyleTypeChanged != null)
            {
                SelectedStyleTypeChanged(this, new RoutedEventArgs());
            }
        }

        public event RoutedEventHandler SelectedStyleTypeChanged;

        public ReadOnlyCollection<IListStyleType> ItemsSource
        {
            get { return (ReadOnlyCollection<IListStyleType>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(ReadOnlyCollection<IListStyleType>), typeof(ListStyleTypePicker),
            new PropertyMetadata(OnItemsSourceChanged));

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ListStyleTypePicker)d).OnItemsSourceChanged();
        }

        private void OnItemsSourceChanged()
        {
            if (_comboBox != null)
            {
                _comboBox.ItemsSource = this.ItemsSource;
            }
        }
    }
}

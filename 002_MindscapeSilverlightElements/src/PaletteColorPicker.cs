/*
 * A color picker that offers a palette of colors, starting with one built from Colors.Black, and
 * tracks a single selected palette item whose color it copies into SelectedColor. When an item
 * reports a selection change, the previously selected item is deselected, the item and its color
 * are stored, and the template's combo box drop-down is closed. Setting SelectedColorPickerItem
 * directly marks that item selected. A bindable command re-raises the selected-color notification.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
	public class PaletteColorPicker : ColorPickerBase
	{
		public PaletteColorPicker()
		{
			this.DefaultStyleKey = typeof(PaletteColorPicker);
			LicensingUtils.NotifyTrialVersion();
			this.Palette = StandardPalettes.GetOffice2007PaletteAuto(Colors.Black);
		}

    public static readonly DependencyProperty SelectedColorPickerItemProperty =
        DependencyProperty.Register(
            "SelectedColorPickerItem",
            typeof(ColorPickerItem),
            typeof(PaletteColorPicker),
            new PropertyMetadata(OnSelectedColorPickerItemChanged));

    public static readonly DependencyProperty CollapsedViewTemplateProperty =
        DependencyProperty.Register(
            "CollapsedViewTemplate",
            typeof(DataTemplate),
            typeof(PaletteColorPicker),
            null);

    public ColorPickerItem SelectedColorPickerItem
    {
      get { return (ColorPickerItem)GetValue(SelectedColorPickerItemProperty); }
      set { SetValue(SelectedColorPickerItemProperty, value); }
    }

    public DataTemplate CollapsedViewTemplate
    {
      get { return (DataTemplate)GetValue(CollapsedViewTemplateProperty); }
      set { SetValue(CollapsedViewTemplateProperty, value); }
    }

    /// <summary>
    /// Remembers the last selected item so that only one item stays selected. It starts null, so
    /// the first selection has nothing to deselect.
    /// </summary>
    private ColorPickerItem _previousItem = null;
    private ComboBox _comboBox;

    public override void OnApplyTemplate()
		{
      base.OnApplyTemplate();

      // If the template has no ComboBox named PART_ComboBox, this stays null and closing the
      // drop-down is skipped.
      _comboBox = this.GetTemplateChild("PART_ComboBox") as ComboBox;
		}



    public ICommand RaiseSelectionChangedCommand
    {
      get
      {
        if (_raiseSelectionChanged == null)
        {
          // Created once and cached, so every binding gets the same command. It can always
          // execute.
          _raiseSelectionChanged = new DelegateCommand(() => RaiseColorSelected(), () => CanRaiseColorSelected);
        }
        return _raiseSelectionChanged;
      }
    }

    private DelegateCommand _raiseSelectionChanged;

    private void RaiseColorSelected()
    {
      this.OnSelectedColorChanged();
    }

    private bool CanRaiseColorSelected
    {
      get { return true; }
    }

    protected override void OnItemIsSelectedChanged(ColorPickerItem item)
    {
      // The previous item is not deselected when the same item is reported again, because that
      // would clear its own selection.
      if (_previousItem != null && _previousItem != item)
      {
        _previousItem.IsSelected = false;
      }

      this.SelectedColor = item.Color;
      this.SelectedColorPickerItem = item;
      _previousItem = item;
      
      if (_comboBox != null)
      {
        _comboBox.IsDropDownOpen = false;
      }
    }

    private static void OnSelectedColorPickerItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ((PaletteColorPicker)d).OnSelectedColorPickerItemChanged();
    }

    private void OnSelectedColorPickerItemChanged()
    {
      // A null value is allowed and changes no item's IsSelected state.
      if (SelectedColorPickerItem != null)
      {
        SelectedColorPickerItem.IsSelected = true;
      }
    }
	}
}

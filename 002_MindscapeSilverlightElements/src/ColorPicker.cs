/*
 * A concrete color picker that keeps SelectedColor in sync with a per-channel NotifyingColor and
 * tracks which palette or named-color item was chosen last. Changes to a channel push a new
 * SelectedColor, and every SelectedColor change copies back into the channels. Item selection from
 * either the Palette or the NamedColors collection is routed through the base class into
 * OnItemIsSelectedChanged. There the earlier item is deselected and its color is adopted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
	#region ColorPicker

	public class ColorPicker : ColorPickerBase
  {
    #region Dependency Property Registrations

    /// <summary>
    /// Holds the channel view of the selected color; it has a private setter and is created once in
    /// the constructor.
    /// </summary>
    internal static readonly DependencyProperty NotifyingColourProperty =
      DependencyProperty.Register( "NotifyingColour", typeof( NotifyingColor ), typeof( ColorPicker ),
                                   new PropertyMetadata( null ) );

    public static readonly DependencyProperty NamedColorsProperty =
      DependencyProperty.Register( "NamedColors",
                                   typeof( ReadOnlyCollection<ColorPickerItem> ), typeof( ColorPicker ), 
                                   new PropertyMetadata( OnNamedColorsChanged ) );


    #endregion

    #region Attached Property Registrations

    /// <summary>
    /// Attached default is Alpha; it tags an element with the color channel it stands for.
    /// </summary>
    public static readonly DependencyProperty ColorChannelProperty =
      DependencyProperty.RegisterAttached( "ColorChannel", typeof( ColorChannel ), typeof( ColorPicker ),
                                           new PropertyMetadata( ColorChannel.Alpha )
                                           );

    #endregion

    #region Private Fields

    /// <summary>
    /// The item selected last; cleared when SelectedColor moves away from it.
    /// </summary>
    private ColorPickerItem _previousItem;

    #endregion
    
    #region Constructors

    public ColorPicker()
    {
      DefaultStyleKey = typeof( ColorPicker );

      LicensingUtils.NotifyTrialVersion();

      // This must run before SelectedColor is assigned, because the OnSelectedColorChanged
      // override writes into NotifyingColour and would otherwise find it null.
      SetupChannelChangeNotification();

      SelectedColor = Colors.Black;

      var items = new List<ColorPickerItem>();
      foreach (NamedColor namedColor in NamedColor.NamedColors)
      {
        items.Add( new ColorPickerItem( namedColor.Color, namedColor.Name ) );
      }
      NamedColors = items.AsReadOnly();

      // Assigning the palette triggers the base-class callback, which subscribes to every palette
      // item just as OnNamedColorsChanged does for the named colors.
      Palette = StandardPalettes.Office2007Palette;
    }

    private void SetupChannelChangeNotification()
    {
      var nc = new NotifyingColor();
      nc.SetFromColor( SelectedColor );
      nc.PropertyChanged += NotifyingColour_PropertyChanged;

      NotifyingColour = nc;
    }

    /// <summary>
    /// Any channel change rebuilds the whole color and stores it in SelectedColor.
    /// </summary>
    private void NotifyingColour_PropertyChanged( object sender, PropertyChangedEventArgs e )
    {
      SelectedColor = NotifyingColour.ToColor();
    }

    #endregion

    #region Instance Properties

    internal NotifyingColor NotifyingColour
    {
      get { return (NotifyingColor)GetValue( NotifyingColourProperty ); }
      private set { SetValue( NotifyingColourProperty, value ); }
    }

    private void SyncNotifyingColourToSelectedColour()
    {
        NotifyingColour.SetFromColor( SelectedColor );
    }

    /// <summary>
    /// Channels are synced before the event is raised, so handlers of SelectedColorChanged see
    /// consistent channel values.
    /// </summary>
    protected override void OnSelectedColorChanged()
    {
      SyncNotifyingColourToSelectedColour();

      // The remembered item is deselected and forgotten unless its Equals call reports a match
      // with the new color.
      if ( ( _previousItem != null ) && !_previousItem.Equals( SelectedColor ) )
      {
        _previousItem.IsSelected = false;
        _previousItem = null;
      }

      base.OnSelectedColorChanged();
    }

    public ReadOnlyCollection<ColorPickerItem> NamedColors
    {
      get { return (ReadOnlyCollection<ColorPickerItem>)GetValue( NamedColorsProperty ); }
      set { SetValue( NamedColorsProperty, value ); }
    }

    private static void OnNamedColorsChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
    {
      var c = (ColorPicker)d;
      c.OnNamedColorsChanged( e );
    }

    private void OnNamedColorsChanged( DependencyPropertyChangedEventArgs e )
    {
      var oldValue = e.OldValue as IList<ColorPickerItem>;
      if (oldValue != null)
      {
        foreach (ColorPickerItem item in oldValue)
        {
          item.IsSelectedChanged -= NotifyItemIsSelectedChanged;
        }
      }

      if ( NamedColors != null )
      {
        foreach (ColorPickerItem item in NamedColors)
        {
          item.IsSelectedChanged += NotifyItemIsSelectedChanged;
        }
      }
    }

    /// <summary>
    /// SelectedColor is set before the item is remembered, so the OnSelectedColorChanged check
    /// still compares against the earlier item.
    /// </summary>
    protected override void OnItemIsSelectedChanged( ColorPickerItem item )
    {
      if ((( _previousItem != null )) && ( _previousItem != item ))
      {
        _previousItem.IsSelected = false;
      }

      SelectedColor = item.Color;

      _previousItem = item;
    }

    #endregion

    #region Attached Property Accessors

    public static ColorChannel GetColorChannel( DependencyObject obj )
    {
      return (ColorChannel)obj.GetValue( ColorChannelProperty );
    }

    public static void SetColorChannel( DependencyObject obj, ColorChannel value )
    {
      obj.SetValue( ColorChannelProperty, value );
    }

    #endregion
  }

  #endregion
}

/*
 * A base for color picker controls that exposes SelectedColor and Palette as dependency
 * properties. A change to SelectedColor flows through a static callback into the virtual
 * OnSelectedColorChanged, which raises SelectedColorChanged. When Palette is replaced, the
 * handlers are moved from the old items' IsSelectedChanged events to the new items. Each item
 * change is forwarded to the virtual OnItemIsSelectedChanged, which does nothing here, so
 * subclasses decide what a selected item means.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Mindscape.SilverlightElements
{
  #region ColorPickerBase

  public abstract class ColorPickerBase : Control
  {
    #region Public Events

    public event EventHandler SelectedColorChanged;

    #endregion

    #region Constructors

    protected ColorPickerBase()
    {

    }

    #endregion

    #region Instance Properties

    public Color SelectedColor
    {
      get { return (Color)GetValue( SelectedColorProperty ); }
      set { SetValue( SelectedColorProperty, value ); }
    }

    /// <summary>
    /// Dependency property callbacks are static, so this passes the change to the instance that
    /// owns it.
    /// </summary>
    private static void OnSelectedColorChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
    {
      var c = (ColorPickerBase)d;
      c.OnSelectedColorChanged();
    }

    /// <summary>
    /// Overrides should call this base method; otherwise SelectedColorChanged is not raised.
    /// </summary>
    protected virtual void OnSelectedColorChanged()
    {
      EventHandler handler = SelectedColorChanged;
      if ( handler != null )
      {
        handler( this, EventArgs.Empty );
      }
    }

    public ReadOnlyCollection<ColorPickerItem> Palette
    {
      get { return (ReadOnlyCollection<ColorPickerItem>)GetValue( PaletteProperty ); }
      set { SetValue( PaletteProperty, value ); }
    }

    private static void OnPaletteChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
    {
      var c = (ColorPickerBase)d;
      c.OnPaletteChanged( e );
    }

    /// <summary>
    /// Detaching from the old items first means that items which are no longer in the palette stop
    /// notifying this control. The old value is read as IList, which ReadOnlyCollection implements.
    /// </summary>
    private void OnPaletteChanged( DependencyPropertyChangedEventArgs e )
    {
      var oldValue = e.OldValue as IList<ColorPickerItem>;
      if ( oldValue != null )
      {
        foreach (ColorPickerItem item in oldValue)
        {
          item.IsSelectedChanged -= NotifyItemIsSelectedChanged;
        }
      }

      if ( Palette != null )
      {
        foreach (ColorPickerItem item in Palette)
        {
          item.IsSelectedChanged += NotifyItemIsSelectedChanged;
        }
      }
    }

    /// <summary>
    /// Senders that are not a ColorPickerItem are ignored.
    /// </summary>
    protected void NotifyItemIsSelectedChanged( object sender, EventArgs e )
    {
      var item = sender as ColorPickerItem;
      if (( item != null ))
      {
        OnItemIsSelectedChanged( item );
      }
    }
    
    #endregion

    #region Protected Virtual Methods

    protected virtual void OnItemIsSelectedChanged( ColorPickerItem item )
    {
    }

    #endregion

    #region Dependency Property Registrations

    public static readonly DependencyProperty SelectedColorProperty =
      DependencyProperty.Register( "SelectedColor", typeof( Color ), typeof( ColorPickerBase ),
                                   new PropertyMetadata( OnSelectedColorChanged ) );

    public static readonly DependencyProperty PaletteProperty =
      DependencyProperty.Register( "Palette", typeof( ReadOnlyCollection<ColorPickerItem> ), typeof( ColorPickerBase ),
                                   new PropertyMetadata( OnPaletteChanged ) );

    #endregion
  }

  #endregion
}

/*
 * Links a templated toolbar to a RichTextEditor in both directions. Button clicks and picker
 * changes call the editor's Apply methods. The editor's TextFormatChanged and PropertyChanged
 * events copy its current formatting back into the buttons and pickers. OnEditorChanged moves
 * those event subscriptions whenever Editor is replaced, and OnApplyTemplate finds the template
 * parts by name and wires their handlers. The shared _canApplyFormat flag is cleared while editor
 * state is copied into the controls, so change events raised by those updates do not send
 * formatting back to the editor. Font, size and list-style choices come from the static
 * ToolbarContent lists.
 */
namespace Mindscape.SilverlightElements
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Media;
    using Mindscape.SilverlightElements.Internal;
    using System.Windows.Media.Imaging;
    using System.IO;
    using Microsoft.Win32;

    public class StandardRichTextEditorToolBar : Control
    {
        /// <summary>
        /// Registered with a change callback, so event subscriptions follow whichever editor is
        /// currently assigned.
        /// </summary>
        public static readonly DependencyProperty EditorProperty =
            DependencyProperty.Register("Editor", typeof(RichTextEditor), typeof(StandardRichTextEditorToolBar), new PropertyMetadata(OnEditorChanged));

        private ToggleButton _boldButton;
        private ToggleButton _italicButton;
        private ToggleButton _underlineButton;
        private RadioButton _leftAlignmentButton;
        private RadioButton _centerAlignmentButton;
        private RadioButton _rightAlignmentButton;
        private ButtonBase _createHyperlinkButton;
        private ButtonBase _removeHyperlinkButton;
        private ButtonBase _insertImageButton;
        private ComboBox _fontPicker;
        private ComboBox _fontSizePicker;
        private ListStyleTypePicker _orderedPicker;
        private ListStyleTypePicker _unorderedPicker;
        /// <summary>
        /// True except while editor state is being copied into the controls. The CanApplyFormat
        /// property combines this flag with a non-null Editor.
        /// </summary>
        private bool _canApplyFormat;
        /// <summary>
        /// _bi and _image refer to the most recently inserted image, so SetImageDimensions, which
        /// runs later through the dispatcher, can resize it once the bitmap reports its pixel size.
        /// </summary>
        private BitmapImage _bi;
        private Image _image;

        public StandardRichTextEditorToolBar()
            : base()
        {
            // Starts true so that user input is acted on from the first click. DefaultStyleKey
            // makes the control use the default style and template keyed to this type.
            this._canApplyFormat = true;
            this.DefaultStyleKey = typeof(StandardRichTextEditorToolBar);
        }

        public RichTextEditor Editor
        {
            get { return (RichTextEditor)this.GetValue(EditorProperty); }
            set { this.SetValue(EditorProperty, value); }
        }

        private static void OnEditorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((StandardRichTextEditorToolBar)d).OnEditorChanged(e);
        }

        /// <summary>
        /// The handlers are detached from the previous editor before they are attached to the new
        /// one. Otherwise the old editor would keep updating this toolbar's buttons. A null new
        /// value leaves the toolbar unsubscribed.
        /// </summary>
        private void OnEditorChanged(DependencyPropertyChangedEventArgs e)
        {
            RichTextEditor oldValue = e.OldValue as RichTextEditor;
            if (oldValue != null)
            {
                oldValue.TextFormatChanged -= TextEditor_TextFormatChanged;
                oldValue.PropertyChanged -= TextEditor_PropertyChanged;
            }

            if (this.Editor != null)
            {
                this.Editor.TextFormatChanged += TextEditor_TextFormatChanged;
                this.Editor.PropertyChanged += TextEditor_PropertyChanged;
            }
        }

        private void TextEditor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Responds only to IsListFocused changes, and only after the template has supplied
            // both list pickers.
            if (e.PropertyName.Equals("IsListFocused") &&
                this._orderedPicker != null &&
                this._unorderedPicker != null)
            {
                // Cleared so that setting SelectedStyleType below cannot make the picker handlers
                // insert or change a list. Those handlers check CanApplyFormat first.
                this._canApplyFormat = false;

                // Both pickers are unchecked first, and then at most one is checked again. Any
                // list type other than Unordered is shown on the ordered picker.
                this._orderedPicker.IsChecked = false;
                this._unorderedPicker.IsChecked = false;
                if (this.Editor != null &&
                    this.Editor.IsListFocused)
                {
                    RichTextListEditor list = this.Editor.FocusedList;
                    if (list.ListType == ListType.Unordered)
                    {
                        this._unorderedPicker.IsChecked = true;
                        this._unorderedPicker.SelectedStyleType = list.ListStyleType;
                    }
                    else
                    {
                        this._orderedPicker.IsChecked = true;
                        this._orderedPicker.SelectedStyleType = list.ListStyleType;
                    }
                }

                this._canApplyFormat = true;
            }
        }

        private void TextEditor_TextFormatChanged(object sender, TextFormatChangedEventArgs e)
        {
            // Ignores events from any editor that is not the currently assigned Editor. Each
            // change type refreshes only its own control.
            RichTextEditor editor = sender as RichTextEditor;
            if (editor != null &&
                editor == this.Editor)
            {
                this._canApplyFormat = false;

                switch (e.ChangeType)
                {
                    case TextFormatChangeType.FontWeight:
                        // Only an exact Bold weight checks the button. Other weights, such as
                        // SemiBold, leave it unchecked.
                        this._boldButton.IsChecked = editor.CurrentFontWeight == FontWeights.Bold;
                        break;

                    case TextFormatChangeType.FontFamily:
                        if (this._fontPicker != null)
                        {
                            // Setting SelectedItem raises SelectionChanged.
                            // FontPicker_SelectionChanged does nothing because CanApplyFormat is
                            // now false.
                            this._fontPicker.SelectedItem = editor.CurrentFontFamily;
                        }
                        break;

                    case TextFormatChangeType.FontSize:
                        // Finds the position of the editor's size among the picker's integer
                        // items. With StandardFontSizes, a size of 14 is found at index 5 (after
                        // 8, 9, 10, 11 and 12), so SelectedIndex becomes 5. A size that is not in
                        // the list leaves the current selection unchanged.
                        int index = 0;
                        if (this._fontSizePicker != null)
                        {
                            foreach (int fontSize in this._fontSizePicker.ItemsSource.OfType<int>())
                            {
                                if (fontSize == editor.CurrentFontSize)
                                {
                                    this._fontSizePicker.SelectedIndex = index;
                                    break;
                                }
                                index++;
                            }
                        }
                        break;

                    case TextFormatChangeType.FontStyle:
                        this._italicButton.IsChecked = (editor.CurrentFontStyle == FontStyles.Italic);
                        break;

                    case TextFormatChangeType.TextDecorations:
                        this._underlineButton.IsChecked = editor.CurrentTextDecorations == TextDecorations.Underline;
                        break;

                    case TextFormatChangeType.Hyperlink:
                        if (this._removeHyperlinkButton != null)
                        {
                            // The remove button is enabled only when the caret's hyperlink is both
                            // non-null and non-empty.
                            this._removeHyperlinkButton.IsEnabled = editor.CurrentHyperlink != null && !editor.CurrentHyperlink.Equals(String.Empty);
                        }
                        break;

                    case TextFormatChangeType.TextAlignment:
                        // Each radio button is checked only if the alignment matches it. Any other
                        // alignment, such as Stretch, leaves all three unchecked.
                        HorizontalAlignment alignment = editor.CurrentTextAlignment;
                        if (this._leftAlignmentButton != null)
                        {
                            this._leftAlignmentButton.IsChecked = alignment == HorizontalAlignment.Left;
                        }
                        if (this._centerAlignmentButton != null)
                        {
                            this._centerAlignmentButton.IsChecked = alignment == HorizontalAlignment.Center;
                        }
                        if (this._rightAlignmentButton != null)
                        {
                            this._rightAlignmentButton.IsChecked = alignment == HorizontalAlignment.Right;
                        }
                        break;

                }

                // Restored after every change type, so user actions are acted on again.
                this._canApplyFormat = true;
            }
        }

        /// <summary>
        /// Gets a collection of list styles that can be applied to an ordered (numbered) list.
        /// </summary>
        /// <value>A collection of list styles that can be applied to an ordered (numbered) list.</value>
        public ReadOnlyCollection<IListStyleType> OrderedListStyles
        {
            get
            {
                // Returns the static list shared by every toolbar instance, not a per-instance
                // copy.
                return ToolbarContent.OrderedListStyles;
            }
        }

        /// <summary>
        /// Gets a collection of list styles that can be applied to an unordered (bulleted) list.
        /// </summary>
        /// <value>A collection of list styles that can be applied to an unordered (bulleted) list.</value>
        public ReadOnlyCollection<IListStyleType> UnorderedListStyles
        {
            get
            {
                return ToolbarContent.UnorderedListStyles;
            }
        }

        /// <summary>
        /// Looks up each named template part and subscribes its handler. Each part after the
        /// underline button is wired only if the template provides it. Default selections are
        /// assigned before the change handlers are subscribed, so those first assignments send
        /// nothing to the editor.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this._boldButton = this.GetTemplateChild("PART_BoldButton") as ToggleButton;
            this._boldButton.Click += new RoutedEventHandler(this.BoldButton_Click);

            this._italicButton = this.GetTemplateChild("PART_ItalicButton") as ToggleButton;
            this._italicButton.Click += new RoutedEventHandler(this.ItalicButton_Click);

            this._underlineButton = this.GetTemplateChild("PART_UnderlineButton") as ToggleButton;
            this._underlineButton.Click += new RoutedEventHandler(this.UnderlineButton_Click);

            this._leftAlignmentButton = this.GetTemplateChild("PART_LeftAlignmentButton") as RadioButton;
            if (this._leftAlignmentButton != null)
            {
                this._leftAlignmentButton.Click += new RoutedEventHandler(this.LeftAlignmentButton_Click);
                // Left starts checked to match the initial left alignment. TextAlignment changes
                // from the editor overwrite it later.
                this._leftAlignmentButton.IsChecked = true;
            }

            this._centerAlignmentButton = this.GetTemplateChild("PART_CenterAlignmentButton") as RadioButton;
            if (this._centerAlignmentButton != null)
            {
                this._centerAlignmentButton.Click += new RoutedEventHandler(this.CenterAlignmentButton_Click);
            }

            this._rightAlignmentButton = this.GetTemplateChild("PART_RightAlignmentButton") as RadioButton;
            if (this._rightAlignmentButton != null)
            {
                this._rightAlignmentButton.Click += new RoutedEventHandler(this.RightAlignmentButton_Click);
            }

            this._createHyperlinkButton = this.GetTemplateChild("PART_CreateHyperlinkButton") as ButtonBase;
            if (this._createHyperlinkButton != null)
            {
                this._createHyperlinkButton.Click += new RoutedEventHandler(this.CreateHyperlinkButton_Click);
            }

            this._removeHyperlinkButton = this.GetTemplateChild("PART_RemoveHyperlinkButton") as ButtonBase;
            if (this._removeHyperlinkButton != null)
            {
                this._removeHyperlinkButton.Click += new RoutedEventHandler(this.RemoveHyperlinkButton_Click);
                // Starts disabled. It is enabled only when a Hyperlink format change reports a
                // non-empty link.
                this._removeHyperlinkButton.IsEnabled = false;
            }

            this._orderedPicker = this.GetTemplateChild("PART_OrderedListSelector") as ListStyleTypePicker;
            if (this._orderedPicker != null)
            {
                // Index 1 skips the "none" style at index 0. The ordered picker therefore defaults
                // to DecimalListStyleType and the unordered picker to DiscType.
                this._orderedPicker.SelectedStyleType = this.OrderedListStyles[1];
                this._orderedPicker.SelectedStyleTypeChanged += OrderedPicker_SelectedStyleTypeChanged;
            }

            this._unorderedPicker = this.GetTemplateChild("PART_UnorderedListSelector") as ListStyleTypePicker;
            if (this._unorderedPicker != null)
            {
                this._unorderedPicker.SelectedStyleType = this.UnorderedListStyles[1];
                this._unorderedPicker.SelectedStyleTypeChanged += UnorderedPicker_SelectedStyleTypeChanged;
            }

            PaletteColorPicker foregroundPicker = this.GetTemplateChild("PART_ForegroundPicker") as PaletteColorPicker;
            if (foregroundPicker != null)
            {
                ReadOnlyCollection<ColorPickerItem> foreground = StandardPalettes.GetOffice2007PaletteAuto(Colors.Black);
                foregroundPicker.Palette = foreground;
                // The first palette item is selected before SelectedColorChanged is subscribed, so
                // this initial choice applies no colour.
                foregroundPicker.SelectedColorPickerItem = foreground[0];
                foregroundPicker.SelectedColorChanged += ForegroundPicker_ColorSelected;
            }

            PaletteColorPicker backgroundPicker = this.GetTemplateChild("PART_BackgroundPicker") as PaletteColorPicker;
            if (backgroundPicker != null)
            {
                ReadOnlyCollection<ColorPickerItem> background = StandardPalettes.GetOffice2007PaletteAuto(Colors.White);
                backgroundPicker.Palette = background;
                backgroundPicker.SelectedColorPickerItem = background[0];
                backgroundPicker.SelectedColorChanged += BackgroundPicker_ColorSelected;
            }

            this._fontPicker = this.GetTemplateChild("PART_FontPicker") as ComboBox;
            if (this._fontPicker != null)
            {
                // The items are the shared FontFamily instances, so an editor's CurrentFontFamily
                // selects an item only if it matches one of them.
                this._fontPicker.ItemsSource = ToolbarContent.StandardFontFamilies;
                this._fontPicker.SelectionChanged += new SelectionChangedEventHandler(this.FontPicker_SelectionChanged);
            }

            if (this.Editor != null)
            {
                // Called after _fontPicker is assigned, so any TextFormatChanged the editor raises
                // here can update the picker. It has an effect only if Editor was assigned before
                // the template was applied.
                this.Editor.ApplyFontFamily(new FontFamily("Calibri"));
            }

            this._fontSizePicker = this.GetTemplateChild("PART_FontSizePicker") as ComboBox;
            if (this._fontSizePicker != null)
            {
                this._fontSizePicker.ItemsSource = ToolbarContent.StandardFontSizes;
                this._fontSizePicker.SelectionChanged += new SelectionChangedEventHandler(this.FontSizePicker_SelectionChanged);
            }

            if (this.Editor != null)
            {
                // 14 is in StandardFontSizes at index 5, so the size picker can show it. This call
                // comes after _fontSizePicker is assigned for the same reason as the font family
                // above.
                this.Editor.ApplyFontSize(14);
            }

            this._insertImageButton = this.GetTemplateChild("PART_InsertImageButton") as ButtonBase;
            if (this._insertImageButton != null)
            {
                this._insertImageButton.Click += new RoutedEventHandler(InsertImageButton_Click);
            }
        }

        private void InsertImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless a block editor has focus. The image is inserted into that block
            // at its current position.
            SingleBlockEditor focusedEditor = this.Editor.FocusedEditor;
            if (focusedEditor != null)
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = "All image types (*.jpg, *.png)|*.jpg;*.png|JPEG Files (*.jpg)|*.jpg|PNG Files (*.png)|*.png";
                bool? result = dialog.ShowDialog();
                
                if (result == true)
                {
                    try
                    {
                        // Any exception raised while opening, decoding or inserting the file is
                        // caught and ignored. If it happens before AddImage, the document stays
                        // unchanged.
                        FileInfo info = new FileInfo(dialog.FileName);

                        _bi = new BitmapImage();
                        _bi.BeginInit(); _bi.StreamSource = info.OpenRead(); _bi.EndInit();

                        _image = new Image() { Source = _bi };
                        // The image starts at 100x100 with Stretch.Fill as a placeholder. Its real
                        // pixel size may not be known until the bitmap has loaded.
                        _image.Stretch = Stretch.Fill;
                        _image.Width = 100;
                        _image.Height = 100;

                        InlineImage inlineImage = new InlineImage { Image = _image };
                        inlineImage.Width = 100;
                        inlineImage.Height = 100;
                            
                        focusedEditor.AddImage(inlineImage);
                        // Queued on the dispatcher so the resize runs after this handler returns,
                        // when PixelWidth and PixelHeight can reflect the loaded bitmap.
                        Dispatcher.BeginInvoke(SetImageDimensions);
                        FocusEditor();
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }
        }

        /// <summary>
        /// Sizes the inner Image to the bitmap's pixel dimensions; for example, a 640x480 file
        /// gives a 640x480 Image. The InlineImage keeps the 100x100 size set when it was created.
        /// </summary>
        private void SetImageDimensions()
        {
            _image.Width = _bi.PixelWidth;
            _image.Height = _bi.PixelHeight;
        }

        /// <summary>
        /// Every formatting handler checks this first. It is false while editor state is being
        /// synced into the controls, or when no editor is assigned.
        /// </summary>
        private bool CanApplyFormat
        {
            get
            {
                return this._canApplyFormat && this.Editor != null;
            }
        }

        private void FontPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null &&
                this.CanApplyFormat)
            {
                this.Editor.ApplyFontFamily(comboBox.SelectedItem as FontFamily);
                this.FocusEditor();
            }
        }

        private void FontSizePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null &&
                this.CanApplyFormat)
            {
                // SelectedItem is unboxed to int, which matches the StandardFontSizes items used
                // as ItemsSource.
                this.Editor.ApplyFontSize((int)comboBox.SelectedItem);
                this.FocusEditor();
            }
        }

        private void BackgroundPicker_ColorSelected(object sender, EventArgs e)
        {
            if (this.CanApplyFormat)
            {
                PaletteColorPicker control = sender as PaletteColorPicker;
                // A new SolidColorBrush is built from the picker's current colour on every
                // selection.
                this.Editor.ApplyBackground(new SolidColorBrush(control.SelectedColor));
                this.FocusEditor();
            }
        }

        private void ForegroundPicker_ColorSelected(object sender, EventArgs e)
        {
            if (this.CanApplyFormat)
            {
                PaletteColorPicker control = sender as PaletteColorPicker;
                this.Editor.ApplyForeground(new SolidColorBrush(control.SelectedColor));
                this.FocusEditor();
            }
        }

        private void BoldButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                ToggleButton toggleButton = sender as ToggleButton;
                // ToggleButton toggles IsChecked before Click is raised, so a checked button means
                // the user just turned bold on.
                this.Editor.ApplyFontWeight(toggleButton.IsChecked.Value ? FontWeights.Bold : FontWeights.Normal);
                this.FocusEditor();
            }
        }

        private void ItalicButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                ToggleButton toggleButton = sender as ToggleButton;
                this.Editor.ApplyFontStyle(toggleButton.IsChecked.Value ? FontStyles.Italic : FontStyles.Normal);
                this.FocusEditor();
            }
        }

        private void UnderlineButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                ToggleButton toggleButton = sender as ToggleButton;
                // Applying null decorations is how unchecking removes the underline.
                this.Editor.ApplyTextDecorations(toggleButton.IsChecked.Value ? TextDecorations.Underline : null);
                this.FocusEditor();
            }
        }

        private void LeftAlignmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                this.Editor.ApplyTextAlignment(HorizontalAlignment.Left);
                this.FocusEditor();
            }
        }

        private void CenterAlignmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                this.Editor.ApplyTextAlignment(HorizontalAlignment.Center);
                this.FocusEditor();
            }
        }

        private void RightAlignmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                this.Editor.ApplyTextAlignment(HorizontalAlignment.Right);
                this.FocusEditor();
            }
        }

        private void CreateHyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                // Chooses Edit whenever CurrentHyperlink is non-null, including an empty string,
                // and Create otherwise.
                if (this.Editor.CurrentHyperlink != null)
                {
                    this.ShowHyperlinkDialog(HyperlinkDialogType.Edit);
                }
                else
                {
                    this.ShowHyperlinkDialog(HyperlinkDialogType.Create);
                }
                this.FocusEditor();
            }
        }

        private void ShowHyperlinkDialog(HyperlinkDialogType dialogType)
        {
            // The dialog starts with the current URL. The result is applied later, in
            // HyperlinkDialog_Closed, not here.
            var hyperlinkDialog = new HyperlinkDialog { DialogType = dialogType, Url = this.Editor.CurrentHyperlink };
            hyperlinkDialog.Closed += HyperlinkDialog_Closed;
            hyperlinkDialog.Show();
        }

        private void HyperlinkDialog_Closed(object sender, EventArgs e)
        {
            HyperlinkDialog dialog = sender as HyperlinkDialog;
            // Applies the URL only when the dialog closed with DialogResult true. Create applies a
            // new link, and Edit changes the existing one.
            if (dialog != null && dialog.DialogResult == true)
            {
                switch (dialog.DialogType)
                {
                    case HyperlinkDialogType.Create:
                        this.Editor.ApplyHyperlink(dialog.Url);
                        break;
                    case HyperlinkDialogType.Edit:
                        this.Editor.EditHyperlink(dialog.Url); break;
                }

                // Removes this handler once it has acted on the dialog.
                dialog.Closed -= HyperlinkDialog_Closed;
            }
        }

        private void RemoveHyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                this.Editor.RemoveHyperlink();
                this.FocusEditor();
            }
        }

        private void OrderedPicker_SelectedStyleTypeChanged(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                ListStyleTypePicker control = sender as ListStyleTypePicker;

                if (control != null &&
                    control == this._orderedPicker)
                {
                    // The picker is unchecked here. TextEditor_PropertyChanged checks it again
                    // when the editor reports that a list has focus.
                    control.IsChecked = false;

                    if (this.Editor.IsListFocused)
                    {
                        RichTextListEditor list = this.Editor.FocusedList;
                        if (list != null)
                        {
                            // Picking the focused ordered list's own style again splits the list
                            // at the caret. Picking a different style, or picking from this picker
                            // while the list is unordered, converts the list in place. With no
                            // list focused, a new ordered list is inserted.
                            if (list.ListStyleType == control.SelectedStyleType &&
                                list.ListType == ListType.Ordered)
                            {
                                this.Editor.SplitListAtCaret();
                            }
                            else
                            {
                                list.ListType = ListType.Ordered;
                                list.ListStyleType = control.SelectedStyleType;
                            }
                        }
                    }
                    else
                    {
                        this.Editor.InsertList(control.SelectedStyleType, ListType.Ordered);
                    }
                }

                this.FocusEditor();
            }
        }

        private void UnorderedPicker_SelectedStyleTypeChanged(object sender, RoutedEventArgs e)
        {
            if (this.CanApplyFormat)
            {
                ListStyleTypePicker control = sender as ListStyleTypePicker;

                if (control != null &&
                    control == this._unorderedPicker)
                {
                    control.IsChecked = false;

                    if (this.Editor.IsListFocused)
                    {
                        RichTextListEditor list = this.Editor.FocusedList;
                        if (list != null)
                        {
                            // Same three cases as the ordered picker, for unordered lists: same
                            // style splits the list, any other choice converts it, and no focused
                            // list inserts a new one.
                            if (list.ListStyleType == control.SelectedStyleType &&
                                list.ListType == ListType.Unordered)
                            {
                                this.Editor.SplitListAtCaret();
                            }
                            else
                            {
                                list.ListType = ListType.Unordered;
                                list.ListStyleType = control.SelectedStyleType;
                            }
                        }
                    }
                    else
                    {
                        this.Editor.InsertList(control.SelectedStyleType, ListType.Unordered);
                    }
                }

                this.FocusEditor();
            }
        }

        /// <summary>
        /// Gives focus back to the focused block editor after a toolbar action so typing can
        /// continue. It does nothing when there is no editor or no focused block.
        /// </summary>
        private void FocusEditor()
        {
            SingleBlockEditor editor = this.Editor == null ? null : this.Editor.FocusedEditor;
            if (editor != null)
            {
                editor.Focus();
            }
        }
    }
}

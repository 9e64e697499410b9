#define TRIAL

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Mindscape.SilverlightElements.Internal;

namespace Mindscape.SilverlightElements
{
  /// <summary>
  /// Represents a control that allows the user to enter multiple paragraphs of rich-text content.
  /// </summary>
  public class RichTextEditor : MultipleBlockEditor, IRichTextEditor, IRichTextFormattable
  {
    internal const int MaxItems = 3;

    private static DateTime _lastAlertedLicenceExceeded;

    internal static void AlertLicenceExceeded(bool immediate)
    {
      if (immediate || (DateTime.UtcNow - _lastAlertedLicenceExceeded).TotalMinutes > 5)
      {
        MessageBox.Show("The trial edition of Mindscape Silverlight Elements limits HTML export to three items per document and three lines per item.  Output has been truncated.");
        _lastAlertedLicenceExceeded = DateTime.UtcNow;
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RichTextEditor"/> class.
    /// </summary>
    public RichTextEditor()
    {
      this.DefaultStyleKey = typeof(RichTextEditor);

      LicensingUtils.NotifyTrialVersion();

      NewParagraph(this);
      LostMouseCapture += new MouseEventHandler(MultiRichTextEditor_LostMouseCapture);
      EnableKeyDownHandler = true;
    }

    void MultiRichTextEditor_LostMouseCapture(object sender, MouseEventArgs e)
    {
      // Silverlight grants the capture only while the left button is down and ends it when the button
      // is released; WPF grants it always and keeps it
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        this.CaptureMouse();
      }
    }

    /// <summary>
    /// Called before the MouseLeftButtonUp event occurs; ends the capture taken while the button was down.
    /// </summary>
    /// <param name="e">Event data for the event.</param>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonUp(e);
      this.ReleaseMouseCapture();
    }

    /// <summary>
    /// Called before the MouseLeftButtonDown event occurs.
    /// </summary>
    /// <param name="e">Event data for the event.</param>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);
      // Clicking below the text items focuses the last item
      DependencyObject original = e.OriginalSource as DependencyObject;
      if (original != null)
      {
        // Only trigger this when you click away from any item part
        // (listing, content, paragraph, list, list item)
        // The single clicks are then handled by their own single block editiors
        IRichTextEditor item = VisualTreeUtils.FindAncestor<IRichTextEditor>((DependencyObject)e.OriginalSource);
        if (item == this || item == null)
        {
          SingleBlockEditor last = GetLastEditor() as SingleBlockEditor;
          if (last != null)
          {
            last.Focus();
            last.PerformClickHandling();
          }
        }
      }
    }

    internal bool EnableKeyDownHandler
    {
      get;
      set;
    }

    #region Keyboard handling
    private void RichTextEditor_KeyDown(object sender, KeyEventArgs e)
    {
      if (!EnableKeyDownHandler)
      {
        return;
      }

      switch (e.Key)
      {
        case Key.Enter:
          // Only create a new paragraph for the enter key, shift + enter is handled by the
          // single block editors individually
          if (!GetFirstEditor().IsHoldingShift)
          {
            SingleBlockEditor editor = NewParagraph(sender);
            EnsureEditorFocus(editor);
          }
          break;
        case Key.U:
          // Apply underline
          if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
          {
            ApplyTextDecorations(CurrentTextDecorations == TextDecorations.Underline ? null : TextDecorations.Underline);
          }
          break;
        case Key.I:
          // Apply italic
          if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
          {
            ApplyFontStyle(CurrentFontStyle == FontStyles.Italic ? FontStyles.Normal : FontStyles.Italic);
          }
          break;
        case Key.B:
          // Apply bold
          if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
          {
            ApplyFontWeight(CurrentFontWeight == FontWeights.Bold ? FontWeights.Normal : FontWeights.Bold);
          }
          break;
      }
    }

    #endregion

    #region Adding a New Editor/Paragraph
    private SingleBlockEditor NewParagraph(object sender)
    {
      int index = 0;
      SingleBlockEditor editor = CreateRichTextEditor(sender, out index);

      RichTextListEditor list = sender as RichTextListEditor;
      if (list != null)
      {
        // Triggered by a RichTextList
        index = Items.IndexOf(list) + 1;
      }

      AttachEventHandlers(editor);

      ParagraphEditor paragraph = new ParagraphEditor { TextEditor = editor };

      if (list != null)
      {
        paragraph.TextAlignment = list.TextAlignment;
      }

      // Add into panel when the current index is last or unknown
      if (index == Items.Count || index == -1)
      {
        AddItem(paragraph);
      }
      else
      {
        // Insert into stack at the located index
        InsertItem(index, paragraph);
      }

      NotifyItemsChanged();
      return editor;
    }
    #endregion

    #region Attaching and detaching event handlers
    private void AttachEventHandlers(SingleBlockEditor editor)
    {
      // With handled events too: WPF's box marks Enter handled (see SingleBlockEditor.Editor_KeyDown)
      editor.AddHandler(KeyDownEvent, new KeyEventHandler(RichTextEditor_KeyDown), true);
      editor.OverflowedWithBackspace += new RoutedEventHandler(RichTextEditor_OverflowedWithBackspace);
      editor.OverflowedWithDelete += new RoutedEventHandler(RichTextEditor_OverflowedWithDelete);
    }
    #endregion

    #region Removing an editor or paragraph
    private void RemoveParagraph(int index)
    {
      if (index >= Items.Count) return;
      IContainerEditor item = Items[index];
      ParagraphEditor paragraph = item as ParagraphEditor;
      if (paragraph != null)
      {
        SingleBlockEditor editor = paragraph.TextEditor;

        // Detach event listeners
        editor.RemoveHandler(KeyDownEvent, new KeyEventHandler(RichTextEditor_KeyDown));
        editor.OverflowedWithBackspace -= RichTextEditor_OverflowedWithBackspace;
        editor.OverflowedWithDelete -= RichTextEditor_OverflowedWithDelete;
        RemoveAt(index);
        NotifyItemsChanged();
      }
    }
    #endregion

    #region Whitespace Clicking/Typing
    /// <summary>
    /// Finds the child element whose Y coordinate point is in.
    /// </summary>
    /// <param name="p">The point.</param>
    /// <param name="index">Returns the index of the element.</param>
    /// <returns>The element containing the point, or the last element if no element contains the point.</returns>
    protected override IContainerEditor FindElementAtPoint(Point p, out int index)
    {
      if (p.Y <= 0)
      {
        index = 0;
        return Items[0];
      }

      double height = 0;
      int i = 0;

      // Find the paragraph
      foreach (IContainerEditor editor in Items)
      {
        height += editor.GetHeight();

        if (p.Y < height)
        {
          index = i;
          return editor;
        }
        i++;
      }
      index = Items.Count - 1;
      return Items[Items.Count - 1];
    }

    /// <summary>
    /// Overflows the editor with a backspace pressed at the beginning.
    /// </summary>
    /// <param name="element">The element.</param>
    protected override void ForceOverflowWithBackspace(object element)
    {
      // determine the element to overflow with a backspace
      if (element is ParagraphEditor)
      {
        RichTextEditor_OverflowedWithBackspace(((ParagraphEditor)element).TextEditor, new RoutedEventArgs());
      }
      else
      {
        // if the first list item is being edited, we are probably attempting to undo a list insertion
        // in this case, we want the caret between the list and the preceding paragraph
        bool listConcatenated = false;
        RichTextListEditor list = element as RichTextListEditor;
        if (list != null)
        {
          int index = Items.IndexOf(list);
          if (index > 0)
          {
            RichTextListEditor previous = Items[index - 1] as RichTextListEditor;
            if (previous != null)
            {
              listConcatenated = true;
              int firstItemOfCurrent = previous.Items.Count;
              RichTextList_OverflowedWithBackspace(list, new RoutedEventArgs());
              if (previous.Items.Count > firstItemOfCurrent)
              {
                // join item together - this allows the numbering to continue
                previous.MergeListItems(firstItemOfCurrent);
              }
            }
          }
          if (!listConcatenated)
          {
            RichTextList_OverflowedWithBackspace(list, new RoutedEventArgs());
          }
        }
      }
    }
    #endregion

    #region Overflow Handling
    /// <summary>
    /// Called when an editor is overflowed with a backspace.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
    private void RichTextEditor_OverflowedWithBackspace(object sender, RoutedEventArgs e)
    {
      SingleBlockEditor editor = sender as SingleBlockEditor;
      if (editor != null)
      {
        int previousIndex = 0;

        // Find the editor of this sender
        int index = FindIndexOfEditor(editor);

        // Find the element preceeding this editor
        SingleBlockEditor previousEditor = FindPreviousEditor(index, out previousIndex);
        if (previousEditor == null)
        {
          OnOverflowedWithBackspace();
        }
        else
        {
          if (editor.IsEmpty)
          {
            // Source of backspace is empty
            RemoveParagraph(index);
            previousEditor.PutCaretAtEnd();
            EnsureEditorFocus(previousEditor);
          }
          else if (previousEditor.IsEmpty)
          {
            // Remove the previous editor
            RemoveParagraph(previousIndex);
            EnsureEditorFocus(editor);
          }
          else
          {
            // Join the content of the sender to the previous editor
            previousEditor.Merge(editor);

            // Remove the current paragraph
            RemoveParagraph(index);
            EnsureEditorFocus(previousEditor);
          }
        }
      }
    }

    private void RichTextList_OverflowedWithBackspace(object sender, RoutedEventArgs e)
    {
      RichTextListEditor current = sender as RichTextListEditor;
      if (current != null)
      {
        // Determine the index of the current list for merge
        int currentIndex = Items.IndexOf(current);
        if (currentIndex == 0)
        {
          // Remove the first and concatenate the remaining items into a paragraph
          SplitListAtCaret();

          // If there is no paragraph prior to the list, this is impossible
          OnOverflowedWithBackspace();
        }
        else
        {
          // Determine the element preceeding this list
          IContainerEditor previousElement = Items[currentIndex - 1];
          if (previousElement is ParagraphEditor) // <p></p><ol>...</ol>
          {
            // Preceding element is a paragraph, rip out the first editor and merge it
            // into the end of the previous paragraph editor
            // containing the text for the ordered/listed element
            SingleBlockEditor sbe = null;

            var paragraphEditor = (ParagraphEditor)previousElement;
            if (current.Items.Count == 1)
            {
              // Last remaining item
              sbe = current.GetFirstEditor();
              RemoveAt(currentIndex);
              NotifyItemsChanged();
            }
            else
            {
              // Remove the first remaining text editor from the list
              var removedFromList = current.RemoveFirstEditor();
              sbe = removedFromList.GetFirstEditor();
            }

            paragraphEditor.TextEditor.Merge(sbe);
            EnsureEditorFocus(paragraphEditor.TextEditor);
          }
          else if (previousElement is RichTextListEditor) // <ol></ol>^<ol>...</ol>
          {
            // State simiarly to above can be reached by typing text and then two enters and one backspace
            SingleBlockEditor lastEditor = current.GetFirstEditor();
            RichTextListEditor prevList = previousElement as RichTextListEditor;

            // Merge the two ordered/unordered lists
            prevList.Merge(current);

            // Remove the former list
            RemoveAt(currentIndex);
            NotifyItemsChanged();
            EnsureEditorFocus(lastEditor);
          }
        }
      }
    }

    /// <summary>
    /// Called when an editor is overflowed with a delete
    /// </summary>
    /// <param name="sender">The sender which must be a SingleBlockEditor</param>
    /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
    private void RichTextEditor_OverflowedWithDelete(object sender, RoutedEventArgs e)
    {
      SingleBlockEditor current = sender as SingleBlockEditor;
      if (current != null)
      {
        // Find the editor now
        int index = FindIndexOfEditor(current);

        int nextIndex = 0;
        SingleBlockEditor nextEditor = FindNextEditor(index, out nextIndex);
        if (nextEditor != null)
        {
          // The next editor may belong to a list
          RichTextListEditor nextList = Items[nextIndex] as RichTextListEditor;
          if (nextList != null)
          {
            // If next list, repurpose this method, with some hacking and trickery
            RichTextList_OverflowedWithBackspace(nextList, new RoutedEventArgs());
            return;
          }
        }

        if (nextEditor == null)
        {
          // Current is the last editor
          OnOverflowedWithDelete();
        }
        else
        {
          if (current.IsEmpty)
          {
            // Empty, remove
            RemoveParagraph(index);

            nextEditor.PutCaretAtStart();
            EnsureEditorFocus(nextEditor);
          }
          else if (nextEditor.IsEmpty)
          {
            // Remove the next editor
            RemoveParagraph(nextIndex);
            EnsureEditorFocus(current);
          }
          else
          {
            // Join the trailing editor with the forward one
            current.Merge(nextEditor);

            // Remove the next paragraph
            RemoveParagraph(nextIndex);

            EnsureEditorFocus(current);
          }
        }

      }
    }

    protected override int FindIndexOfEditor(SingleBlockEditor editor)
    {
      int index = 0;
      foreach (UIElement element in Items)
      {
        if (element is ParagraphEditor)
        {
          if (((ParagraphEditor)element).TextEditor == editor)
          {
            return index;
          }
        }
        index++;
      }

      return -1;
    }

    protected override int FindIndexOfElement(UIElement element)
    {
      return Items.IndexOf(element as IContainerEditor);
    }
    #endregion

    #region List related methods

    /// <summary>
    /// Inserts a list into the document using the current paragraph and whitespace settings
    /// </summary>
    /// <param name="listStyleType">Style type of the new list.</param>
    /// <param name="listType">Whether the list is ordered or unordered.</param>
    public void InsertList(IListStyleType listStyleType, ListType listType)
    {
      SingleBlockEditor editor = GetFocusedParagraphEditor();
      if (editor == null)
      {
        return;
      }

      // Find the index of the insertion point
      int insertion = FindIndexOfEditor(editor);
      if (insertion < 0)
      {
        return;
      }

      // Remember the editor's caret index
      int previousCaretIndex = editor.CaretIndex;

      // Remove the current paragraph editor from the stack
      RemoveParagraph(insertion);

      // Create the RichTextListEditor and keep text alignment between editors
      RichTextListEditor newEditor = new RichTextListEditor(listStyleType, listType);
      newEditor.TextAlignment = editor.TextAlignment;

      // Attach event handlers for overflow behaviours
      AttachRichTextListHandlers(newEditor);

      // Merge the paragraph editor into the rich text list editor
      ((RichTextListItemEditor)newEditor.Items[0]).MergeFirstRichTextEditor(editor);

      // Insert the list item
      InsertItem(insertion, newEditor);
      NotifyItemsChanged();

      // Update the caret
      ((RichTextListItemEditor)newEditor.Items[0]).TextEditor.GetFirstEditor().CaretIndex = previousCaretIndex;
      DeselectAll();
    }

    private SingleBlockEditor GetFocusedParagraphEditor()
    {
      if (FocusedItem is ParagraphEditor)
      {
        return ((ParagraphEditor)FocusedItem).TextEditor;
      }
      return null;
    }

    /// <summary>
    /// Splits the list by taking the existing list and splitting into into three parts.
    /// </summary>
    public void SplitListAtCaret()
    {
      if (IsListFocused)
      {
        // Deselect any text before performing the split
        // This also calls a "EndSelection"
        DeselectAll();

        RichTextEditor paragraphEditor;

        // Find the index location of the list selected prior to splitting
        int currentListIndex = Items.IndexOf(FocusedItem);
        if (currentListIndex < 0)
        {
          // List is not added to this control, cant handle it
          return;
        }
        int listLocation = currentListIndex + 1;
        var currentList = (RichTextListEditor)FocusedItem;

        RichTextListEditor list = currentList.SplitAroundFocusedEditor(out paragraphEditor);
        if (paragraphEditor != null)
        {
          // Store the caret index for creation of new paragraph
          int previousCaretPosition = paragraphEditor.GetFirstEditor().CaretIndex;

          // Create a new paragraph
          var paragraph = new ParagraphEditor();
          paragraph.TextEditor = new SingleBlockEditor();
          paragraph.TextEditor.Merge(paragraphEditor.GetFirstEditor());
          AttachEventHandlers(paragraph.TextEditor);

          paragraphEditor.RemoveParagraph(0);

          InsertItem(listLocation, paragraph);
          listLocation++;

          EnsureEditorFocus(paragraph.TextEditor);
          paragraph.TextEditor.CaretIndex = previousCaretPosition;
          paragraph.TextAlignment = paragraphEditor.TextAlignment;
        }
        if (list != null)
        {
          AttachRichTextListHandlers(list);
          InsertItem(listLocation, list);
        }

        // Universal: if there are no entries left in the list, remove it
        if (currentList.Items.Count == 0)
        {
          DetachEventHandlers(currentList);
          RemoveAt(currentListIndex);
        }
        NotifyItemsChanged();
      }
    }

    private void AttachRichTextListHandlers(RichTextListEditor list)
    {
      list.OverflowedWithBackspace += RichTextList_OverflowedWithBackspace;
      list.OverflowedWithDelete += RichTextList_OverflowedWithDelete;
      list.EnterKeyDown += RichTextList_EnterKeyDown;
    }

    private void DetachEventHandlers(RichTextListEditor list)
    {
      list.OverflowedWithBackspace -= RichTextList_OverflowedWithBackspace;
      list.OverflowedWithDelete -= RichTextList_OverflowedWithDelete;
      list.EnterKeyDown -= RichTextList_EnterKeyDown;
    }

    private void RichTextList_EnterKeyDown(object sender, RoutedEventArgs e)
    {
      RichTextListEditor list = sender as RichTextListEditor;
      if (list != null)
      {
        var index = Items.IndexOf(list);

        // Create a new paragraph
        if (list.Items.Count > 1 && list.GetLastEditor().IsEmpty &&
            ((RichTextListItemEditor)list.Items[list.Items.Count - 2]).TextEditor.GetFirstEditor().IsEmpty)
        {
          SingleBlockEditor editor = NewParagraph(list);

          // Triggers immediately overflow
          if (list.Items.Count == 2)
          {
            // Remove the list from the document
            RemoveAt(index);
            NotifyItemsChanged();
          }
          else
          {
            list.RemoveLastEditor();
            list.RemoveLastEditor();
          }

          // Move the insertion point to the new paragraph
          EnsureEditorFocus(editor);
        }
      }
    }

    private void RichTextList_OverflowedWithDelete(object sender, RoutedEventArgs e)
    {
      RichTextListEditor list = sender as RichTextListEditor;
      if (list != null)
      {
        // Determine the index of the current list for merge
        int index = Items.IndexOf(list);

        // If index = Count - 1, this is the last element, nothing to delete
        if (index == Items.Count - 1)
        {
          // The next element does not exist
          OnOverflowedWithDelete();
        }
        else
        {
          // Determine the element following this list
          IContainerEditor nextElement = Items[index + 1];
          if (nextElement is ParagraphEditor) // <ol>...</ol><p></p>
          {
            // Remove the following paragraph and merge it into the last editor of this list
            RemoveAt(index + 1);
            NotifyItemsChanged();
            list.GetLastEditor().Merge(((ParagraphEditor)nextElement).TextEditor);
            EnsureEditorFocus(list.GetLastEditor());
          }
          else if (nextElement is RichTextListEditor) // <ol>...</ol>^<ol>...</ol>
          {
            // Similiar to above case
            // State simiarly to above can be reached by typing text and then two enters and one backspace
            SingleBlockEditor lastEditor = list.GetLastEditor();
            RichTextListEditor nextList = nextElement as RichTextListEditor;

            // Merge the two ordered/unordered lists
            list.Merge(nextList);

            // Remove the former list
            RemoveAt(index + 1);
            NotifyItemsChanged();
            EnsureEditorFocus(lastEditor);
          }
        }
      }
    }
    #endregion

    #region Properties
    protected override void ItemFocusedCore()
    {
      OnPropertyChanged("IsListFocused");
      OnPropertyChanged("SelectedBlockType");
    }

    internal bool IsListFocused
    {
      get { return FocusedItem is RichTextListEditor; }
    }

    public RichTextEditorBlockType SelectedBlockType
    {
      get { return IsListFocused ? (FocusedList.ListType == ListType.Ordered ? RichTextEditorBlockType.OrderedList : RichTextEditorBlockType.UnorderedList) : RichTextEditorBlockType.Paragraph; }
    }

    internal RichTextListEditor FocusedList
    {
      get { return FocusedItem as RichTextListEditor; }
    }
    #endregion

    #region Miscellaneous
    public void Clear()
    {
      // Remove everything but the first editor
      while (Items.Count > 1)
      {
        RemoveAt(0);
      }

      // Remove the text from the last remaining editor
      if (Items.Count == 1)
      {
        Items[0].SelectAll();
        Items[0].DeleteSelection();
      }
    }
    #endregion

    #region Encoding to HTML

    public string Html
    {
      get
      {
        var b = new DocumentBuilder();
        RichTextHtmlEncoder.Encode(this, b);
        return b.ToString();
      }
    }
    #endregion

    #region Loading HTML
    public void LoadHtml(string html)
    {
      Clear();

      var elements = HtmlParser.Parse(html);
      RichTextListEditor list = null;
      foreach (HtmlParseElement el in elements)
      {
        var tag = el as HtmlParseTag;
        if (tag != null)
        {
          switch (tag.Tag.ToUpper(CultureInfo.InvariantCulture))
          {
            case "P":
              var newEditor = NewParagraph(list);
              var sbe = newEditor;

              // Kick start the sbe for some weird reason
              sbe.AddText(" ");
              var ind = 1;
              Write(tag, sbe, ref ind);

              // Reset to start
              sbe.PutCaretAtStart();
              sbe.SelectionStart = 0;
              sbe.SelectionLength = 1;
              sbe.DeleteSelection();

              // Incase there are <p> tags after this
              list = null;
              break;
            case "OL":
              IListStyleType olStyleType = GetOrderedListStyleType(tag);
              var listEditor = new RichTextListEditor(olStyleType, ListType.Ordered);
              AttachRichTextListHandlers(listEditor);
              AddItem(listEditor);
              Write(tag, listEditor);
              list = listEditor;
              break;
            case "UL":
              IListStyleType ulStyleType = GetUnorderedListStyleType(tag);
              var ulListEditor = new RichTextListEditor(ulStyleType, ListType.Unordered);
              AttachRichTextListHandlers(ulListEditor);
              AddItem(ulListEditor);
              Write(tag, ulListEditor);
              list = ulListEditor;
              break;
          }
        }
      }

      TrimEmptyLeadingParagraphs();
      TrimEmptyTrailingParagraphs();
    }

    private void TrimEmptyTrailingParagraphs()
    {
      // If there is more than one editor, and the last editor is an empty paragraph, remove it
      while (Items.Count > 1)
      {
        // Find the last editor
        int index = Items.Count - 1;
        var editor = Items[index] as ParagraphEditor;
        if (editor == null || !editor.TextEditor.IsEmpty)
        {
          break;
        }

        RemoveParagraph(index);
      }
    }

    private void TrimEmptyLeadingParagraphs()
    {
      // If there is more than one editor, and the first editor is an empty paragraph, remove it
      while (Items.Count > 1)
      {
        var editor = Items[0] as ParagraphEditor;
        if (editor == null || !editor.TextEditor.IsEmpty)
        {
          break;
        }

        RemoveParagraph(0);
      }
    }

    internal static IListStyleType GetOrderedListStyleType(HtmlParseTag listTag)
    {
      string value;
      if (listTag.Styles.TryGetValue("listStyleType", out value))
      {
        switch (value.ToUpper(CultureInfo.InvariantCulture))
        {
          case "DECIMAL":
            return DecimalListStyleType.Instance;
          case "DECIMAL-LEADING-ZERO":
            return LeadingZeroListStyleType.Instance;
          case "LOWER-ROMAN":
            return RomanListStyleType.LowerInstance;
          case "UPPER-ROMAN":
            return RomanListStyleType.UpperInstance;
          case "LOWER-ALPHA":
            return AlphaListStyleType.LowerInstance;
          case "UPPER-ALPHA":
            return AlphaListStyleType.UpperInstance;
        }
      }
      return NoneType.NoNumbersInstance;
    }

    internal static IListStyleType GetUnorderedListStyleType(HtmlParseTag listTag)
    {
      string value;
      if (listTag.Styles.TryGetValue("listStyleType", out value))
      {
        switch (value.ToUpper(CultureInfo.InvariantCulture))
        {
          case "DISC":
            return DiscType.Instance;
          case "SQUARE":
            return SquareType.Instance;
          case "CIRCLE":
          case "ROUND":
            return RoundType.Instance;
        }
      }
      return NoneType.NoBulletsInstance;
    }

    /// <summary>
    /// Writes child HTML elements into the specified list.
    /// </summary>
    /// <param name="tag">Parent tag.</param>
    /// <param name="listEditor">The list editor into which to insert elements.</param>
    internal static void Write(HtmlParseTag tag, RichTextListEditor listEditor)
    {
      // Every child is another <li /> basically
      foreach (var child in tag.Children.OfType<HtmlParseTag>())
      {
        var sbe = listEditor.NewListItem(null);
        var currentPosition = 0;

        Write(child, sbe, ref currentPosition);
      }

      // Remove the surplus last item of the list
      listEditor.RemoveLastEditor();
    }

    internal static void Write(HtmlParseTag tag, SingleBlockEditor sbe, ref int currentPosition)
    {
      int oldPosition = currentPosition;
      foreach (HtmlParseElement el in tag.Children)
      {
        var text = el as HtmlParseText;
        if (text != null)
        {
          sbe.AddText(text.Text);
          currentPosition += text.Text.Length;
        }
        var childTag = el as HtmlParseTag;
        if (childTag != null)
        {
          Write(childTag, sbe, ref currentPosition);
        }
      }

      int selectionLength = currentPosition - oldPosition;
      sbe.SelectionStart = oldPosition;
      sbe.SelectionLength = selectionLength;

      switch (tag.Tag.ToUpper(CultureInfo.InvariantCulture))
      {
        case "A":
          sbe.ApplyHyperlink(tag.Attributes["href"]);
          break;
        case "STRONG":
        case "B":
          sbe.ApplyFontWeight(FontWeights.Bold);
          break;
        case "EM":
        case "I":
          sbe.ApplyFontStyle(FontStyles.Italic);
          break;
        case "U":
          sbe.ApplyTextDecorations(TextDecorations.Underline);
          break;
        case "SPAN":
          // Process CSS rules
          ApplyCssStyles(tag.Styles, sbe);
          break;
      }

      // Sort of hacky - clean up the text
      sbe.SelectionLength = 0;
      sbe.PutCaretAtEnd();
    }

    internal static void ApplyCssStyles(Dictionary<string, string> styles, SingleBlockEditor sbe)
    {
      foreach (var _style in styles)
      {
        string fontSizeString;
        double fontSize;
        switch (_style.Key.ToUpper(CultureInfo.InvariantCulture))
        {
          case "FONTSIZE":
            fontSizeString = new string(_style.Value.OfType<char>().TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
            if (double.TryParse(fontSizeString, NumberStyles.Float, CultureInfo.InvariantCulture, out fontSize))
            {
              sbe.ApplyFontSize(fontSize);
            }
            break;
          case "FONTFAMILY":
            var fF = new FontFamily(_style.Value);
            sbe.ApplyFontFamily(fF);
            break;
          case "COLOR":
            var col = ParseColour(_style.Value);
            sbe.ApplyForeground(new SolidColorBrush(col));
            break;
          case "BACKGROUNDCOLOR":
            var col2 = ParseColour(_style.Value);
            sbe.ApplyBackground(new SolidColorBrush(col2));
            break;
        }
      }
    }

    internal static Color ParseColour(string cssColour)
    {
      var match = rgbRegex.Match(cssColour);
      if (match.Success)
      {
        return Color.FromArgb(255,
          byte.Parse(match.Groups[1].Value),
          byte.Parse(match.Groups[2].Value),
          byte.Parse(match.Groups[3].Value));
      }
      return Colors.Red;
    }

    private static readonly Regex rgbRegex = new Regex(@"rgb\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)");
    #endregion

    #region Formatting
    public void ApplyFontWeight(FontWeight fontWeight)
    {
      base.ApplyFontWeight(fontWeight);
    }

    public void ApplyFontFamily(FontFamily fontFamily)
    {
      base.ApplyFontFamily(fontFamily);
    }

    public void ApplyFontSize(double fontSize)
    {
      base.ApplyFontSize(fontSize);
    }

    public void ApplyFontStyle(FontStyle fontStyle)
    {
      base.ApplyFontStyle(fontStyle);
    }

    public void ApplyTextDecorations(TextDecorationCollection textDecorations)
    {
      base.ApplyTextDecorations(textDecorations);
    }

    public void ApplyForeground(Brush foreground)
    {
      if (!(foreground is SolidColorBrush))
      {
        throw new ArgumentException("Foreground must be a SolidColorBrush");
      }
      base.ApplyForeground(foreground);
    }

    public void ApplyBackground(Brush background)
    {
      if (!(background is SolidColorBrush))
      {
        throw new ArgumentException("Background must be a SolidColorBrush");
      }
      base.ApplyBackground(background);
    }

    public void ApplyHyperlink(string hyperlink)
    {
      base.ApplyHyperlink(hyperlink);
    }

    public void RemoveHyperlink()
    {
      base.RemoveHyperlink();
    }

    public void EditHyperlink(string newHyperlink)
    {
      base.EditHyperlink(newHyperlink);
    }

    public HorizontalAlignment TextAlignment
    {
      get
      {
        return base.TextAlignment;
      }
      set
      {
        base.TextAlignment = value;
      }
    }
    #endregion
  }
}

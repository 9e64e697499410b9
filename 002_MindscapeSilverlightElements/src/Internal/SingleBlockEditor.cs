namespace Mindscape.SilverlightElements.Internal
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Threading;

  /// <summary>
  /// A single block of text rendered as multiple line
  /// controls inside a StackPanel.
  ///
  /// We need to do this since we allow multiple fonts
  /// and it is impossible to have different fonts using
  /// a single TextBlock element. Yes it's hacky and not
  /// the nicest solution, but so long as the user doesn't
  /// know it works the way it does why should we care? :)
  /// </summary>
  public class SingleBlockEditor : StackPanel, IRichTextEditor, IRichTextFormattable
  {
    private KeyEventTextBox _input;

    private TextLine _focusedLine;

    private bool _skipCaretUpdate;

    private Brush _caretBrush;

    private double _largestCaretPosition;

    private HorizontalAlignment _textAlignment;

    private bool _canDeleteSelection = true;

    private int _selectionStartLine;

    private int _selectionEndLine;

    private int _selectionStartIndex;

    private int _selectionEndIndex;

    private int _selectionStart;

    private int _selectionLength;

    FontWeight _currentFontWeight;

    FontFamily _currentFontFamily;

    double _currentFontSize;

    FontStyle _currentFontStyle;

    TextDecorationCollection _currentTextDecorations;

    Brush _currentForeground;

    Brush _currentBackground;

    string _currentHyperlink;

    double _buffer;

    DispatcherTimer _doubleClickTimer;

    /// <summary>
    /// Floating run is a hack, when the caret and selection are both
    /// on the same side of a line break we cannot add text before it
    /// so instead we temporarily create this run that is only added
    /// to the line during the next text input event.
    /// </summary>
    Run _floatingRun;

    /// <summary>
    /// Constructor to create a text editor and to 
    /// attach delegate methods to various events
    /// </summary>
    public SingleBlockEditor()
    {
      this.Background = new SolidColorBrush(Colors.Transparent);
      this.SetWidth(500);

      _caretBrush = new SolidColorBrush(Colors.Black);

      _input = new KeyEventTextBox();
      _input.Height = 0;
      _input.Focus();
      _input.KeyPressed += new KeyEventHandler(this.Input_KeyDown);
      _input.KeyUp += new KeyEventHandler(this.Input_KeyUp);
      // Silverlight raised TextChanged after the key events, and the Ctrl+V branch of Input_KeyDown reads
      // the pasted text then; WPF raises it inside the box's own key handling, so it is handled later
      _input.TextChanged += (sender, e) => this.Dispatcher.BeginInvoke(new Action(() => this.Input_TextChanged(sender, e)));
      _input.LostFocus += new RoutedEventHandler(this.Input_LostFocus);
      _input.GotFocus += new RoutedEventHandler(this.Input_GotFocus);
      _input.AcceptsReturn = true;

      this.GotFocus += new RoutedEventHandler(this.Editor_GotFocus);
      this.MouseLeftButtonDown += new MouseButtonEventHandler(this.Editor_MouseLeftButtonDown);
      this.AddHandler(KeyDownEvent, new KeyEventHandler(this.Editor_KeyDown), true);

      TextLine firstLine = new TextLine();
      _focusedLine = firstLine;
      this.AttachLineHandlers(firstLine);

      this.Children.Add(_input);
      this.Children.Add(firstLine);

      this.StartCaretTimer();

      this.Cursor = Cursors.IBeam;

      CurrentForeground = new SolidColorBrush(Colors.Black);
      CurrentFontFamily = TextLine.DefaultFontFamily;

      _focusedLine.GetCaret().Visibility = Visibility.Collapsed;

      _doubleClickTimer = new DispatcherTimer();
      _doubleClickTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
      _doubleClickTimer.Tick += DoubleClick_Timer;
    }

    private void DoubleClick_Timer(object sender, EventArgs e)
    {
      _doubleClickTimer.Stop();
    }

    /// <summary>
    /// Start the timer used to flash the carets on and off
    /// </summary>
    private void StartCaretTimer()
    {
      DispatcherTimer caretTimer = new DispatcherTimer();
      caretTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
      caretTimer.Tick += new EventHandler(this.CaretTimer_Tick);
      caretTimer.Start();
    }

    /// <summary>
    /// Gets or sets the horizontal alignment of the text.
    /// </summary>
    public HorizontalAlignment TextAlignment
    {
      get
      {
        return _textAlignment;
      }

      set
      {
        if (_textAlignment != value)
        {
          _textAlignment = value;

          for (int i = 0; i < this.LineCount; i++)
          {
            this.GetTextLine(i).TextAlignment = _textAlignment;
          }

          this.OnTextFormatChanged(TextFormatChangeType.TextAlignment);
        }
      }
    }

    /// <summary>
    /// Used so the owner editor (if this editor is part of one) can get the key down events
    /// of this editor.
    /// </summary>
    public event KeyEventHandler KeyPressed;

    /// <summary>
    /// Pass on the key press to anyone listening to the KeyPressed event.
    /// </summary>
    private void Editor_KeyDown(object sender, KeyEventArgs e)
    {
      // WPF's box marks its editing keys handled: the KeyPressed listeners see the key unhandled, as in
      // Silverlight, and the controls outside the editor still see it handled
      bool handled = e.Handled;
      e.Handled = false;
      KeyEventHandler handler = this.KeyPressed;
      if (handler != null)
      {
        handler(this, e);
      }

      e.Handled |= handled;
    }

    /// <summary>
    /// Gets the focused editor - for a single block editor it is always this object
    /// </summary>
    public SingleBlockEditor FocusedEditor
    {
      get
      {
        return this;
      }
    }

    #region SELECTION RELATED

    private int CalculateAbsoluteIndex(int line, int indexOnLine)
    {
      int actualLine = Math.Max(0, Math.Min(line, this.LineCount));

      int currentIndex = indexOnLine;

      for (int lineIndex = 0; lineIndex < actualLine; lineIndex++)
      {
        currentIndex += this.CalculateTextLineLength(this.GetTextLine(lineIndex));
      }

      return currentIndex;
    }

    private int CalculateSubIndex(int index, out int lineIndex)
    {
      lineIndex = 0;

      for (int i = 0; i < this.LineCount; i++)
      {
        TextLine line = this.GetTextLine(i);
        int lineLength = this.CalculateTextLineLength(line);

        if (index < lineLength)
        {
          return index;
        }
        else
        {
          index -= lineLength;
          lineIndex++;
        }
      }

      TextLine endLine = this.GetTextLine(this.LineCount - 1);
      return this.CalculateTextLineLength(endLine);
    }

    private int CalculateTextLineLength(TextLine line)
    {
      // Charcater count + return (unless the line only contains an image or similar)
      int length = line.CharacterCount;

      if (line.EndType == TextLineEndType.WrappingAtWordBreak || line.EndType == TextLineEndType.LineBreak)
      {
        length++;
      }

      return length;
    }

    private void UpdateSelectionStart()
    {
      _selectionStart = this.CalculateAbsoluteIndex(_selectionStartLine, _selectionStartIndex);
    }

    private void UpdateSelectionLength()
    {
      this.UpdateSelectionStart();

      int selectionEnd = this.CalculateAbsoluteIndex(_selectionEndLine, _selectionEndIndex);
      _selectionLength = selectionEnd - _selectionStart;
    }

    /// <summary>
    /// Gets or sets the start index of the selection (in long notation, linebreaks included)
    /// </summary>
    public int SelectionStart
    {
      get
      {
        return _selectionStart;
      }

      set
      {
        if (_selectionStart != value)
        {
          _selectionStart = value;
          this.UpdateSelectionStartInfo();
        }
      }
    }

    /// <summary>
    /// Gets or sets the length of the selection (in long notation, linebreaks included)
    /// </summary>
    public int SelectionLength
    {
      get
      {
        return _selectionLength;
      }

      set
      {
        if (_selectionLength != value)
        {
          _selectionLength = value;
          this.UpdateSelectionEndInfo();
        }
      }
    }

    private void UpdateSelectionStartInfo()
    {
      int lineIndex;
      int selectionStartIndex = this.CalculateSubIndex(_selectionStart, out lineIndex);

      _selectionStartLine = lineIndex;
      _selectionStartIndex = selectionStartIndex;

      this.FocusLine(this.GetTextLine(Math.Min(_selectionStartLine, this.LineCount - 1)));

      _selectionLength = 0;
      _selectionEndLine = _selectionStartLine;
      _selectionEndIndex = _selectionStartIndex;
    }

    private void UpdateSelectionEndInfo()
    {
      int selectionEnd = _selectionStart + _selectionLength;

      int lineIndex;
      int subIndex = this.CalculateSubIndex(selectionEnd, out lineIndex);

      _selectionEndLine = lineIndex;
      _selectionEndIndex = subIndex;

      this.UpdateSelection();

      this.FocusLine(this.GetTextLine(_selectionEndLine));
      _focusedLine.CaretIndex = _selectionEndIndex;
    }

    private int GetPreviousWordStart(int currentIndex)
    {
      int lineIndex;
      currentIndex = CalculateSubIndex(currentIndex, out lineIndex);
      TextLine line = this.GetTextLine(lineIndex);

      if (lineIndex > 0 && line.Text.Length > 0)
      {
        char c = line.Text[Math.Min(Math.Max(0, currentIndex - 1), line.Text.Length - 1)];

        while (c.Equals(' ') && currentIndex != 0)
        {
          currentIndex--;
          c = line.Text[currentIndex];
        }

        int firstSpaceInLine = line.Text.IndexOf(' ');

        if (firstSpaceInLine < 0 || firstSpaceInLine >= currentIndex)
        {
          int originalIndex = lineIndex;

          TextLine prevLine = this.GetTextLine(lineIndex - 1);
          while (prevLine != null && prevLine.EndType == TextLineEndType.LongWordOverflow && lineIndex > 0)
          {
            lineIndex--;
            prevLine = this.GetTextLine(lineIndex - 1);
          }

          if (originalIndex != lineIndex)
          {
            currentIndex = 0;
            return this.CalculateAbsoluteIndex(lineIndex, currentIndex);
          }
        }
      }

      if (currentIndex == 0)
      {
        if (lineIndex > 0)
        {
          lineIndex--;
          line = this.GetTextLine(lineIndex);
          currentIndex = line.Text.Length;
        }
      }
      else
      {
        char c = line.Text[Math.Min(currentIndex, line.Text.Length - 1)];

        if (currentIndex != 0)
        {
          char next = line.Text[currentIndex - 1];

          if (next.Equals(' '))
          {
            currentIndex--;
            c = next;
          }
        }

        while (c.Equals(' ') && currentIndex != 0)
        {
          currentIndex--;
          c = line.Text[currentIndex];
        }

        if (currentIndex != 0)
        {
          while (!c.Equals(' ') && currentIndex != 0)
          {
            currentIndex--;
            c = line.Text[currentIndex];
          }

          if (currentIndex != 0 || c.Equals(' '))
          {
            currentIndex++;
          }
        }
      }

      return this.CalculateAbsoluteIndex(lineIndex, currentIndex);
    }

    private int GetNextWordStart(int currentIndex)
    {
      int lineIndex;
      currentIndex = this.CalculateSubIndex(currentIndex, out lineIndex);
      TextLine line = this.GetTextLine(lineIndex);

      if (currentIndex >= line.Text.Length)
      {
        if (lineIndex < this.LineCount - 1)
        {
          lineIndex++;
          currentIndex = 0;
        }
      }
      else
      {
        currentIndex = line.Text.IndexOf(' ', currentIndex);
        if (currentIndex < 0)
        {
          currentIndex = line.Text.Length;
        }
        else
        {
          currentIndex = Math.Min(currentIndex + 1, line.Text.Length - 1);

          char c = line.Text[currentIndex];

          while (c.Equals(' ') && currentIndex < line.Text.Length)
          {
            currentIndex++;
            if (currentIndex < line.Text.Length - 1)
            {
              c = line.Text[currentIndex];
            }
          }
        }
      }

      return this.CalculateAbsoluteIndex(lineIndex, currentIndex);
    }

    #endregion // SELECTION RELATED

    private static bool _holdingShift;
    /// <summary>
    /// Gets a value indicating whether shift is being held down or not
    /// </summary>
    public bool IsHoldingShift
    {
      get
      {
        return _holdingShift;
      }
    }

    private static bool _holdingCtrl;

    /// <summary>
    /// Gets a value indicating whether control is being held down or not
    /// </summary>
    public bool IsHoldingCtrl
    {
      get
      {
        return _holdingCtrl;
      }
    }

    /// <summary>
    /// Hide the input caret when we lose focus completely
    /// </summary>
    private void Input_LostFocus(object sender, RoutedEventArgs e)
    {
      _focusedLine.GetCaret().Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Show caret again whenever we get focus again and make sure that the
    /// user can type text into the textbox.
    /// </summary>
    private void Input_GotFocus(object sender, RoutedEventArgs e)
    {
      _focusedLine.GetCaret().Background = _caretBrush;
      _focusedLine.GetCaret().Visibility = Visibility.Visible;
      this.SafeExecute(this.Focused);
    }

    /// <summary>
    /// Used so the owner editor (if this editor is part of one) can find out that the 
    /// line has gained focus. This line may be a nested editor which through this
    /// event will announce it's focus to its top level parent.
    /// </summary>
    public event RoutedEventHandler Focused;

    /// <summary>
    /// Sets the maximum width for the editor in pixels
    /// </summary>
    /// <param name="width">The width in pixels</param>
    public void SetWidth(double width)
    {
      base.Width = width;

      foreach (object obj in this.Children)
      {
        TextLine line = obj as TextLine;
        if (line != null)
        {
          line.SetWidth(width);
        }
      }

      if (this.LineCount > 0)
      {
        this.GetTextLine(0).CheckTextOverflow();
        this.CheckTextUnderflow(0);
      }
    }

    /// <summary>
    /// Gets a value indicating whether the editor has any text or not.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        return this.LineCount == 1 && _focusedLine.CharacterCount == 0;
      }
    }

    /// <summary>
    /// Gets a value indicating an absolute caret index position in the editor, taking linebreaks into account.
    /// </summary>
    public int CaretIndex
    {
      get
      {
        int totalIndex = 0;

        for (int i = 0; i < this.GetFocusedLineIndex(); i++)
        {
          totalIndex += this.GetTextLine(i).CharacterCount + 1;
        }

        return totalIndex + _focusedLine.CaretIndex;
      }

      set
      {
        int totalIndex = 0;

        for (int i = 0; i < this.LineCount; i++)
        {
          TextLine textLine = this.GetTextLine(i);
          totalIndex += textLine.CharacterCount + 1;

          if (value <= totalIndex)
          {
            this.FocusLine(textLine);
            int lineIndex = value - totalIndex + textLine.CharacterCount + 1;
            _focusedLine.CaretIndex = Math.Min(Math.Max(0, lineIndex), _focusedLine.CharacterCount + 1);
            break;
          }
        }
      }
    }

    /// <summary>
    /// Assign system focus to the editor.
    /// </summary>
    public void Focus()
    {
      this.UpdateFormatWithPreviousLetter();
      _input.Focus();
    }

    /// <summary>
    /// Return the x position of the focused line's caret
    /// </summary>
    /// <returns>A double representing the x position of the focused line's caret</returns>
    private double GetCaretXPosition()
    {
      return _focusedLine.GetCaretPosition();
    }

    /// <summary>
    /// Splits the editor into two new editors at the current absolute caret position
    /// in the text. 
    /// </summary>
    /// <returns>The newly created SingleBlockEditor</returns>  
    public SingleBlockEditor PartitionAtCaret()
    {
      this.DeleteSelectionAndRaiseEvent();
      return this.Partition(this.GetFocusedLineIndex());
    }

    /// <summary>
    /// Splits the editor into two new editors at the current absolute caret position
    /// in the text. With XHTML this should result in the two new editors being created
    /// with a paragraph between them unless they have to/are being joined (from one
    /// paragraph in the case).
    /// </summary>
    /// <returns>The newly created SingleBlockEditor</returns>    
    private SingleBlockEditor Partition(int line)
    {
      // Create an empty editor to which we will partition at the current caret position
      SingleBlockEditor newEditor = new SingleBlockEditor();

      // We obviously have to set the alignment on the new editor we create as well...
      TextLine newTextLine = newEditor.GetTextLine(0);
      TextLine restOfText = _focusedLine.PartitionAtCaret();

      // PartitationAtCaret() sets the left over text line to have none ending, but since
      // we now know it was because the partition occurs at the end of a paragraph we
      // should set it to a line break instead.
      _focusedLine.EndType = TextLineEndType.LineBreak;

      // Merge the left over text into the empty editor (both to the same textline)
      newTextLine.Merge(restOfText);

      int lineCount = this.LineCount;
      if (lineCount != line + 1)
      {
        // Move all the following lines to the new editor
        for (int i = line + 1; i < lineCount; i++)
        {
          TextLine currentTextLine = this.GetTextLine(line + 1);
          this.RemoveTextLine(line + 1);
          newEditor.AddTextLine(currentTextLine);
        }
      }

      // See if the old left over text plus the remaining text goes
      // beyond the boundary of a line and then needs to be moved to
      // the next line. This means partitions may not show up and
      // clear the first pass, and pressing enter will seem to do something.
      newEditor.CheckTextUnderflow(0);

      newEditor.TextAlignment = _textAlignment;

      return newEditor;
    }

    /// <summary>
    /// Merge another single block editor's text into this one. Typically used when
    /// removing a paragraph from a number of paragraphs in a rich text editor and
    /// moving the contents of that paragraph into the one above.
    /// </summary>
    /// <param name="editor">The editor to merge</param>
    public void Merge(SingleBlockEditor editor)
    {
      this.PutCaretAtEnd();

      int lineIndex = this.LineCount - 1;
      TextLine lastLine = this.GetTextLine(lineIndex);

      TextLine firstLine = editor.GetTextLine(0);
      TextLineEndType endType = firstLine.EndType;

      lastLine.Merge(firstLine);
      lastLine.EndType = endType;

      int lineCount = 1;
      int count = editor.LineCount;
      if (count != 1)
      {
        // Move all the following lines to the new editor
        for (int i = lineCount; i < count; i++)
        {
          TextLine currentTextLine = editor.GetTextLine(1);
          editor.RemoveTextLine(1);
          this.AddTextLine(currentTextLine);
        }
      }

      editor.PutCaretAtStart();

      lastLine.CheckTextOverflow();
      this.CheckTextUnderflow(lineIndex);
    }

    /// <summary>
    /// Associate all the required event handlers for a given line.
    /// </summary>
    /// <param name="line">The line to add handlers for</param>
    private void AttachLineHandlers(TextLine line)
    {
      line.TextOverflow += new TextLine.TextOverflowEventHandler(this.TextLine_TextOverflow);
      line.MouseLeftButtonDown += new MouseButtonEventHandler(this.TextLine_MouseLeftButtonDown);
      line.SelectionDragOverflowedDown += new MouseEventHandler(this.TextLine_SelectionDragOverflowedDown);
      line.SelectionDragOverflowedUp += new MouseEventHandler(this.TextLine_SelectionDragOverflowedUp);
      line.MouseMove += new MouseEventHandler(this.TextLine_MouseMove);
      line.LeftBufferChanged += new RoutedEventHandler(this.TextLine_LeftBufferChanged);
    }

    /// <summary>
    /// Stop listening to all the events from a given textline.
    /// </summary>
    /// <param name="line">The line to remove handlers for</param>
    private void DettachLineHandlers(TextLine line)
    {
      line.TextOverflow -= new TextLine.TextOverflowEventHandler(this.TextLine_TextOverflow);
      line.MouseLeftButtonDown -= new MouseButtonEventHandler(this.TextLine_MouseLeftButtonDown);
      line.SelectionDragOverflowedDown -= new MouseEventHandler(this.TextLine_SelectionDragOverflowedDown);
      line.SelectionDragOverflowedUp -= new MouseEventHandler(this.TextLine_SelectionDragOverflowedUp);
      line.MouseMove -= new MouseEventHandler(this.TextLine_MouseMove);
      line.LeftBufferChanged -= new RoutedEventHandler(this.TextLine_LeftBufferChanged);
    }

    /// <summary>
    /// Updates the smallest left buffer of the paragraph when a line changes it's buffer.
    /// </summary>
    private void TextLine_LeftBufferChanged(object sender, RoutedEventArgs e)
    {
      TextLine line = sender as TextLine;
      if (line != null)
      {
        this.LeftBuffer = line.LeftBuffer;
      }
    }

    /// <summary>
    /// Gets the left buffer for the editor
    /// </summary>
    public double LeftBuffer
    {
      get
      {
        return _buffer;
      }

      private set
      {
        double min = this.FindSmallestBuffer();

        if (min != _buffer)
        {
          _buffer = min;
          this.SafeExecute(this.LeftBufferChanged);
        }
      }
    }

    /// <summary>
    /// Returns the smallest left buffer from the lines in the editor
    /// </summary>
    private double FindSmallestBuffer()
    {
      double min = double.MaxValue;

      for (int i = 0; i < this.LineCount; i++)
      {
        min = Math.Min(min, this.GetTextLine(i).LeftBuffer);
      }

      return min;
    }

    /// <summary>
    /// Listen to this event to know when the editors "LeftBuffer" has changed. Used in the rich text editor
    /// to change the editors buffers based on the largest buffer in the editors.
    /// </summary>
    public event RoutedEventHandler LeftBufferChanged;

    /// <summary>
    /// While the mouse is pressed, moves the selection end to the caret index of the line
    /// under the mouse and updates the selection length.
    /// </summary>
    private void TextLine_MouseMove(object sender, MouseEventArgs e)
    {
      TextLine line = sender as TextLine;
      if (line != null)
      {
        if (TextLine.IsMousePressed)
        {
          _selectionEndIndex = line.CaretIndex;
          this.UpdateSelectionLength();
        }
      }
    }

    private TextLine GetTextLineUnderPoint(Point p)
    {
      if (p.Y < 0)
      {
        return this.GetTextLine(0);
      }

      double totalHeight = 0;
      foreach (UIElement element in this.Children)
      {
        TextLine line = element as TextLine;
        if (line != null)
        {
          if (!line.Height.Equals(double.NaN))
          {
            totalHeight += line.Height;
          }
          else
          {
            totalHeight += line.MinHeight;
          }

          if (totalHeight > p.Y)
          {
            return line;
          }
        }
      }

      return this.GetTextLine(this.LineCount - 1);
    }

    /// <summary>
    /// Toggles the caret on and off
    /// </summary>
    private void CaretTimer_Tick(object sender, EventArgs e)
    {
      Border caret = _focusedLine.GetCaret();

      if (!_skipCaretUpdate)
      {
        if (caret.Background == _caretBrush)
        {
          caret.Background = new SolidColorBrush(Colors.Transparent);
        }
        else
        {
          caret.Background = _caretBrush;
        }
      }
      else
      {
        caret.Background = _caretBrush;
        _skipCaretUpdate = false;
      }
    }

    /// <summary>
    /// When a line overflows, the overflowed text is moved to the start of a new row. Unless there is already another line after the line
    /// where the overflow occurs in which case a new row is inserted next to the line where the overflow 
    /// occurs and the other row is first merged with the overflow and if an overflow of that rows doesn't
    /// occur the rows get split in two and the first half of the second row gets moved to the new row.
    /// </summary>
    private void TextLine_TextOverflow(object sender, TextOverflowEventArgs e)
    {
      TextLine line = sender as TextLine;
      if (line != null)
      {
        int totalIndex = this.CalculateAbsoluteIndex(this.GetFocusedLineIndex(), _focusedLine.CaretIndex);

        int oldLineIndex = this.Children.IndexOf(line);

        TextLine newLine = new TextLine();

        newLine.TextAlignment = _textAlignment;
        newLine.SetWidth(this.Width);

        // Set the new line to use a transparent caret - this way we can
        // avoid having carets showing up on lines we are not currently navigating in when shifting
        // when holding shift around lines.
        newLine.GetCaret().Background = new SolidColorBrush(Colors.Transparent);

        // Copy the end type of the overflowing line
        newLine.EndType = line.EndType;

        if (oldLineIndex != this.Children.Count - 1 && e.OldEndType != TextLineEndType.LineBreak)
        {
          // If there is a line after the line currently overflowing move on to that one
          // to save having to create a new line as well as before the current line.
          newLine = this.GetTextLine(oldLineIndex);
        }
        else
        {
          // Otherwise create and insert a new line after the line currently overflowing
          this.AttachLineHandlers(newLine);
          int lineIndex = this.GetLineIndex(line);
          this.Children.Insert(lineIndex + 2, newLine);
        }

        if (e.OverflowedText.Count > 0 && newLine.CharacterCount != 0 && e.OldEndType == TextLineEndType.WrappingAtWordBreak)
        {
          int oldTextCount = e.OverflowedText.Count;
          Run lastRun = e.OverflowedText[oldTextCount - 1];
          if (!lastRun.Text.EndsWith(" "))
          {
            // We can't have the overflow starting without a space ever, it breaks all right alignment if we
            // do, having a space in the start of a run is fine - nobody notices.
            lastRun.Text = lastRun.Text + " ";
          }
        }

        // Put the overflow at the start of the new line
        for (int iterator = e.OverflowedText.Count - 1; iterator >= 0; iterator--)
        {
          Run overflowedText = e.OverflowedText[iterator];
          if (Formats.HasFormat(overflowedText))
          {
            newLine.AddRun(overflowedText, true);
          }
          else
          {
            newLine.AddRun(overflowedText);
          }
        }

        newLine.CheckTextOverflow();

        this.UpdateSelectionStartAndLength();
        int lineIndexAtEnd;
        int subIndex = this.CalculateSubIndex(totalIndex, out lineIndexAtEnd);
        this.FocusLine(this.GetTextLine(lineIndexAtEnd));
        _focusedLine.CaretIndex = subIndex;
      }
    }

    private void UpdateSelectionStartAndLength()
    {
      if (this.HasSelection())
      {
        // Safe selection length and update the start, this 
        // recalculates the selection end based on the selection start and 
        // the bogus length value
        int length = _selectionLength;
        this.UpdateSelectionStartInfo();
        this.SelectionLength = length;
      }
    }

    /// <summary>
    /// Sets the caret and starts a new selection on the line that was pressed.
    /// </summary>
    private void TextLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      TextLine line = sender as TextLine;

      if (line != null)
      {
        int startIndex = line.SelectionStartIndex;
        this.DeSelectAndRaiseEvent();

        line.SelectionStartIndex = startIndex;
        line.SelectionEndIndex = startIndex;

        // Focus a new line if the user selects a new line with the mouse
        this.FocusLine(line);

        _selectionStartLine = this.GetFocusedLineIndex();
        _selectionEndLine = _selectionStartLine;
        _selectionStartIndex = _focusedLine.CaretIndex;
        _selectionEndIndex = _selectionStartIndex;

        this.SafeExecute(this.SelectionDragStarted);

        _largestCaretPosition = this.GetCaretXPosition();
      }
    }

    /// <summary>
    /// This extended version of the input box is used to intercept key presses and give them
    /// to the editor before the textbox itself.
    /// </summary>
    private class KeyEventTextBox : TextBox
    {
      public KeyEventTextBox()
      {
        // WPF's TextBox handles its editing keys before OnKeyDown, which then never runs for them; this
        // handler runs after the box for every key, as OnKeyDown did in Silverlight
        this.AddHandler(KeyDownEvent, new KeyEventHandler((sender, e) => this.OnKeyPressed(e)), true);
      }

      protected override void OnPreviewKeyDown(KeyEventArgs e)
      {
        base.OnPreviewKeyDown(e);

        // WPF's box breaks the line on Enter as on Shift+Enter: here only Shift+Enter does, and Enter is
        // left to the editor that starts a new paragraph or list item
        if (e.Key == Key.Enter && !_holdingShift)
        {
          e.Handled = true;
        }
      }

      public event KeyEventHandler KeyPressed;

      private void OnKeyPressed(KeyEventArgs e)
      {
        KeyEventHandler handler = this.KeyPressed;
        if (handler != null)
        {
          handler(this, e);
        }
      }
    }

    /// <summary>
    /// Handles relevant key presses.
    /// </summary>
    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
      _skipCaretUpdate = true;
      _focusedLine.GetCaret().Background = _caretBrush;

      // If the caret is outside of the textbox or otherwise is invisible this makes it visible.
      _focusedLine.GetCaret().Visibility = Visibility.Visible;

      switch (e.Key)
      {
        case Key.Left:
          this.MoveCaretLeft(_holdingShift);
          break;

        case Key.Right:
          this.MoveCaretRight(_holdingShift);
          break;

        case Key.Up:
          this.MoveCaretUp(_holdingShift);
          break;

        case Key.Down:
          this.MoveCaretDown(_holdingShift);
          break;

        case Key.Back:
          this.Backspace();
          break;

        case Key.Delete:
          this.Delete();
          break;

        case Key.Home:
          this.HandleHomeKeyDown();
          break;

        case Key.End:
          this.HandleEndKeyDown();
          break;

        case Key.LeftShift: case Key.RightShift:
          _holdingShift = true;
          break;

        case Key.LeftCtrl: case Key.RightCtrl:
          _holdingCtrl = true;
          break;

        case Key.A:
          if (_holdingCtrl)
          {
            this.SelectAll();
            this.PutCaretAtEnd();
          }
          break;

        case Key.C:
          if (_holdingCtrl)
          {
            Clipboard.SetText(this.SelectedText);

            this.SafeExecute(this.TextCopied);
          }
          break;

        case Key.V:
          // Have to set modifier keys in order for event to propagate, but never needed really anywhere else
          if (_holdingCtrl)
          {
            _holdingCtrl = false;
            e.Handled = false;
            this.Input_TextChanged(_input, null);
            _holdingCtrl = true;
          }
          break;

        case Key.B:
          if (_holdingCtrl)
          {
            e.Handled = true;
          }
          break;
      }

      _focusedLine.GetCaret().Visibility = Visibility.Visible;
    }

    private void Input_KeyUp(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.LeftShift: case Key.RightShift:
          _holdingShift = false;
          break;

        case Key.LeftCtrl: case Key.RightCtrl:
          _holdingCtrl = false;
          break;
      }
    }

    /// <summary>
    /// Used so the user of the editor can listen in on it and see if text is being copied
    /// to the clipboard. This is used (and required) to make cursors inside of the rich text (web) editor.
    /// </summary>
    public event RoutedEventHandler TextCopied;

    private delegate void ApplyFormattingDelegate(TextLine line, object o);

    /// <summary>
    /// Execute the lambda provided on all textlines included in the current selection.
    /// </summary>
    /// <param name="action">A delegate that needs to match the ApplyFormatting delegate</param>
    /// <param name="o">An object of some kind that will get passed to the delegate</param>
    private void ApplyFormatting(ApplyFormattingDelegate action, object o)
    {
      if (this.HasSelection())
      {
        int lineIndex = this.GetFocusedLineIndex();

        int index = this.CalculateAbsoluteIndex(lineIndex, _focusedLine.CaretIndex);

        int currentLine = Math.Max(0, Math.Min(_selectionStartLine, _selectionEndLine));
        for (int i = currentLine; i <= Math.Min(this.LineCount - 1, Math.Max(_selectionStartLine, _selectionEndLine)); i++)
        {
          action(this.GetTextLine(i), o);
        }

        this.GetTextLine(currentLine).CheckTextOverflow();

        this.CheckTextUnderflow(Math.Max(0, currentLine - 1));
        int newLineIndex;
        int subIndex = this.CalculateSubIndex(index, out newLineIndex);

        this.FocusLine(this.GetTextLine(newLineIndex));
        _focusedLine.CaretIndex = subIndex;
      }
    }

    /// <summary>
    /// Floating run is a hack. When text is pasted into the mid of a line it is created as one or
    /// several runs and the styles are attached. In the same way when a "floating" run is created its
    /// styles are also set. The next letter is however then bundled into that run in the TextLine_TextChanged
    /// event.
    /// </summary>
    private void UpdateFloatingRun()
    {
      if (_floatingRun == null)
      {
        _floatingRun = new Run();
      }

      _floatingRun.FontWeight = this.CurrentFontWeight;

      if (this.CurrentFontFamily != null)
      {
        _floatingRun.FontFamily = this.CurrentFontFamily;
      }

      if (this.CurrentFontSize > 0)
      {
        _floatingRun.FontSize = this.CurrentFontSize;
      }

      _floatingRun.FontStyle = this.CurrentFontStyle;
      _floatingRun.Foreground = this.CurrentForeground;
      _floatingRun.TextDecorations = this.CurrentTextDecorations;
      Formats.SetBackground(_floatingRun, this.CurrentBackground);
    }

    private void ApplyFontWeightToLine(TextLine line, object fontWeight)
    {
      line.ApplyFontWeight((FontWeight)fontWeight);
    }

    public void ApplyFontWeight(FontWeight fontWeight)
    {
      this.ApplyFormatting(this.ApplyFontWeightToLine, fontWeight);
      this.CurrentFontWeight = fontWeight;
      this.UpdateFloatingRun();
    }

    private void ApplyFontFamilyToLine(TextLine line, object fontFamily)
    {
      line.ApplyFontFamily((FontFamily)fontFamily);
    }

    public void ApplyFontFamily(FontFamily fontFamily)
    {
      this.ApplyFormatting(this.ApplyFontFamilyToLine, fontFamily);
      this.CurrentFontFamily = fontFamily;
      this.UpdateFloatingRun();
    }

    private void ApplyFontSizeToLine(TextLine line, object fontSize)
    {
      line.ApplyFontSize((double)fontSize);
    }

    public void ApplyFontSize(double fontSize)
    {
      this.ApplyFormatting(this.ApplyFontSizeToLine, fontSize);
      this.CurrentFontSize = fontSize;
      this.UpdateFloatingRun();
    }

    private void ApplyFontStyleToLine(TextLine line, object fontStyle)
    {
      line.ApplyFontStyle((FontStyle)fontStyle);
    }

    public void ApplyFontStyle(FontStyle fontStyle)
    {
      this.ApplyFormatting(this.ApplyFontStyleToLine, fontStyle);
      this.CurrentFontStyle = fontStyle;
      this.UpdateFloatingRun();
    }

    private void ApplyTextDecorationsToLine(TextLine line, object textDecorations)
    {
      line.ApplyTextDecorations((TextDecorationCollection)textDecorations);
    }

    public void ApplyTextDecorations(TextDecorationCollection textDecorations)
    {
      this.ApplyFormatting(this.ApplyTextDecorationsToLine, textDecorations);
      this.CurrentTextDecorations = textDecorations;
      this.UpdateFloatingRun();
    }

    private void ApplyForegroundToLine(TextLine line, object foreground)
    {
      line.ApplyForeground((Brush)foreground);
    }

    public void ApplyForeground(Brush foreground)
    {
      this.ApplyFormatting(this.ApplyForegroundToLine, foreground);
      this.CurrentForeground = foreground;
      this.UpdateFloatingRun();
    }

    private void ApplyBackgroundToLine(TextLine line, object background)
    {
      line.ApplyBackground((Brush)background);
    }

    public void ApplyBackground(Brush background)
    {
      this.ApplyFormatting(this.ApplyBackgroundToLine, background);
      this.CurrentBackground = background;
      this.UpdateFloatingRun();
    }

    private void ApplyHyperlinkToLine(TextLine line, object hyperlink)
    {
      line.ApplyHyperlink((string)hyperlink);
    }

    public void ApplyHyperlink(string hyperlink)
    {
      if (this.HasSelection())
      {
        this.ApplyFormatting(this.ApplyHyperlinkToLine, hyperlink);
      }
      else
      {
        // If we don't have a selection we need to find the entire range that the hyperlink the caret is on should be applied to
        int startLine;
        int startIndex;

        this.GetHyperlinkStartIndex(out startLine, out startIndex);

        _selectionStartLine = startLine;
        _selectionStartIndex = startIndex;

        _selectionEndLine = startLine;
        _selectionEndIndex = _focusedLine.CaretIndex;

        this.UpdateSelection();
        this.ApplyFormatting(this.ApplyHyperlinkToLine, hyperlink);
      }

      this.CurrentHyperlink = hyperlink;
    }

    public FontWeight CurrentFontWeight
    {
      get
      {
        return _currentFontWeight;
      }

      private set
      {
        if (_currentFontWeight != value)
        {
          _currentFontWeight = value;
          this.OnTextFormatChanged(TextFormatChangeType.FontWeight);
        }
      }
    }

    public FontFamily CurrentFontFamily
    {
      get
      {
        return _currentFontFamily;
      }

      private set
      {
        if (_currentFontFamily != value)
        {
          _currentFontFamily = value;
          this.OnTextFormatChanged(TextFormatChangeType.FontFamily);
        }
      }
    }

    public double CurrentFontSize
    {
      get
      {
        return _currentFontSize;
      }

      private set
      {
        if (_currentFontSize != value)
        {
          _currentFontSize = value;
          this.OnTextFormatChanged(TextFormatChangeType.FontSize);
        }
      }
    }

    public FontStyle CurrentFontStyle
    {
      get
      {
        return _currentFontStyle;
      }

      private set
      {
        if (_currentFontStyle != value)
        {
          _currentFontStyle = value;
          this.OnTextFormatChanged(TextFormatChangeType.FontStyle);
        }
      }
    }

    public TextDecorationCollection CurrentTextDecorations
    {
      get
      {
        return _currentTextDecorations;
      }

      private set
      {
        if (_currentTextDecorations != value)
        {
          _currentTextDecorations = value;
          this.OnTextFormatChanged(TextFormatChangeType.TextDecorations);
        }
      }
    }

    public Brush CurrentForeground
    {
      get
      {
        return _currentForeground;
      }

      private set
      {
        if (_currentForeground != value)
        {
          _currentForeground = value;
          this.OnTextFormatChanged(TextFormatChangeType.Foreground);
        }
      }
    }

    public Brush CurrentBackground
    {
      get
      {
        return _currentBackground;
      }

      private set
      {
        if (_currentBackground != value)
        {
          _currentBackground = value;
          this.OnTextFormatChanged(TextFormatChangeType.Background);
        }
      }
    }

    public string CurrentHyperlink
    {
      get
      {
        return _currentHyperlink;
      }

      private set
      {
        _currentHyperlink = value;
        this.OnTextFormatChanged(TextFormatChangeType.Hyperlink);
      }
    }

    internal virtual void OnTextFormatChanged(TextFormatChangeType changeType)
    {
      EventHandler<TextFormatChangedEventArgs> handler = this.TextFormatChanged;
      if (handler != null)
      {
        handler(this, new TextFormatChangedEventArgs(changeType));
      }
    }

    public event EventHandler<TextFormatChangedEventArgs> TextFormatChanged;

    /// <summary>
    /// Called when we are wanting to know exactly where a hyperlink starts, or to know where it starts so a new one should be applied from the next character.
    /// </summary>
    /// <param name="line">The line the hyperlink index is on.</param>
    /// <param name="index">The index on the line the hyperlink index is on.</param>
    private void GetHyperlinkStartIndex(out int line, out int index)
    {
      TextLine focusedLine = _focusedLine;
      int focusCaretIndex = focusedLine.CaretIndex;

      if (this.HasSelection())
      {
        line = _selectionStartLine;
        focusedLine = this.GetTextLine(line);
        focusCaretIndex = _selectionStartIndex;
      }
      else
      {
        line = this.GetLineIndex(_focusedLine);
      }

      index = focusedLine.GetHyperlinkStartIndex(focusCaretIndex);
    }

    /// <summary>
    /// Called when we are wanting to know exactly where a hyperlink ends, or to know where it ends so it doesn't get confused with another hyperlink or similar.
    /// </summary>
    /// <param name="line">The line the hyperlink index is on.</param>
    /// <param name="index">The index on the line the hyperlink index is on.</param>
    private void GetHyperlinkEndIndex(out int line, out int index)
    {
      TextLine focusedLine = _focusedLine;
      int focusCaretIndex = focusedLine.CaretIndex;

      if (this.HasSelection())
      {
        line = _selectionStartLine;
        focusedLine = this.GetTextLine(line);
        focusCaretIndex = _selectionStartIndex;
      }
      else
      {
        line = this.GetLineIndex(_focusedLine);
      }

      index = focusedLine.GetHyperlinkEndIndex(focusCaretIndex);
    }

    public void RemoveHyperlink()
    {
      this.EditHyperlink(null);
    }

    public void EditHyperlink(string newHyperlink)
    {
      if (_currentHyperlink != null)
      {
        int startLine;
        int startIndex;

        this.GetHyperlinkStartIndex(out startLine, out startIndex);

        int endLine;
        int endIndex;

        this.GetHyperlinkEndIndex(out endLine, out endIndex);

        _focusedLine.EditHyperlink(startIndex, endIndex, newHyperlink);

        if (newHyperlink != null)
        {
          _selectionStartLine = startLine;
          _selectionStartIndex = startIndex;

          _selectionEndLine = endLine;
          _selectionEndIndex = endIndex;

          _focusedLine.CaretIndex = _selectionEndIndex;

          this.UpdateSelection();
        }

        this.CurrentHyperlink = newHyperlink;
      }
    }

    private void UpdateFormatWithPreviousLetter()
    {
      Run runToGetFormatFrom = _floatingRun ?? _focusedLine.GetRunWithCaret();

      if (runToGetFormatFrom != null)
      {
        string hyperlink = Formats.GetHyperlink(runToGetFormatFrom);
        Brush background = Formats.GetBackground(runToGetFormatFrom);

        this.CurrentFontWeight = runToGetFormatFrom.FontWeight;
        this.CurrentFontFamily = runToGetFormatFrom.FontFamily;
        this.CurrentFontSize = runToGetFormatFrom.FontSize;
        this.CurrentFontStyle = runToGetFormatFrom.FontStyle;
        this.CurrentHyperlink = hyperlink;

        if (background != null)
        {
          this.CurrentBackground = background;
        }
        else
        {
          this.CurrentBackground = new SolidColorBrush(Colors.Transparent);
        }

        if (hyperlink != null)
        {
          this.CurrentTextDecorations = Formats.GetActualTextDecorations(runToGetFormatFrom);

          if (runToGetFormatFrom.Foreground.Equals(this.GetTextLine(0).HyperlinkForeground))
          {
            this.CurrentForeground = this.GetTextLine(0).DefaultForeground;
          }
          else
          {
            this.CurrentForeground = runToGetFormatFrom.Foreground;
          }
        }
        else
        {
          this.CurrentTextDecorations = runToGetFormatFrom.TextDecorations;
          this.CurrentForeground = runToGetFormatFrom.Foreground;
        }
      }
    }

    #region - Caret overflow events (causes focus changes to other blocks etc)

    public event RoutedEventHandler OverflowedGoingLeft;

    public event RoutedEventHandler OverflowedGoingRight;

    public event EventHandler<CaretOverflowEventArgs> OverflowedGoingDown;

    public event EventHandler<CaretOverflowEventArgs> OverflowedGoingUp;

    #endregion // Caret overflow events

    /// <summary>
    /// This function is used in the case the user start holding shift and then starts moving
    /// the caret using the arrow keys. If this is not the case then we don't actually have any
    /// selection. If this is the case we turn on the selection start to the current caret position
    /// before we move the caret.
    /// </summary>
    private void StartSelectionIfNeeded()
    {
      if (_holdingShift && !this.HasSelection())
      {
        this.SafeExecute(this.SelectionDragStarted);
        _selectionStartLine = this.GetFocusedLineIndex();
        _selectionStartIndex = _focusedLine.CaretIndex;
      }
    }

    #region - Caret move functions

    private void MoveCaretLeft(bool changeSelection)
    {
      this.StartSelectionIfNeeded();

      int textLineIndex = this.GetFocusedLineIndex();

      if (textLineIndex == 0 && _focusedLine.CaretIndex == 0)
      {
        if (!changeSelection)
        {
          this.DeSelectAndRaiseEvent();
        }

        this.SafeExecute(this.OverflowedGoingLeft);
        return;
      }

      if (!this.HasSelection())
      {
        this.SetSelectionStartToCaretNoUpdate();
      }

      if (_holdingCtrl)
      {
        int totalIndex = this.CalculateAbsoluteIndex(this.GetFocusedLineIndex(), _focusedLine.CaretIndex);
        int index = this.GetPreviousWordStart(totalIndex);

        int textLineIndexAtIndex;
        int subIndex = CalculateSubIndex(index, out textLineIndexAtIndex);

        TextLine line = this.GetTextLine(textLineIndexAtIndex);
        line.CaretIndex = subIndex;

        this.FocusLine(line);
        _focusedLine.CaretIndex = subIndex;
      }
      else
      {
        int focusedLineIndex = _focusedLine.CaretIndex;
        focusedLineIndex--;
        if (focusedLineIndex < 0)
        {
          textLineIndex--;
          TextLine previousLine = this.GetTextLine(textLineIndex);

          previousLine.CaretIndex = previousLine.CharacterCount;
          this.FocusLine(previousLine);
        }
        else
        {
          _focusedLine.CaretIndex = focusedLineIndex;
        }
      }

      _largestCaretPosition = 0;

      if (changeSelection)
      {
        this.PutSelectionEndAtCaret();
      }
      else
      {
        this.DeSelectAndRaiseEvent();
        this.UpdateFormatWithPreviousLetter();
      }

      _largestCaretPosition = this.GetCaretXPosition();
    }

    private void MoveCaretRight(bool changeSelection)
    {
      this.StartSelectionIfNeeded();

      int textLineIndex = this.GetFocusedLineIndex();

      if (textLineIndex == this.LineCount - 1 && _focusedLine.IsIndexAtEndOfLine(_focusedLine.CaretIndex))
      {
        if (!changeSelection)
        {
          this.DeSelectAndRaiseEvent();
        }

        this.SafeExecute(this.OverflowedGoingRight);
        return;
      }

      if (!this.HasSelection())
      {
        this.SetSelectionStartToCaretNoUpdate();
      }

      if (_holdingCtrl)
      {
        int totalIndex = this.CalculateAbsoluteIndex(this.GetFocusedLineIndex(), _focusedLine.CaretIndex);
        int index = this.GetNextWordStart(totalIndex);

        int textLineIndexAtIndex;
        int subIndex = CalculateSubIndex(index, out textLineIndexAtIndex);

        TextLine line = this.GetTextLine(textLineIndexAtIndex);
        line.CaretIndex = subIndex;

        this.FocusLine(line);
        _focusedLine.CaretIndex = subIndex;
      }
      else
      {
        int focusedLineIndex = _focusedLine.CaretIndex;
        focusedLineIndex++;
        if (_focusedLine.IsIndexAtEndOfLine(focusedLineIndex - 1))
        {
          textLineIndex++;
          TextLine nextLine = this.GetTextLine(textLineIndex);

          nextLine.CaretIndex = 0;
          this.FocusLine(nextLine);
        }
        else
        {
          _focusedLine.CaretIndex = focusedLineIndex;
        }

      }

      _largestCaretPosition = 0;

      if (changeSelection)
      {
        this.PutSelectionEndAtCaret();
      }
      else
      {
        this.DeSelectAndRaiseEvent();
        this.UpdateFormatWithPreviousLetter();
      }

      _largestCaretPosition = this.GetCaretXPosition();
    }

    private void MoveCaretUp(bool changeSelection)
    {
      this.StartSelectionIfNeeded();

      int textLineIndex = this.GetFocusedLineIndex();

      if (textLineIndex == 0)
      {
        if (!changeSelection)
        {
          this.DeSelectAndRaiseEvent();
        }

        this.RaiseCaretOverflow(this.OverflowedGoingUp);
        return;
      }

      if (!this.HasSelection())
      {
        this.SetSelectionStartToCaretNoUpdate();
      }

      double caretPosition = _focusedLine.GetCaretPosition();

      if (_largestCaretPosition == 0)
      {
        _largestCaretPosition = caretPosition;
      }
      else
      {
        caretPosition = Math.Max(caretPosition, _largestCaretPosition);
      }

      textLineIndex--;
      this.FocusLine(this.GetTextLine(textLineIndex));

      int index = _focusedLine.GetCaretIndex(caretPosition);
      _focusedLine.CaretIndex = index;

      double userPreferedCaretPosition = _largestCaretPosition;
      _largestCaretPosition = 0;

      if (changeSelection)
      {
        this.PutSelectionEndAtCaret();
      }
      else
      {
        this.DeSelectAndRaiseEvent();
        this.UpdateFormatWithPreviousLetter();
      }

      _largestCaretPosition = userPreferedCaretPosition;
    }

    private void MoveCaretDown(bool changeSelection)
    {
      this.StartSelectionIfNeeded();

      int textLineIndex = this.GetFocusedLineIndex();

      if (textLineIndex == this.LineCount - 1)
      {
        if (!changeSelection)
        {
          this.DeSelectAndRaiseEvent();
        }

        this.RaiseCaretOverflow(this.OverflowedGoingDown);
        return;
      }

      if (!this.HasSelection())
      {
        this.SetSelectionStartToCaretNoUpdate();
      }

      double caretPosition = _focusedLine.GetCaretPosition();

      if (_largestCaretPosition == 0)
      {
        _largestCaretPosition = caretPosition;
      }
      else
      {
        caretPosition = Math.Max(caretPosition, _largestCaretPosition);
      }

      textLineIndex++;
      this.FocusLine(this.GetTextLine(textLineIndex));

      _focusedLine.CaretIndex = _focusedLine.GetCaretIndex(caretPosition);

      double userPreferedCaretPosition = _largestCaretPosition;
      _largestCaretPosition = 0;

      if (changeSelection)
      {
        this.PutSelectionEndAtCaret();
      }
      else
      {
        this.DeSelectAndRaiseEvent();
        this.UpdateFormatWithPreviousLetter();
      }

      _largestCaretPosition = userPreferedCaretPosition;
    }

    private void RaiseCaretOverflow(EventHandler<CaretOverflowEventArgs> handler)
    {
      if (handler != null)
      {
        double largerCaretPosition = Math.Max(_largestCaretPosition, this.GetCaretXPosition());
        CaretOverflowEventArgs eventArgs = new CaretOverflowEventArgs(largerCaretPosition, _largestCaretPosition);
        handler(this, eventArgs);
      }
    }

    private void HandleHomeKeyDown()
    {
      this.StartSelectionIfNeeded();

      if (!_holdingShift)
      {
        this.DeSelectAndRaiseEvent();
      }

      if (!this.HasSelection())
      {
        this.SetSelectionStartToCaretNoUpdate();
      }

      if (_holdingCtrl)
      {
        this.FocusLine(this.GetTextLine(0));
      }

      _focusedLine.CaretIndex = 0;
      _largestCaretPosition = 0;

      if (_holdingShift)
      {
        this.PutSelectionEndAtCaret();
      }
      else
      {
        this.DeSelectAndRaiseEvent();
        this.UpdateFormatWithPreviousLetter();
      }
    }

    private void HandleEndKeyDown()
    {
      this.StartSelectionIfNeeded();

      if (!_holdingShift)
      {
        this.DeSelectAndRaiseEvent();
      }

      if (!this.HasSelection())
      {
        this.SetSelectionStartToCaretNoUpdate();
      }

      if (_holdingCtrl)
      {
        this.FocusLine(this.GetTextLine(this.LineCount - 1));
      }

      _focusedLine.CaretIndex = _focusedLine.CharacterCount;
      _largestCaretPosition = 0;

      if (_holdingShift)
      {
        this.PutSelectionEndAtCaret();
      }
      else
      {
        this.DeSelectAndRaiseEvent();
        this.UpdateFormatWithPreviousLetter();
      }
    }

    #endregion // Caret move functions

    #region - Edge caret functions

    internal void PutCaretAtStart()
    {
      this.FocusLine(this.GetTextLine(0));
      _focusedLine.CaretIndex = 0;
      this.UpdateFormatWithPreviousLetter();
      _focusedLine.GetCaret().Background = _caretBrush;
    }

    internal void PutCaretAtEnd()
    {
      this.FocusLine(this.GetTextLine(this.LineCount - 1));
      _focusedLine.CaretIndex = _focusedLine.CharacterCount;
      this.UpdateFormatWithPreviousLetter();
      _focusedLine.GetCaret().Background = _caretBrush;
    }

    internal void PutCaretOnTopLine(double xPosition, double largestCaretXPosition)
    {
      _largestCaretPosition = largestCaretXPosition;

      this.FocusLine(this.GetTextLine(0));

      int index = _focusedLine.GetCaretIndex(xPosition);
      _focusedLine.CaretIndex = index;

      this.UpdateFormatWithPreviousLetter();
      _focusedLine.GetCaret().Background = _caretBrush;
    }

    internal void PutCaretOnBottomLine(double xPosition, double largestCaretXPosition)
    {
      _largestCaretPosition = largestCaretXPosition;

      this.FocusLine(this.GetTextLine(this.LineCount - 1));

      int index = _focusedLine.GetCaretIndex(xPosition);
      _focusedLine.CaretIndex = index;
      this.UpdateFormatWithPreviousLetter();
      _focusedLine.GetCaret().Background = _caretBrush;
    }

    #endregion // Edge carets functions

    #region - Drag select functions

    /// <summary>
    /// Used to tell anyone listening to this control that we're selecting up with the mouse and have
    /// reached the end of the current textline.
    /// </summary>
    public event MouseEventHandler SelectionDragOverflowUp;

    /// <summary>
    /// Used to tell anyone listening to this control that we are selecting down with the mouse
    /// and have reached the end of the current textline.
    /// </summary>
    public event MouseEventHandler SelectionDragOverflowDown;

    /// <summary>
    /// Used to tell anyone listening to this control that we have been 
    /// selecting up or down with the mouse and have started a selection.
    /// </summary>
    public event RoutedEventHandler SelectionDragStarted;

    /// <summary>
    /// Called when the mouse button has left the textline while left-mouse button is down down.
    /// This means we will want to
    /// * Capture the mouse from the textline and redirect it to the new textlines in this editor
    /// * Hide or update the carets so we only have the caret on the last line indicate where the selection ends.
    /// * Make the new blocks selected.
    /// </summary>
    private void TextLine_SelectionDragOverflowedDown(object sender, MouseEventArgs e)
    {
      TextLine line = sender as TextLine;

      if (line != null)
      {
        int oldIndex = this.GetLineIndex(line);

        TextLine newLine = this.GetTextLineUnderPoint(e.GetPosition(this));
        int newIndex = this.GetLineIndex(newLine);

        _selectionEndLine = newIndex;

        if (_selectionStartLine < newIndex)
        {
          if (newLine != line)
          {
            line.SetSelectionEndToEnd();
            newLine.SetSelectionEndToStart();
          }

          newLine.SetSelectionStartToStart();

          for (int i = oldIndex + 1; i < newIndex; i++)
          {
            this.GetTextLine(i).SelectAll();
          }
        }
        else if (_selectionStartLine >= newIndex)
        {
          for (int i = oldIndex; i < newIndex; i++)
          {
            this.GetTextLine(i).DeselectAll();
          }
        }

        line.ReleaseMouseCapture();
        newLine.CaptureMouse();

        this.FocusLine(newLine);

        // When setting the caret we need to know if there is only one line we are focusing
        // or several, if there is only one line we focus we don't know for sure if we should
        if (newLine != line)
        {
          _focusedLine.CaretIndex = 0;
        }

        if (line == this.GetTextLine(this.LineCount - 1))
        {
          newLine.ReleaseMouseCapture();
          this.OnSelectionDragOverflowDown(e);
        }
      }
    }

    private void OnSelectionDragOverflowDown(MouseEventArgs e)
    {
      MouseEventHandler handler = this.SelectionDragOverflowDown;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    /// <summary>
    /// Called when the mouse button has left the textline while left-mouse button is down.
    /// This means we will want to
    /// * Capture the mouse from the textline and redirect it to the new textlines in this editor
    /// * Update the selection starts and ends on the existing lines that are now getting selected
    /// * Hide or update the carets so we only have the caret on the last line indicate where the selection ends.
    /// * Make the new blocks selected.
    /// </summary>
    private void TextLine_SelectionDragOverflowedUp(object sender, MouseEventArgs e)
    {
      TextLine line = sender as TextLine;
      if (line != null)
      {
        int oldIndex = this.GetLineIndex(line);

        TextLine newLine = this.GetTextLineUnderPoint(e.GetPosition(this));
        int newIndex = this.GetLineIndex(newLine);

        _selectionEndLine = newIndex;

        if (_selectionStartLine > newIndex)
        {
          if (newLine != line)
          {
            line.SetSelectionEndToStart();
            newLine.SetSelectionEndToEnd();
            newLine.CaretIndex = newLine.CharacterCount;
          }

          newLine.SetSelectionStartToEnd();

          for (int i = newIndex + 1; i < oldIndex; i++)
          {
            this.GetTextLine(i).SelectAll();
          }
        }
        else if (_selectionStartLine <= newIndex)
        {
          for (int i = newIndex + 1; i <= oldIndex; i++)
          {
            this.GetTextLine(i).DeselectAll();
          }

          if (newLine != line)
          {
            newLine.CaretIndex = newLine.CharacterCount;
          }
        }

        line.ReleaseMouseCapture();
        newLine.CaptureMouse();


        this.FocusLine(newLine);

        if (line == this.GetTextLine(0))
        {
          newLine.ReleaseMouseCapture();
          this.OnSelectionDragOverflowUp(e);
        }
      }
    }

    private void OnSelectionDragOverflowUp(MouseEventArgs e)
    {
      MouseEventHandler handler = this.SelectionDragOverflowUp;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    /// <summary>
    /// Used to give mouse capture to the textline under the mouse in the current editor.
    /// </summary>
    public void GiveMouseCapture(MouseEventArgs e)
    {
      TextLine textLine = this.GetTextLineUnderPoint(e.GetPosition(this));

      int selectionStartIndex = textLine.SelectionStartIndex;

      textLine.CaptureMouse();
      this.FocusLine(textLine);
      textLine.UpdateSelectionEnd(e);

      _selectionEndIndex = textLine.SelectionEndIndex;
      _selectionEndLine = this.GetLineIndex(textLine);

      textLine.SelectionStartIndex = selectionStartIndex;
      textLine.SelectionEndIndex = _selectionEndIndex;

      this.UpdateSelection();

      _input.Focus();

      _floatingRun = null;
    }

    #endregion Drag select functions

    #region - Select functions (selectall etc)

    /// <summary>
    /// Deselect all selected text from the caret's current position.
    /// </summary>
    public void DeselectAll()
    {
      if (_selectionEndLine < _selectionStartLine
        || (_selectionStartLine == _selectionEndLine && _selectionEndIndex < _selectionStartIndex))
      {
        _selectionStartLine = _selectionEndLine;
        _selectionStartIndex = _selectionEndIndex;
      }
      else
      {
        _selectionEndLine = _selectionStartLine;
        _selectionEndIndex = _selectionStartIndex;
      }

      this.UpdateSelection();
    }

    /// <summary>
    /// Select all text
    /// </summary>
    public void SelectAll()
    {
      this.PutSelectionStartAtStart();
      this.PutSelectionEndAtEnd();
    }

    /// <summary>
    /// Called when text is deselected through clicking in the editor for example.
    /// Enables to listen to this editor in case we have to clear any temporary
    /// styling that shows something is copied or similar.
    /// </summary>
    public event RoutedEventHandler TextDeselected;

    private void DeSelectAndRaiseEvent()
    {
      this.DeselectAll();
      this.SafeExecute(this.TextDeselected);
    }

    /// <summary>
    /// Determines whether or not we have any text selected or not
    /// </summary>
    private bool HasSelection()
    {
      return !(_selectionStartLine == _selectionEndLine && _selectionStartIndex == _selectionEndIndex);
    }

    /// <summary>
    /// Basically a sugar method that sets the focused caret's position to the first in the selection start
    /// and some variables that need to be in sync when moving the caret but not selecting any text.
    /// </summary>
    private void SetSelectionStartToCaretNoUpdate()
    {
      _selectionStartLine = this.GetFocusedLineIndex();
      _selectionStartIndex = _focusedLine.CaretIndex;
    }

    /// <summary>
    /// Snap the end of the selection to the current caret
    /// </summary>
    internal void PutSelectionEndAtCaret()
    {
      _selectionEndLine = this.GetFocusedLineIndex();
      _selectionEndIndex = _focusedLine.CaretIndex;
      this.UpdateSelection();
    }

    /// <summary>
    /// Update the visual selection to match the current text selection
    /// </summary>
    private void UpdateSelection()
    {
      int selectionStartLine = _selectionStartLine;
      int selectionEndLine = _selectionEndLine;

      if (_selectionEndLine < _selectionStartLine
        || (_selectionStartLine == _selectionEndLine && _selectionEndIndex < _selectionStartIndex))
      {
        selectionStartLine = _selectionEndLine;
        selectionEndLine = _selectionStartLine;
      }

      int lineIndex = 0;
      foreach (object o in this.Children)
      {
        TextLine line = o as TextLine;
        if (line != null)
        {
          if (lineIndex < selectionStartLine || lineIndex > selectionEndLine)
          {
            line.DeselectAll();
          }
          else if (lineIndex > selectionStartLine && lineIndex < selectionEndLine)
          {
            if (_selectionStartLine < _selectionEndLine)
            {
              line.SelectAll();
            }
            else
            {
              line.SelectionEndIndex = 0;
              line.SelectionStartIndex = line.CharacterCount;
            }
          }
          else
          {
            if ((selectionStartLine == selectionEndLine))
            {
              line.SelectionStartIndex = _selectionStartIndex;
              line.SelectionEndIndex = _selectionEndIndex;
            }
            else if (lineIndex == selectionStartLine)
            {
              if (_selectionStartLine < _selectionEndLine)
              {
                line.SetSelectionEndToEnd();
                line.SelectionStartIndex = _selectionStartIndex;
              }
              else
              {
                line.SetSelectionStartToEnd();
                line.SelectionEndIndex = _selectionEndIndex;
              }
            }
            else if (lineIndex == selectionEndLine)
            {
              if (_selectionStartLine < _selectionEndLine)
              {
                line.SetSelectionStartToStart();
                line.SelectionEndIndex = _selectionEndIndex;
              }
              else
              {
                line.SetSelectionEndToStart();
                line.SelectionStartIndex = _selectionStartIndex;
              }
            }

            line.UpdateSelectionPosition();
          }

          lineIndex++;
        }
      }

      this.UpdateSelectionLength();
    }

    /// <summary>
    /// Snap the editors absolute selection end index to the start
    /// of the text in the editor and update visually as well
    /// </summary>
    public void PutSelectionEndAtStart()
    {
      _selectionEndLine = 0;
      _selectionEndIndex = 0;

      this.GetTextLine(0).SelectionEndIndex = 0;

      this.UpdateSelection();
      this.GetTextLine(0).CaretIndex = 0;
    }

    /// <summary>
    /// Snap the editors absolute selection end index to the end
    /// of the text in the editor and update visually as well
    /// </summary>
    public void PutSelectionEndAtEnd()
    {
      _selectionEndLine = this.LineCount - 1;

      TextLine lastLine = this.GetTextLine(_selectionEndLine);
      _selectionEndIndex = lastLine.CharacterCount;

      lastLine.SelectionEndIndex = _selectionEndIndex;

      this.UpdateSelection();
      lastLine.CaretIndex = _selectionEndIndex;
    }

    /// <summary>
    /// Snap the editors absolute selection start index to the end
    /// of the text in the editor and update visually as well
    /// </summary>
    public void PutSelectionStartAtEnd()
    {
      _selectionStartLine = this.LineCount - 1;

      TextLine lastLine = this.GetTextLine(_selectionStartLine);
      _selectionStartIndex = lastLine.CharacterCount;

      lastLine.SelectionStartIndex = _selectionStartIndex;

      this.UpdateSelection();
    }

    /// <summary>
    /// Snap the editors absolute selection start index to the start
    /// of the text in the editor and update visually as well
    /// </summary>
    public void PutSelectionStartAtStart()
    {
      _selectionStartLine = 0;
      _selectionStartIndex = 0;

      this.GetTextLine(0).SelectionStartIndex = 0;

      this.UpdateSelection();
    }

    #endregion // Select functions

    #region OverflowedWithBackspace / OverflowedWithDelete

    /// <summary>
    /// Called when trying to delete text using backspace when there is no text left in the editor.
    /// </summary>
    public event RoutedEventHandler OverflowedWithBackspace;

    /// <summary>
    /// Called when trying to delete text using delete when there is no text left to the right in the editor.
    /// </summary>
    public event RoutedEventHandler OverflowedWithDelete;

    public event EventHandler<SelectedTextDeletedEventArgs> SelectedTextDeleted;

    private void Backspace()
    {
      bool wasHandled = false;

      bool hadSelection = this.HasSelection();

      SelectedTextDeletedEventArgs args = this.DeleteSelectionAndRaiseEvent();

      if (args != null)
      {
        wasHandled = args.Handled;
      }

      if (!wasHandled && !hadSelection)
      {
        OnSelectedTextDeleted();

        int textLineIndex = this.GetFocusedLineIndex();
        if (textLineIndex == 0 && _focusedLine.CaretIndex == 0)
        {
          this.SafeExecute(this.OverflowedWithBackspace);
          return;
        }

        int originalLineIndex = textLineIndex;
        int originalIndex = _focusedLine.CaretIndex;

        int focusedLineIndex = _focusedLine.CaretIndex;
        focusedLineIndex--;
        if (focusedLineIndex < 0)
        {
          textLineIndex--;

          TextLine previousLine = this.GetTextLine(textLineIndex);

          this.FocusLine(previousLine);

          if (_focusedLine.EndType == TextLineEndType.LineBreak)
          {
            _focusedLine.EndType = TextLineEndType.WrappingAtWordBreak;
          }

          previousLine.CaretIndex = previousLine.CharacterCount;

          if (previousLine.IsLongWordOverflow)
          {
            previousLine.CaretIndex = previousLine.CharacterCount - 1;
          }
        }
        else
        {
          _focusedLine.CaretIndex = focusedLineIndex;
        }

        this.DeleteRange(textLineIndex, _focusedLine.CaretIndex, originalLineIndex, originalIndex);
        _largestCaretPosition = 0;
      }
    }

    private void Delete()
    {
      if (this.HasSelection())
      {
        // Will always delete the selection due to two keys can't do it at the same time
        this.DeleteSelectionAndRaiseEvent();
        return;
      }

      int textLineIndex = this.GetFocusedLineIndex();

      int focusedLineIndex = _focusedLine.CaretIndex;

      if (textLineIndex == this.LineCount - 1 && focusedLineIndex == _focusedLine.CharacterCount)
      {
        this.SafeExecute(this.OverflowedWithDelete);
        return;
      }

      focusedLineIndex++;

      if (_focusedLine.IsIndexAtEndOfLine(focusedLineIndex - 1))
      {
        textLineIndex++;

        // Move caret to beginning of next line to avoid having carets on two lines.
        int lineCaretIndex = 0;

        if (_focusedLine.IsLongWordOverflow)
        {
          lineCaretIndex = 1;
        }

        if (_focusedLine.EndType == TextLineEndType.LineBreak)
        {
          _focusedLine.EndType = TextLineEndType.WrappingAtWordBreak;
        }

        this.FocusLine(this.GetTextLine(textLineIndex));
        _focusedLine.CaretIndex = lineCaretIndex;
      }
      else
      {
        _focusedLine.CaretIndex = focusedLineIndex;
      }

      _largestCaretPosition = 0;
      this.Backspace();
    }

    #endregion // OverflowedWithBackspace / OverflowedWithDelete

    private SelectedTextDeletedEventArgs DeleteSelectionAndRaiseEvent()
    {
      SelectedTextDeletedEventArgs caught = null;
      if (_canDeleteSelection)
      {
        _canDeleteSelection = false;
        caught = this.OnSelectedTextDeleted();

        if (this.HasSelection())
        {
          int startLine = _selectionStartLine;
          int startIndex = _selectionStartIndex;

          int endLine = _selectionEndLine;
          int endIndex = _selectionEndIndex;

          if (_selectionEndLine < _selectionStartLine
            || (_selectionStartLine == _selectionEndLine && _selectionEndIndex < _selectionStartIndex))
          {
            startLine = _selectionEndLine;
            startIndex = _selectionEndIndex;

            endLine = _selectionStartLine;
            endIndex = _selectionStartIndex;
          }

          this.DeleteRange(startLine, startIndex, endLine, endIndex);
          this.DeSelectAndRaiseEvent();
          _largestCaretPosition = 0;
        }

        _canDeleteSelection = true;
      }

      return caught;
    }

    /// <summary>
    /// Called to delete the current selection from the editor.
    /// </summary>
    public void DeleteSelection()
    {
      if (this.HasSelection())
      {
        int startLine = _selectionStartLine;
        int startIndex = _selectionStartIndex;

        int endLine = _selectionEndLine;
        int endIndex = _selectionEndIndex;

        if (_selectionEndLine < _selectionStartLine
          || (_selectionStartLine == _selectionEndLine && _selectionEndIndex < _selectionStartIndex))
        {
          startLine = _selectionEndLine;
          startIndex = _selectionEndIndex;

          endLine = _selectionStartLine;
          endIndex = _selectionStartIndex;
        }

        this.DeleteRange(startLine, startIndex, endLine, endIndex);
        _largestCaretPosition = 0;
      }
    }

    private SelectedTextDeletedEventArgs OnSelectedTextDeleted()
    {
      EventHandler<SelectedTextDeletedEventArgs> handler = this.SelectedTextDeleted;
      SelectedTextDeletedEventArgs args = null;
      if (handler != null)
      {
        args = new SelectedTextDeletedEventArgs(this);
        handler(this, args);
      }

      return args;
    }

    private void DeleteRange(int startLine, int startIndex, int endLine, int endIndex)
    {
      if (startIndex < 0)
      {
        return;
      }

      TextLine line = this.GetTextLine(startLine);
      TextLine endTextLine = this.GetTextLine(endLine);

      int end = endIndex;

      if (startLine != endLine)
      {
        end = line.CharacterCount;
      }

      line.DeleteRange(startIndex, end);
      this.FocusLine(line);
      _focusedLine.CaretIndex = startIndex;

      if (startLine != endLine)
      {
        int difference = endIndex;

        endTextLine.DeleteRange(0, difference);

        for (int i = endLine; i > startLine; i--)
        {
          this.RemoveTextLine(i);
        }

        line.Merge(endTextLine);
      }

      if (startLine != 0)
      {
        startLine--;
      }

      this.DeselectAll();
      this.CheckTextUnderflow(startLine);
    }

    private void CheckTextUnderflow(int startLine)
    {
      if (startLine < this.LineCount - 1)
      {
        int absoluteIndex = this.CalculateAbsoluteIndex(this.GetFocusedLineIndex(), _focusedLine.CaretIndex);

        int i = startLine;
        TextLine nextLine;
        for (TextLine currentLine = this.GetTextLine(startLine); currentLine != null && i < this.LineCount - 1; currentLine = nextLine)
        {
          nextLine = this.GetTextLine(++i);

          int before = nextLine.CharacterCount;

          if (currentLine.EndType != TextLineEndType.LineBreak)
          {
            currentLine.CheckTextUnderflow(nextLine);
          }

          int after = nextLine.CharacterCount;

          if (before > 0 && after == 0)
          {
            this.RemoveTextLine(i);

            if (nextLine.EndType == TextLineEndType.LineBreak)
            {
              currentLine.EndType = TextLineEndType.LineBreak;
              break;
            }
            else
            {
              if (i < this.LineCount - 1)
              {
                nextLine = this.GetTextLine(i);
              }
              else
              {
                break;
              }
            }
          }
        }

        this.UpdateSelectionStartAndLength();
        int lineIndex;
        int subIndex = this.CalculateSubIndex(absoluteIndex, out lineIndex);

        this.FocusLine(this.GetTextLine(lineIndex));
        _focusedLine.CaretIndex = subIndex;
      }
    }

    /// <summary>
    /// Adds an inline image to the focused line at the caret.
    /// </summary>
    internal void AddImage(InlineImage image)
    {
      if (_focusedLine != null)
      {
        _focusedLine.AddImage(image);
      }
    }

    private void RemoveTextLine(int index)
    {
      this.DettachLineHandlers(this.GetTextLine(index));
      this.Children.RemoveAt(index + 1);
    }

    /// <summary>
    /// Utilized to add a pre-existing text line to the editor, including the reference
    /// to where the text line is in the editor.
    /// </summary>
    private void AddTextLine(TextLine line)
    {
      this.Children.Add(line);
      this.AttachLineHandlers(line);
    }

    private void SafeExecute(RoutedEventHandler eventHandler)
    {
      RoutedEventHandler handler = eventHandler;
      if (handler != null)
      {
        handler(this, new RoutedEventArgs());
      }
    }

    private void Editor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      this.PerformClickHandling();
    }

    internal void PerformClickHandling()
    {
      _floatingRun = null;
      this.UpdateFormatWithPreviousLetter();
      base.Dispatcher.BeginInvoke(new Action(this.EnsureInputFocus));

      if (_doubleClickTimer.IsEnabled)
      {
        int absoluteIndex = this.CalculateAbsoluteIndex(this.GetFocusedLineIndex(), _focusedLine.CaretIndex);
        this.SelectWholeWord(absoluteIndex);
      }
      else
      {
        _doubleClickTimer.Start();
      }
    }

    private void SelectWholeWord(int absoluteIndex)
    {
      int lineIndex;
      int subIndex = this.CalculateSubIndex(absoluteIndex, out lineIndex);

      TextLine line = this.GetTextLine(lineIndex);
      if (subIndex != line.Text.Length)
      {
        if (subIndex > 0 && subIndex < line.Text.Length)
        {
          char startChar = line.Text[subIndex - 1];
          while (startChar.Equals(' ') && subIndex < line.Text.Length)
          {
            subIndex++;
            absoluteIndex++;
            startChar = line.Text[subIndex - 1];
          }
        }

        int firstSelectionStart = this.GetPreviousWordStart(absoluteIndex);
        int lastDeselectionStart = this.GetNextWordStart(absoluteIndex);
        this.SelectionStart = firstSelectionStart;
        this.SelectionLength = lastDeselectionStart - firstSelectionStart;
      }
    }

    private void EnsureInputFocus()
    {
      _input.Focus();
    }

    private void Editor_GotFocus(object sender, RoutedEventArgs e)
    {
      _focusedLine.GetCaret().Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Inserts a new line at the end of the current focused lines and focuses the new line.
    /// </summary>
    public void InsertNewLine()
    {
      int oldLineIndex = this.GetFocusedLineIndex();

      TextLine line = _focusedLine.PartitionAtCaret();

      // Copy over what we should be ending the old line with
      var restoreLineEnd = _focusedLine.EndType;

      // Already add at the same time so we don't wait for caret timer events to do
      // the same thing which might do it at the wrong time - optically when typing.
      _focusedLine.EndType = TextLineEndType.LineBreak;

      // Insert into list of lines in this editor and attach all the required
      // event handling.
      this.AttachLineHandlers(line);

      // Copy over what the old line was ended with because it feels cleaner
      this.FocusLine(line);
      _focusedLine.EndType = restoreLineEnd;

      this.Children.Insert(oldLineIndex + 2, line);

      // See if the text left on the old line or the partition added to the new one
      // overflows the bounds of the editor and needs to be moved to other lines.
      this.CheckTextUnderflow(this.GetFocusedLineIndex());
    }

    private void FocusLine(TextLine lineToFocus)
    {
      Border caret = _focusedLine.GetCaret();
      caret.Background = new SolidColorBrush(Colors.Transparent);
      _focusedLine = lineToFocus;
      _focusedLine.GetCaret().Background = _caretBrush;
    }

    private int GetFocusedLineIndex()
    {
      return this.GetLineIndex(_focusedLine);
    }

    private int GetLineIndex(TextLine line)
    {
      return this.Children.IndexOf(line) - 1;
    }

    private TextLine GetTextLine(int index)
    {
      if (index < 0)
      {
        return null;
      }

      return this.Children[Math.Min(this.Children.Count - 1, index + 1)] as TextLine;
    }

    private int LineCount
    {
      get
      {
        return this.Children.Count - 1;
      }
    }

    private void Input_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
      // WPF's box breaks a line with "\r\n" where Silverlight's used "\r"
      string text = _input.Text.Replace("\r\n", "\r");
      if (string.IsNullOrEmpty(text) || _holdingCtrl)
      {
        // Still have to set text content so user can't save a paste event to a string variable for example
        _input.Text = string.Empty;

        return;
      }

      this.EnsureInputFocus();
      this.DeleteSelectionAndRaiseEvent();

      int oldLineCount = this.LineCount;

      if (_floatingRun == null)
      {
        int returnCharIndex = text.IndexOf('\r');
        while (returnCharIndex != -1)
        {
          string actualStringPart = text.Substring(0, returnCharIndex);
          _focusedLine.AddText(actualStringPart);
          this.InsertNewLine();

          if (returnCharIndex != text.Length - 1)
          {
            text = text.Substring(returnCharIndex + 1);
            returnCharIndex = text.IndexOf('\r');
          }
          else
          {
            text = string.Empty;
            returnCharIndex = -1;
          }
        }

        _focusedLine.AddText(text);
      }
      else
      {
        int returnCharIndex = text.IndexOf('\r');

        while (returnCharIndex != -1)
        {
          string actualStringPart = text.Substring(0, returnCharIndex);
          _focusedLine.AddText(actualStringPart, _floatingRun);
          this.InsertNewLine();

          if (returnCharIndex != text.Length - 1)
          {
            text = text.Substring(returnCharIndex + 1);
            returnCharIndex = text.IndexOf('\r');
          }
          else
          {
            text = string.Empty;
            returnCharIndex = -1;
          }
        }

        _focusedLine.AddText(text, _floatingRun);

        _floatingRun = null;
      }

      _input.Text = string.Empty;
      _largestCaretPosition = 0;

      if (text.Equals(" ") && this.LineCount == oldLineCount)
      {
        TextLine line = _focusedLine;

        this.CheckTextUnderflow(Math.Max(0, this.GetFocusedLineIndex() - 1));

        this.FocusLine(line);
      }
    }

    public void AddText(string text)
    {
      this.DeleteSelectionAndRaiseEvent();
      _focusedLine.AddText(text);
    }

    /// <summary>
    /// Return the selected text from the TextLine starting from the start of the selection to the end of the selection
    /// Inserts a newline after each line and returns the string to the caller.
    /// </summary>
    public string SelectedText
    {
      get
      {
        string selectedText = string.Empty;

        if (this.HasSelection())
        {
          int startLineIndex = Math.Min(_selectionStartLine, _selectionEndLine);
          int endLineIndex = Math.Max(_selectionStartLine, _selectionEndLine);

          int currentLineIndex = startLineIndex;
          while (currentLineIndex <= endLineIndex)
          {
            TextLine line = this.GetTextLine(currentLineIndex);
            selectedText += line.SelectedText;

            if (currentLineIndex != endLineIndex)
            {
              if (line.EndType == TextLineEndType.WrappingAtWordBreak)
              {
                selectedText += " ";
              }
              else if (line.EndType == TextLineEndType.LineBreak)
              {
                selectedText += '\r';
              }
            }

            currentLineIndex++;
          }
        }

        return selectedText;
      }
    }

    internal ReadOnlyCollection<TextLine> TextLines
    {
      get
      {
        List<TextLine> lines = new List<TextLine>();

        for (int i = 0; i < this.LineCount; i++)
        {
          lines.Add(this.GetTextLine(i));
        }

        return lines.AsReadOnly();
      }
    }
  }
}

/*
 * Implements one editable line of rich text as a panel: a TextBlock of Runs drawn on a Canvas
 * together with a selection rectangle, per-run background rectangles, a layer of inline images and
 * a one-pixel caret. Mouse handlers map pointer X to a character index and back by measuring text
 * widths, either through a temporary TextBlock or through a cached table of cumulative run widths
 * that edits mark dirty and UpdateDirtyRuns rebuilds. Formatting, insertion and deletion split,
 * edit and merge Runs, then refresh extra visuals, height and caret in that order. Text that no
 * longer fits is cut off and handed to listeners through TextOverflow, and the nested reflowers
 * pull text back from a following line when space frees up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Mindscape.SilverlightElements.Internal
{
    /// <summary>
    /// Every inline in _output is handled as a Run: several loops cast with foreach (Run r ...) and
    /// would throw on another inline type. Image runs count as one character in CharacterCount and
    /// in all index math, although their Text holds a longer backing string that reserves the
    /// image's width in the text flow.
    /// </summary>
    [DebuggerDisplayAttribute("TextLine Text={DisplayText}")]
    public class TextLine : StackPanel
    {
        /// <summary>
        /// Marker for _dirtyRunIndex meaning the run-position cache is complete; any other value
        /// means cached widths may be stale, so measuring takes the slow path or rebuilds the
        /// cache.
        /// </summary>
        private const int _notDirty = int.MaxValue;

        /// <summary>
        /// Holds the line's Runs; their inline order is the character order that every index
        /// calculation walks.
        /// </summary>
        private TextBlock _output;
        /// <summary>
        /// Shifted right by LeftBuffer to align the text; its children's order decides what draws
        /// on top, and UpdateExtraFormats rebuilds that order.
        /// </summary>
        private Canvas _container;
        /// <summary>
        /// Holds only InlineImage elements: the height and selection code casts each child to
        /// InlineImage.
        /// </summary>
        private Canvas _elementLayer;
        /// <summary>
        /// Character indices in which an image counts as one; the selection start is the drag
        /// anchor and may be greater than the end after a leftward drag.
        /// </summary>
        private int _caretIndex;
        private int _selectionStartIndex;
        private int _selectionEndIndex;
        /// <summary>
        /// Pixel offsets of the selection ends inside _container, kept in step with the indices by
        /// UpdateSelectionGraphics.
        /// </summary>
        private double _selectionStartPosition;
        private double _selectionEndPosition;
        private Border _selectionBorder;
        private Border _caret;
        /// <summary>
        /// _buffer is the left offset of _container (see LeftBuffer); _topBuffer is the space above
        /// the text reserved for bottom- or middle-aligned images.
        /// </summary>
        private double _buffer;
        private double _topBuffer;
        private HorizontalAlignment _textAlignment;
        /// <summary>
        /// Pixels kept free at the right edge when deciding whether text overflows and how much
        /// space is still free.
        /// </summary>
        private double _rightBuffer = 15;
        /// <summary>
        /// How the line ends: at a line break, at a wrap on a space, or at a cut inside a word too
        /// long for the line; overflow and underflow handling branch on it.
        /// </summary>
        private TextLineEndType _endType;

        /// <summary>
        /// Background rectangles keyed by the run they shade; entries for runs that leave the line
        /// are dropped so their borders do not stay on the canvas.
        /// </summary>
        private readonly Dictionary<Run, Border> _backgroundBorders = new Dictionary<Run, Border>();
        /// <summary>
        /// Cache of cumulative width and character count at the end of each run, used for binary
        /// searches between pixel offsets and character indices.
        /// </summary>
        private readonly Dictionary<Run, RunCacheInfo> _runPositions;
        /// <summary>
        /// Index of the first run whose cached position may be stale, or _notDirty; edits set it
        /// and only UpdateDirtyRuns clears it.
        /// </summary>
        private int _dirtyRunIndex;
        private readonly Brush _hyperlinkForeground;
        private Brush _defaultForeground;

        public TextLine()
        {
            _hyperlinkForeground = new SolidColorBrush(DefaultHyperlinkForegroundColor);
            _runPositions = new Dictionary<Run, RunCacheInfo>();
            EndType = TextLineEndType.LineBreak;

            Background = new SolidColorBrush(Colors.Transparent);
            MinHeight = 16;

            // _output must exist before SetWidth, and SetWidth skips UpdateBuffer while _container
            // is still null, because measuring the output removes and re-adds children of
            // _container.
            _output = new TextBlock();
            SetWidth(5000);
            // Starts with one empty run in the default font so GetRun and caret placement always
            // have a run to work on.
            _output.Inlines.Add(new Run { Text = "", FontSize = DefaultFontSize, FontFamily = DefaultFontFamily });
            // Marks the cache dirty from the first run, so the first measurements rebuild it.
            _dirtyRunIndex = 0;

            _selectionBorder = new Border();
            _selectionBorder.Height = 18;
            _selectionBorder.Width = 0;
            _selectionBorder.Background = new SolidColorBrush(DefaultSelectionBackgroundColor);

            // The selection border is added before the text so it draws behind it.
            _container = new Canvas();
            _container.Children.Add(_selectionBorder);
            _container.Children.Add(_output);
            _container.Background = new SolidColorBrush(Colors.Transparent);

            _caret = new Border();
            _caret.Width = 1;
            _caret.Height = 16;
            _caret.Margin = new Thickness(5, 0, 0, 0);
            _caret.Background = new SolidColorBrush(Colors.Black);
            // _output.Text is empty here, so the caret starts at 0; PlaceCaret only sets a margin
            // and so may run before the caret joins the canvas.
            _caretIndex = _output.Text.Length;
            PlaceCaret();

            _elementLayer = new Canvas();

            // Image layer above the text, then the caret last so it draws on top of everything.
            _container.Children.Add(_elementLayer);
            _container.Children.Add(_caret);
            Children.Add(_container);

            MouseLeftButtonDown += TextLine_MouseLeftButtonDown;
            MouseLeftButtonUp += TextLine_MouseLeftButtonUp;
            MouseMove += TextLine_MouseMove;
            MouseLeave += TextLine_MouseLeave;
            MouseEnter += TextLine_MouseEnter;

            _textAlignment = HorizontalAlignment.Left;
            // Buffer and heights are computed only once the tree is complete, since they measure
            // _output and move children of _container.
            UpdateBuffer();
            AdjustHeight();
            AdjustCaretHeight();

            // Fixed 16-pixel border stacked below the canvas inside the panel.
            Children.Add(new Border { Height = 16 });
            // The Foreground of a fresh Run is taken as the default text brush; hyperlink display
            // swaps runs using this brush to the hyperlink brush and EditHyperlink swaps them
            // back.
            _defaultForeground = new Run().Foreground;
        }

        /// <summary>
        /// Shared by every TextLine, so a drag started on one line still counts as pressed while
        /// the pointer moves over another line.
        /// </summary>
        internal static bool IsMousePressed { get; private set; }

        /// <summary>
        /// Debugger view listing each run as [text|bg=color], with n for runs that have no solid
        /// background.
        /// </summary>
        internal string DisplayText
        {
            get
            {
                string str = string.Empty;
                foreach (var run in _output.Inlines.OfType<Run>())
                {
                    var brush = Formats.GetBackground(run) as SolidColorBrush;
                    string backgroundColor = brush == null ? "n" : brush.Color.ToString();
                    str += string.Format("[{0}|bg={1}]", run.Text, backgroundColor);
                }
                return str;
            }
        }

        /// <summary>
        /// Snapshot list of the runs; later changes to the line do not change the returned list.
        /// </summary>
        internal IList<Run> Runs
        {
            get
            {
                IList<Run> runs = new List<Run>();
                foreach (Run r in _output.Inlines)
                {
                    runs.Add(r);
                }
                return runs;
            }
        }

        internal Brush HyperlinkForeground
        {
            get { return _hyperlinkForeground; }
        }

        internal Brush DefaultForeground
        {
            get { return _defaultForeground; }
        }

        public static double DefaultFontSize
        {
            get { return _defaultFontSize; }
        }

        public static FontFamily DefaultFontFamily
        {
            get { return _defaultFontFamily; }
        }

        public static Color DefaultHyperlinkForegroundColor = new Color { A = 254, R = 0, G = 0, B = 255 };
        public static Color DefaultSelectionBackgroundColor = new Color { A = 255, R = 49, G = 154, B = 255 };
        private static FontFamily _defaultFontFamily = new FontFamily("Calibri");
        private static double _defaultFontSize = 14;

        /// <summary>
        /// Sets the minimum height and the selection height from the text, then lets inline images
        /// grow the line; call it after any change to runs or fonts.
        /// </summary>
        private void AdjustHeight()
        {
            double textHeight = GetTextHeight();
            MinHeight = textHeight;
            _selectionBorder.Height = textHeight;
            AdjustHeightBasedOnElements();
        }

        /// <summary>
        /// An empty run at the caret adds nothing measurable to _output, so a clone holding one
        /// letter is measured and the larger height wins; an empty 24-point run on an empty line
        /// therefore still gives a line as tall as 24-point text.
        /// </summary>
        private double GetTextHeight()
        {
            double textHeight = _output.ActualHeight;
            var run = GetRunWithCaret();
            if (run != null && run.Text.Length == 0)
            {
                var clonedRun = TextElementUtils.CloneRun(run);
                clonedRun.Text = "S";
                textHeight = Math.Max(textHeight, MeasurementUtils.GetRunHeight(clonedRun));
            }
            return textHeight;
        }

        private void AdjustHeightBasedOnElements()
        {
            // Both offsets start at zero and change only through Math.Max, so images shorter than
            // the text never lower them.
            double topOffset = 0;
            double newHeight;
            double bottomOffset = 0;
            double textHeight = GetTextHeight();
            foreach (InlineImage image in _elementLayer.Children)
            {
                // Bottom-aligned images sit on the text and add their excess height above it,
                // top-aligned ones add it below, and middle-aligned ones split it evenly. Example
                // with 18-pixel text, a bottom image of 50 and a middle image of 40: topOffset =
                // max(32, 11) = 32, bottomOffset = 11, line height 61.
                switch (image.InlineAlignment)
                {
                    case InlineElementAlignment.Bottom:
                        topOffset = Math.Max(topOffset, image.Height - textHeight);
                        break;
                    case InlineElementAlignment.Middle:
                        newHeight = (image.Height - textHeight)/2;
                        topOffset = Math.Max(topOffset, newHeight);
                        bottomOffset = Math.Max(bottomOffset, newHeight);
                        break;
                    case InlineElementAlignment.Top:
                        bottomOffset = Math.Max(bottomOffset, image.Height - textHeight);
                        break;
                    default:
                        break;
                }
            }
            // Remembered so the caret, selection and background placement can start below the
            // reserved space.
            _topBuffer = topOffset;
            newHeight = topOffset + bottomOffset + textHeight;
            Height = newHeight;

            // Text, caret and selection all move down by the same offset; their left margins are
            // kept.
            _output.Margin = new Thickness(0, topOffset, 0, 0);
            _caret.Margin = new Thickness(_caret.Margin.Left, topOffset, 0, 0);
            _selectionBorder.Margin = new Thickness(_selectionBorder.Margin.Left, topOffset, 0, 0);
            // Second pass puts each image's chosen edge or centre on the text. In the example
            // above the middle image gets a top margin of 32 - 11 = 21, so its centre (21 + 20 =
            // 41) meets the text centre (32 + 9 = 41), and the bottom image gets 32 - 32 = 0.
            foreach (InlineImage image in _elementLayer.Children)
            {
                double horizMargin = image.Margin.Left;
                switch (image.InlineAlignment)
                {
                    case InlineElementAlignment.Bottom:
                        image.Margin = new Thickness(horizMargin, topOffset - (image.Height - textHeight), 0, 0);
                        break;
                    case InlineElementAlignment.Middle:
                        double topDif = (image.Height - textHeight)/2;
                        image.Margin = new Thickness(horizMargin, topOffset - topDif, 0, 0);
                        break;
                    case InlineElementAlignment.Top:
                        image.Margin = new Thickness(horizMargin, topOffset, 0, 0);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Caret height follows the font of the run at the caret through GetTextHeight.
        /// </summary>
        private void AdjustCaretHeight()
        {
            _caret.Height = GetTextHeight();
        }

        /// <summary>
        /// The panel and the TextBlock get the same width, so overflow limits and the alignment
        /// buffer agree; UpdateBuffer is skipped during construction, before _container exists.
        /// </summary>
        public void SetWidth(double width)
        {
            Width = width;
            _output.Width = width;
            if (_container != null)
            {
                UpdateBuffer();
            }
        }

        /// <summary>
        /// Raised during a drag when the pointer leaves the line above or below it, passing on the
        /// mouse event so a handler can extend the selection into a neighbouring line.
        /// </summary>
        public event MouseEventHandler SelectionDragOverflowedUp;
        public event MouseEventHandler SelectionDragOverflowedDown;

        private void TextLine_MouseEnter(object sender, MouseEventArgs e)
        {
            // Silverlight grants the capture only while the left button is down; WPF grants it always
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                CaptureMouse();
            }
        }

        internal Border GetCaret()
        {
            return _caret;
        }

        internal TextLineEndType EndType
        {
            get { return _endType; }
            set { _endType = value; }
        }

        /// <summary>
        /// Compares with CharacterCount, in which an image counts as one; any index at or past the
        /// end counts as end of line, and a negative index never does.
        /// </summary>
        public bool IsIndexAtEndOfLine(int index)
        {
            if (index < 0)
            {
                return false;
            }
            if (index >= CharacterCount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ends the drag for every line, since IsMousePressed is static.
        /// </summary>
        private void TextLine_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            IsMousePressed = false;
            ReleaseMouseCapture();
        }

        /// <summary>
        /// Pointer X is made relative to the text by removing the left buffer. Leaving the line
        /// vertically raises an overflow event instead of moving the selection here; inside the
        /// line the selection end and caret follow the pointer and the rectangle is redrawn from
        /// positions recomputed from the indices.
        /// </summary>
        private void TextLine_MouseMove(object sender, MouseEventArgs e)
        {
            var point = e.GetPosition(this);
            if (IsMousePressed)
            {
                point.X = point.X - _buffer;
                if (point.Y < 0)
                {
                    OnSelectionDragOverflowUp(e);
                    return;
                }
                double height = Height;
                // Height is NaN until set explicitly, so MinHeight, which holds the text height,
                // bounds the line instead.
                if (height.Equals(double.NaN))
                {
                    height = MinHeight;
                }
                if (point.Y > height)
                {
                    OnSelectionDragOverflowDown(e);
                    return;
                }
                _selectionEndIndex = GetCaretIndex(point);
                CaretIndex = SelectionEndIndex;
                // The caret has just been placed at the new index, so its left margin already is
                // the end's pixel offset.
                _selectionEndPosition = GetCaretPlacement();
                UpdateSelectionPosition();
            }
        }

        /// <summary>
        /// Extends the selection on this line while a drag is in progress over it; unlike MouseMove
        /// it applies no vertical bounds and redraws with the stored start offset instead of
        /// recomputing it.
        /// </summary>
        internal void UpdateSelectionEnd(MouseEventArgs e)
        {
            if (IsMousePressed)
            {
                var point = e.GetPosition(this);
                point.X = point.X - _buffer;
                _selectionEndIndex = GetCaretIndex(point);
                CaretIndex = SelectionEndIndex;
                _selectionEndPosition = GetCaretPlacement();
                UpdateSelectionGraphics(_selectionStartPosition, _selectionEndPosition);
            }
        }

        private void OnSelectionDragOverflowUp(MouseEventArgs e)
        {
            MouseEventHandler handler = SelectionDragOverflowedUp;
            if (handler != null) handler(this, e);
        }

        private void OnSelectionDragOverflowDown(MouseEventArgs e)
        {
            MouseEventHandler handler = SelectionDragOverflowedDown;
            if (handler != null) handler(this, e);
        }

        internal void SetSelectionEndToEnd()
        {
            SelectionEndIndex = CharacterCount;
        }

        internal void SetSelectionEndToStart()
        {
            SelectionEndIndex = 0;
        }

        internal void SetSelectionStartToEnd()
        {
            SelectionStartIndex = CharacterCount;
        }

        internal void SetSelectionStartToStart()
        {
            SelectionStartIndex = 0;
        }

        /// <summary>
        /// The end is set first; each setter redraws using the other end's stored pixel offset.
        /// </summary>
        internal void SelectAll()
        {
            SelectionEndIndex = CharacterCount;
            SelectionStartIndex = 0;
        }

        /// <summary>
        /// Collapses the selection onto its anchor; the rectangle hides because the two indices
        /// become equal.
        /// </summary>
        internal void DeselectAll()
        {
            SelectionEndIndex = _selectionStartIndex;
        }

        /// <summary>
        /// Setting the same value does nothing; otherwise the index is turned into a pixel offset
        /// and the rectangle redrawn. No range check is made here, so callers keep the value
        /// between 0 and CharacterCount.
        /// </summary>
        public int SelectionStartIndex
        {
            get { return _selectionStartIndex; }
            internal set
            {
                if (_selectionStartIndex != value)
                {
                    _selectionStartIndex = value;
                    _selectionStartPosition = GetCaretPosition(_selectionStartIndex);
                    UpdateSelectionGraphics(_selectionStartPosition, _selectionEndPosition);
                }
            }
        }

        public int SelectionEndIndex
        {
            get { return _selectionEndIndex; }
            internal set
            {
                if (_selectionEndIndex != value)
                {
                    _selectionEndIndex = value;
                    _selectionEndPosition = GetCaretPosition(_selectionEndIndex);
                    UpdateSelectionGraphics(_selectionStartPosition, _selectionEndPosition);
                }
            }
        }

        /// <summary>
        /// Starts a drag: the caret and the selection anchor move to the character boundary nearest
        /// the pointer and the selection rectangle collapses there. The cache is rebuilt at the end
        /// so the mouse moves that follow can use the binary search.
        /// </summary>
        private void TextLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IsMousePressed = true;
            Point point = e.GetPosition(this);
            point.X = point.X - _buffer;
            int caretIndex = GetCaretIndex(point);
            CaretIndex = caretIndex;
            _selectionStartIndex = caretIndex;
            // CaretIndex has just placed the caret, so its margin gives the anchor's pixel offset.
            _selectionStartPosition = (int)_caret.Margin.Left;
            _selectionBorder.Margin = new Thickness(_selectionStartPosition, 0, 0, 0);
            _selectionBorder.Width = 0;
            UpdateDirtyRuns();
        }

        /// <summary>
        /// If the pointer leaves while still dragging, capture is taken so moves beyond the line
        /// keep arriving here and can raise the overflow events.
        /// </summary>
        private void TextLine_MouseLeave(object sender, MouseEventArgs e)
        {
            if (IsMousePressed && e.LeftButton == MouseButtonState.Pressed)
            {
                CaptureMouse();
            }
        }

        /// <summary>
        /// Each Apply method wraps its value in a modifier and shares FormatSelection, which splits
        /// runs at the selection edges.
        /// </summary>
        public void ApplyFontWeight(FontWeight fontWeight)
        {
            FormatSelection(new FontWeightModifier(fontWeight));
        }

        public void ApplyFontSize(double fontSize)
        {
            FormatSelection(new FontSizeModifier(fontSize));
        }

        public void ApplyFontFamily(FontFamily fontFamily)
        {
            FormatSelection(new FontFamilyModifier(fontFamily));
        }

        public void ApplyFontStyle(FontStyle fontStyle)
        {
            FormatSelection(new FontStyleModifier(fontStyle));
        }

        public void ApplyTextDecorations(TextDecorationCollection textDecorations)
        {
            FormatSelection(new TextDecorationsModifier(textDecorations));
        }

        public void ApplyForeground(Brush foreground)
        {
            FormatSelection(new ForegroundModifier(foreground, _hyperlinkForeground, _defaultForeground));
        }

        public void ApplyBackground(Brush background)
        {
            FormatSelection(new BackgroundModifier(background));
        }

        public void ApplyHyperlink(string hyperlink)
        {
            FormatSelection(new HyperlinkModifier(hyperlink));
        }

        /// <summary>
        /// The indices are ordered first, since a leftward drag leaves start above end. Runs wholly
        /// inside the selection get the format directly; runs cut by a selection edge are split so
        /// only the selected part changes; image runs are formatted only by the hyperlink modifier.
        /// The cache is then marked dirty from the first touched run and the selection, extra
        /// visuals, heights and caret are refreshed in that order.
        /// </summary>
        private void FormatSelection(IFormatModifier modifier)
        {
            int cStart, cEnd;
            OrderIndices(_selectionStartIndex, _selectionEndIndex, out cStart, out cEnd);

            int innerStart;
            Run firstRun = GetRun(cStart, out innerStart);
            int innerEnd;
            Run lastRun = GetRun(cEnd, out innerEnd);

            int firstRunIndex = _output.Inlines.IndexOf(firstRun);

            // Single-run case. Example: run "Hello world" with selection 6..11 becomes "Hello "
            // (unchanged), "world" (formatted) and an empty tail. With an empty selection the
            // middle run is empty, and since GetRun prefers an empty run right after a boundary,
            // the next text typed at the caret goes into that formatted run.
            if (firstRun == lastRun)
            {
                if (modifier.HasFormat(firstRun))
                {
                    return;
                }
                if (GetRunLength(firstRun) == cEnd - cStart) //Selected run is run
                {
                    modifier.ApplyFormat(firstRun);
                    _dirtyRunIndex = firstRunIndex;
                    UpdateSelectionPosition();
                    UpdateExtraFormats();
                    AdjustHeight();
                    AdjustCaretHeight();
                    PlaceCaret();
                    return;
                }
                else
                {
                    Run runAfter = TextElementUtils.CloneRun(firstRun);
                    Run runWithFormat = TextElementUtils.CloneRun(firstRun);
                    runAfter.Text = firstRun.Text.Substring(innerEnd);
                    runWithFormat.Text = firstRun.Text.Substring(innerStart, innerEnd - innerStart);
                    firstRun.Text = firstRun.Text.Substring(0, innerStart);

                    _output.Inlines.Insert(firstRunIndex + 1, runWithFormat);
                    _output.Inlines.Insert(firstRunIndex + 2, runAfter);

                    // The pieces start as clones; attached formats of the original run are then
                    // copied onto any piece that has none of its own.
                    Formats.CopyFormatsIfUnformatted(firstRun, runAfter);
                    Formats.CopyFormatsIfUnformatted(firstRun, runWithFormat);

                    modifier.ApplyFormat(runWithFormat);
                }
            }
            else
            {
                int lastRunIndex = _output.Inlines.IndexOf(lastRun);
                // Runs strictly between the first and last run are wholly selected.
                for (int i = firstRunIndex + 1; i < lastRunIndex; i++)
                {
                    Run run = _output.Inlines.ElementAt(i) as Run;
                    if (run != null)
                    {
                        if (Formats.GetImage(run) == null || modifier is HyperlinkModifier)
                        {
                            modifier.ApplyFormat(run);
                        }
                    }
                }

                //first
                if (!modifier.HasFormat(firstRun))
                {
                    if (Formats.GetImage(firstRun) == null || modifier is HyperlinkModifier)
                    {
                        // The selection starts inside the first run, so only its tail from
                        // innerStart is split off and formatted; the insertion moves the last run
                        // one place right.
                        if (innerStart != 0)
                        {
                            Run run1 = TextElementUtils.CloneRun(firstRun);
                            run1.Text = firstRun.Text.Substring(innerStart);
                            firstRun.Text = firstRun.Text.Substring(0, innerStart);
                            _output.Inlines.Insert(firstRunIndex + 1, run1);
                            lastRunIndex++;
                            Formats.CopyFormatsIfUnformatted(firstRun, run1);
                            modifier.ApplyFormat(run1);
                        }
                        else
                        {
                            modifier.ApplyFormat(firstRun);
                        }
                    }
                }
                //last
                if (!modifier.HasFormat(lastRun) && innerEnd != 0)
                {
                    if (Formats.GetImage(lastRun) == null || modifier is HyperlinkModifier)
                    {
                        // The selection ends inside the last run: its head is split off in front
                        // of it and formatted, leaving the unselected rest in lastRun.
                        if (innerEnd != GetRunLength(lastRun) && Formats.GetImage(lastRun) == null)
                        {
                            Run run1 = TextElementUtils.CloneRun(lastRun);
                            run1.Text = run1.Text.Substring(0, innerEnd);
                            lastRun.Text = lastRun.Text.Substring(innerEnd);
                            _output.Inlines.Insert(lastRunIndex, run1);
                            lastRunIndex++;
                            Formats.CopyFormatsIfUnformatted(lastRun, run1);
                            modifier.ApplyFormat(run1);
                        }
                        else
                        {
                            modifier.ApplyFormat(lastRun);
                        }
                    }
                }
                // Neighbouring runs that now share every format are joined to keep the run count
                // down.
                MergeSimilarRuns(firstRunIndex, lastRunIndex);
            }
            _dirtyRunIndex = firstRunIndex;
            UpdateSelectionPosition();
            UpdateExtraFormats();
            AdjustHeight();
            AdjustCaretHeight();
            PlaceCaret();
        }

        /// <summary>
        /// Walks backwards comparing each run with the one after it, so a merged run becomes the
        /// next comparison target. The run at start is never merged into. Example with bold runs
        /// "ab", "cd", "ef" at 1..3 and start 0: "cd" and "ef" give "cdef", then "ab" and "cdef"
        /// give "abcdef".
        /// </summary>
        private void MergeSimilarRuns(int start, int end)
        {
            var lastRun = _output.Inlines.ElementAt(end) as Run;
            for (int i = end - 1; i > start; i--)
            {
                var run = _output.Inlines.ElementAt(i) as Run;
                if (HasSameFormatting(lastRun, run))
                {
                    run.Text += lastRun.Text;
                    _output.Inlines.RemoveAt(i + 1);
                }
                lastRun = run;
            }
        }

        /// <summary>
        /// Foreground and TextDecorations are compared by reference, so equal-looking brushes
        /// created separately keep runs apart; the attached formats must also match through
        /// Formats.Same.
        /// </summary>
        private static bool HasSameFormatting(Run run1, Run run2)
        {
            bool result = run1.FontWeight == run2.FontWeight
                && run1.Foreground == run2.Foreground
                && run1.FontStyle == run2.FontStyle
                && run1.FontSize == run2.FontSize
                && run1.FontFamily.Equals(run2.FontFamily)
                && run1.TextDecorations == run2.TextDecorations;

            bool otherResult = result && Formats.Same(run1, run2);

            return otherResult;
        }

        /// <summary>
        /// The image is carried by a single-space run with a transparent foreground, inserted at
        /// the caret; Image_SizeChanged then widens that run's text to the image width so following
        /// text leaves room for it.
        /// </summary>
        internal void AddImage(InlineImage image)
        {
            image.InlineAlignment = InlineElementAlignment.Bottom;
            Run run = new Run();
            run.Foreground = new SolidColorBrush(Colors.Transparent);
            Formats.SetImage(run, image);
            AddText(" ", run);
            Image_SizeChanged(image, null);
            _dirtyRunIndex = 0;
            AdjustHeightBasedOnElements();
        }

        /// <summary>
        /// Called directly with null arguments after insertion and as the SizeChanged handler. A
        /// real event whose previous size had zero area is ignored. The image's run gets a fresh
        /// backing string for the current width and every image is repositioned; for a real resize
        /// the buffer, heights and overflow are recomputed and the selection collapsed.
        /// </summary>
        private void Image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var image = sender as InlineImage;
            if (image != null)
            {
                if (e != null && e.PreviousSize.Width * e.PreviousSize.Height == 0)
                {
                    return;
                }

                if (!image.Height.Equals(double.NaN))
                {
                    // An explicit image height becomes the line height;
                    // AdjustHeightBasedOnElements, when it runs afterwards, recomputes the height
                    // from all images.
                    Height = image.Height;
                }
                var backing = GetElementBackingString(image);
                var run = GetElementRun(image);
                if (run != null)
                {
                    run.Text = backing.Text;
                    run.FontSize = backing.FontSize;

                    // Run widths changed, so the whole cache is treated as stale.
                    _dirtyRunIndex = 0;
                    PlaceCaret();
                }
                var runs = _output.Inlines.OfType<Run>().ToList();
                foreach (var r in runs)
                {
                    UpdateImage(r);
                }
                if (e != null)
                {
                    if (e.PreviousSize.Width > 0)
                    {
                        UpdateBuffer();
                        AdjustHeightBasedOnElements();
                        CheckTextOverflow();
                        DeselectAll();
                    }
                }
            }
        }

        /// <summary>
        /// Linear search for the run whose attached image is this element; null when the image is
        /// not on this line.
        /// </summary>
        private Run GetElementRun(InlineImage image)
        {
            var runs = _output.Inlines.OfType<Run>().ToList();
            foreach (var r in runs)
            {
                if (Formats.GetImage(r) == image)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a 6-point run whose measured width just reaches the image width: underscores are
        /// added until the width is at least the target, one is removed, and the gap is filled with
        /// dots until the width is reached again. A NaN width leaves the text empty.
        /// </summary>
        private Run GetElementBackingString(InlineImage image)
        {
            double width = image.Width;
            var result = new Run
            {
                FontSize = 6,
                Text = "",
            };
            if (!width.Equals(double.NaN))
            {
                while (MeasurementUtils.GetRunWidth(result) < width)
                {
                    result.Text += "_";
                }
                result.Text = result.Text.Substring(0, result.Text.Length - 1);
                while (MeasurementUtils.GetRunWidth(result) < width)
                {
                    result.Text += ".";
                }
            }
            return result;
        }

        /// <summary>
        /// Changing alignment only moves the container through UpdateBuffer; the runs themselves
        /// are untouched.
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
                    UpdateBuffer();
                }
            }
        }

        /// <summary>
        /// Pixel offset of the text from the line's left edge; mouse handlers subtract it, and
        /// LeftBufferChanged listeners are told whenever it moves.
        /// </summary>
        public double LeftBuffer
        {
            get
            {
                return _buffer;
            }
            private set
            {
                if (_buffer != value)
                {
                    _buffer = value;
                    _container.Margin = new Thickness(_buffer, 0, 0, 0);
                    OnLeftBufferChanged();
                }
            }
        }

        private void OnLeftBufferChanged()
        {
            RoutedEventHandler handler = LeftBufferChanged;
            if (handler != null)
            {
                handler(this, new RoutedEventArgs());
            }
        }

        public event RoutedEventHandler LeftBufferChanged;

        /// <summary>
        /// Derives the left offset from the natural text width. Example with Width 500 and text 200
        /// pixels wide: right alignment gives 500 - 200 - 12 = 288, centre gives 150, and any other
        /// alignment a fixed 3. Offsets never go below zero, and nothing changes while Width is
        /// NaN.
        /// </summary>
        private void UpdateBuffer()
        {
            if (!double.IsNaN(Width))
            {
                double textLength = GetOutputWidth();
                if (_textAlignment == HorizontalAlignment.Right)
                {
                    LeftBuffer = Math.Max(0, Width - textLength - 12);
                    return;
                }
                if (_textAlignment == HorizontalAlignment.Center)
                {
                    LeftBuffer = Math.Max(0, (Width - textLength) / 2);
                    return;
                }
                LeftBuffer = 3;
            }
        }

        /// <summary>
        /// Recomputes both ends from their indices, as needed after formatting changes widths.
        /// </summary>
        internal void UpdateSelectionPosition()
        {
            double start = GetCaretPosition(_selectionStartIndex);
            double end = GetCaretPosition(_selectionEndIndex);
            UpdateSelectionGraphics(start, end);
        }

        /// <summary>
        /// Draws the rectangle from the smaller to the larger offset so leftward selections work,
        /// and hides it for an empty selection. Each image is taken as 15 pixels wide and marked
        /// selected when that span ends inside the rectangle: with a selection from 100 to 200, an
        /// image at 90 (span end 105) is selected and one at 190 (span end 205) is not.
        /// </summary>
        private void UpdateSelectionGraphics(double startPosition, double endPosition)
        {
            _selectionEndPosition = endPosition;
            _selectionStartPosition = startPosition;
            double start = Math.Min(startPosition, endPosition);
            double end = Math.Max(endPosition, startPosition);
            _selectionBorder.Margin = new Thickness(start, _topBuffer, 0, 0);
            _selectionBorder.Width = end - start;

            _selectionBorder.Visibility = SelectionStartIndex == SelectionEndIndex ? Visibility.Collapsed : Visibility.Visible;

            foreach (InlineImage image in _elementLayer.Children)
            {
                var margin = image.Margin;
                if (margin.Left + 15 >= start)
                {
                    const double elementWidth = 15;
                    if (image.Margin.Left + elementWidth <= end && SelectionStartIndex != SelectionEndIndex)
                    {
                        image.IsSelected = true;
                        continue;
                    }
                }

                image.IsSelected = false;
            }
        }

        /// <summary>
        /// The four fixed children are taken out first so background rectangles added while
        /// refreshing runs land beneath them in the canvas's drawing order; the finally block puts
        /// them back in the same order even if a refresh throws. The left buffer is recomputed last
        /// because the text width may have changed.
        /// </summary>
        private void UpdateExtraFormats()
        {
            try
            {
                _container.Children.Remove(_selectionBorder);
                _container.Children.Remove(_output);
                _container.Children.Remove(_elementLayer);
                _container.Children.Remove(_caret);

                RemoveBackgroundRectanglesForRunsThatNoLongerExist();

                var runs = _output.Inlines.OfType<Run>().ToList();
                foreach (var r in runs)
                {
                    UpdateBackgroundRectangle(r);
                    UpdateHyperlinkDisplay(r);
                    UpdateImage(r);
                }
            }
            finally
            {
                _container.Children.Add(_selectionBorder);
                _container.Children.Add(_output);
                _container.Children.Add(_elementLayer);
                _container.Children.Add(_caret);
            }
            UpdateBuffer();
        }

        /// <summary>
        /// Linked runs other than image runs get an underline, and the hyperlink colour only while
        /// they still use the default brush, so an explicit colour is kept.
        /// </summary>
        private void UpdateHyperlinkDisplay(Run run)
        {
            if (Formats.GetHyperlink(run) != null && Formats.GetImage(run) == null)
            {
                run.TextDecorations = TextDecorations.Underline;
                if (run.Foreground.Equals(_defaultForeground))
                {
                    run.Foreground = _hyperlinkForeground;
                }
            }
        }

        /// <summary>
        /// Only runs with a background format get a rectangle; it is reused per run, spans the
        /// pixel offsets of the run's first and last character boundary and takes the selection
        /// rectangle's height.
        /// </summary>
        private void UpdateBackgroundRectangle(Run run)
        {
            double start, end;
            var runBackground = Formats.GetBackground(run);
            if (runBackground != null)
            {
                GetRunPositions(run, out start, out end);
                Border rect;
                if (!_backgroundBorders.TryGetValue(run, out rect))
                {
                    rect = new Border { Width = 0 };
                    _backgroundBorders[run] = rect;
                }
                rect.Background = runBackground;
                rect.Margin = new Thickness(start, 0, 0, 0);
                rect.Width = Math.Max(0, end - start);
                rect.Height = _selectionBorder.Height;

                if (!_container.Children.Contains(rect))
                {
                    _container.Children.Add(rect);
                }
            }
        }

        /// <summary>
        /// Moves the image to its run's start, keeping its vertical margin. An image joins this
        /// layer only when it has no parent, so one still held by another line must first be
        /// detached with DeleteAttachedElement.
        /// </summary>
        private void UpdateImage(Run run)
        {
            double start, end;
            var image = Formats.GetImage(run);
            if (image != null)
            {
                GetRunPositions(run, out start, out end);
                double vertMargin = image.Margin.Top;
                image.Margin = new Thickness(start, vertMargin, 0, 0);
                if (!_elementLayer.Children.Contains(image))
                {
                    if (image.Parent == null)
                    {
                        image.SizeChanged += Image_SizeChanged;
                        image.InlineAlignmentChanged += Image_InlineAlignmentChanged;
                        _elementLayer.Children.Add(image);

                        Image_SizeChanged(image, null);
                    }
                }
            }
        }

        /// <summary>
        /// An alignment change only affects vertical layout, so only the heights are recomputed.
        /// </summary>
        private void Image_InlineAlignmentChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            AdjustHeightBasedOnElements();
        }

        /// <summary>
        /// Keys are collected first because the dictionary cannot be changed while its keys are
        /// being enumerated.
        /// </summary>
        private void RemoveBackgroundRectanglesForRunsThatNoLongerExist()
        {
            IList<Run> removedRuns = new List<Run>();
            foreach (var run in _backgroundBorders.Keys)
            {
                if (!_output.Inlines.Contains(run))
                {
                    removedRuns.Add(run);
                    _container.Children.Remove(_backgroundBorders[run]);
                }
            }
            foreach (var r in removedRuns)
            {
                _backgroundBorders.Remove(r);
            }
        }

        private void OrderIndices(int startIndex, int EndIndex,
            out int firstIndex, out int lastIndex)
        {
            if (startIndex > EndIndex)
            {
                firstIndex = EndIndex;
                lastIndex = startIndex;
                return;
            }
            firstIndex = startIndex;
            lastIndex = EndIndex;
        }

        /// <summary>
        /// Maps a pixel X measured from the text's left edge to a character boundary.
        /// </summary>
        internal int GetCaretIndex(double x)
        {
            return GetCaretIndex(new Point(x, 0));
        }

        /// <summary>
        /// Uses the cache when it is clean. Otherwise runs are moved one at a time into a temporary
        /// TextBlock and measured cumulatively; in the first run whose end passes X, characters are
        /// dropped from its end until the width falls below X, and the boundary nearer to X is
        /// chosen. Runs are moved rather than cloned, so ReturnToOutput must put them back before
        /// returning.
        /// </summary>
        private int GetCaretIndex(Point point)
        {
            if (!HasDirtyRun())
            {
                return GetCaretIndexUsingCache(point);
            }

            var ghost = new TextBlock();
            int index = 0;
            int count = _output.Inlines.Count;
            bool stop = false;
            for (int i = 0; i < count; i++)
            {
                // Always takes the first inline, since each removal shifts the rest forward.
                var run = _output.Inlines.ElementAt(0) as Run;
                _output.Inlines.RemoveAt(0);
                if (run != null)
                {
                    ghost.Inlines.Add(run);
                    double ghostWidth = MeasurementUtils.GetTextBlockWidth(ghost);
                    if (ghostWidth > point.X)
                    {
                        double lastGhostWidth = ghostWidth;
                        string save = run.Text;
                        for (int j = GetRunLength(run) - 1; j >= 0; j--)
                        {
                            run.Text = run.Text.Substring(0, j);
                            ghostWidth = MeasurementUtils.GetTextBlockWidth(ghost);
                            if (ghostWidth < point.X)
                            {
                                run.Text = save;
                                // halfSpot is the width of character j, and X past its midpoint
                                // rounds up. Example: prefix 40 pixels, prefix plus character j 50
                                // pixels, X at 46: 40 + 5 < 46, so the index becomes j + 1.
                                double halfSpot = lastGhostWidth - ghostWidth;
                                if (ghostWidth + halfSpot / 2 < point.X)
                                {
                                    index += j + 1;
                                }
                                else
                                {
                                    index += j;
                                }
                                stop = true;
                                break;
                            }
                            else
                            {
                                lastGhostWidth = ghostWidth;
                            }
                        }
                        if (stop)
                        {
                            break;
                        }

                        run.Text = save;
                    }
                    else
                    {
                        index += GetRunLength(run);
                    }
                }
            }
            ReturnToOutput(ghost);
            return index;
        }

        /// <summary>
        /// Binary-searches the cache for the run under X, counts the characters before that run,
        /// and if X lies before the run's end finds the boundary inside a clone of the run. If X is
        /// past the end of the run the search settles on, its full length is added instead.
        /// </summary>
        private int GetCaretIndexUsingCache(Point point)
        {
            int index = 0;
            double ghostWidth, runStart;
            var run = GetRunContaining(point, out runStart, out ghostWidth);
            index = GetLetterCountUpTo(run) - GetRunLength(run);
            if (ghostWidth > point.X)
            {
                var ghost = new TextBlock();
                Run posRun = TextElementUtils.CloneRun(run);
                ghost.Inlines.Add(posRun);
                index += GetIndexWithinRun(posRun, ghost, point.X - runStart);
            }
            else
            {
                index += GetRunLength(run);
            }

            return index;
        }

        /// <summary>
        /// Binary subdivision of the run's text: X is compared with the width of the first half,
        /// then the search continues in that half, or in the second half with X reduced by the
        /// first half's width and the half's length added. Example for "abcd" with X inside c: "ab"
        /// is narrower than X, so "cd" is searched with the remaining offset and 2 is added. A
        /// single character rounds at its midpoint. The run is modified, so only a clone may be
        /// passed.
        /// </summary>
        private int GetIndexWithinRun(Run run, TextBlock ghost, double position)
        {
            int length = GetRunLength(run);
            double ghostWidth;
            if (length == 1)
            {
                ghostWidth = MeasurementUtils.GetTextBlockWidth(ghost);
                if (position < ghostWidth / 2)
                {
                    return 0;
                }
                return 1;
            }
            if (length < 1)
            {
                return 0;
            }
            int lenOverTwo = length / 2;
            string tempText = run.Text;
            run.Text = run.Text.Substring(0, lenOverTwo);
            ghostWidth = MeasurementUtils.GetTextBlockWidth(ghost);
            if (ghostWidth > position)
            {
                return GetIndexWithinRun(run, ghost, position);
            }
            else
            {
                run.Text = tempText.Substring(Math.Max(0, lenOverTwo), tempText.Length - lenOverTwo);
                return Math.Max(0, lenOverTwo + GetIndexWithinRun(run, ghost, position - ghostWidth));
            }
        }

        /// <summary>
        /// Characters up to and including this run, images counting as one; the caller subtracts
        /// the run's own length to get its start index.
        /// </summary>
        private int GetLetterCountUpTo(Run run)
        {
            int count = 0;
            int indexOfRun = _output.Inlines.IndexOf(run);
            for (int i = 0; i <= indexOfRun; i++)
            {
                var r = _output.Inlines.ElementAt(i) as Run;
                if (r != null)
                {
                    count += GetRunLength(r);
                }
            }

            return count;
        }

        private Run GetRunContaining(Point point, out double startPosition, out double endPosition)
        {
            return GetRunContaining(point, out startPosition, out endPosition, 0, _output.Inlines.Count - 1);
        }

        /// <summary>
        /// Binary search over runs by pixel X: leastUpperBound is the cached end of the previous
        /// run, which is where the middle run starts, and greatestLowerBound is the cached end of
        /// the middle run. A missing cache entry triggers a rebuild. When the range shrinks to one
        /// run that run is returned even if X lies outside it, and the caller deals with that.
        /// </summary>
        private Run GetRunContaining(Point point, out double startPosition, out double endPosition, int start, int end)
        {
            int middle = start + (end - start) / 2;
            var midRun = _output.Inlines.ElementAt(middle) as Run;
            double leastUpperBound = 0;
            if (middle != 0)
            {
                Run lesserRun = _output.Inlines.ElementAt(middle - 1) as Run;
                RunCacheInfo cache;
                _runPositions.TryGetValue(lesserRun, out cache);
                if (cache != null)
                {
                    leastUpperBound = cache.Position;
                }
            }
            if (!_runPositions.ContainsKey(midRun))
            {
                // UpdateDirtyRuns re-measures every run starting from the first.
                _dirtyRunIndex = 0;
                UpdateDirtyRuns();
            }
            RunCacheInfo middleCache;
            _runPositions.TryGetValue(midRun, out middleCache);
            double greatestLowerBound = middleCache == null ? leastUpperBound : middleCache.Position;

            if (start == end)
            {
                startPosition = leastUpperBound;
                endPosition = greatestLowerBound;
                return midRun;
            }
            if (point.X >= leastUpperBound && point.X <= greatestLowerBound)
            {
                startPosition = leastUpperBound;
                endPosition = greatestLowerBound;
                return midRun;
            }

            if (point.X < leastUpperBound)
            {
                return GetRunContaining(point, out startPosition, out endPosition, start, Math.Max(0, middle - 1));
            }
            return GetRunContaining(point, out startPosition, out endPosition, middle + 1, end);
        }

        /// <summary>
        /// Logical length in which each image counts as one character; _output.Text.Length counts
        /// the image's backing string instead.
        /// </summary>
        public int CharacterCount
        {
            get
            {
                int result = 0;
                foreach (Run i in _output.Inlines)
                {
                    result += GetRunLength(i);
                }
                return result;
            }
        }

        /// <summary>
        /// Null text counts as zero; an image run counts as one whatever its backing string's
        /// length.
        /// </summary>
        private int GetRunLength(Run run)
        {
            int result = 0;

            if (run.Text != null)
            {
                result = run.Text.Length;
            }

            InlineImage image = Formats.GetImage(run);
            if (image != null)
            {
                result = 1;
            }
            
            return result;
        }

        /// <summary>
        /// The height is refreshed as well, because the caret may now sit in a run with a different
        /// font.
        /// </summary>
        public int CaretIndex
        {
            get
            {
                return _caretIndex;
            }
            set
            {
                _caretIndex = value;

                PlaceCaret();
                AdjustCaretHeight();
            }
        }

        /// <summary>
        /// Inserts into the run at the caret, so the text takes that run's format. The cache is
        /// marked dirty from that run and overflow is checked before the caret is placed, so text
        /// pushed off the line is already gone when the caret is measured.
        /// </summary>
        public void AddText(string text)
        {
            int innerIndex = 0;
            var run = GetRun(_caretIndex, out innerIndex);

            run.Text = run.Text.Insert(innerIndex, text);

            _caretIndex += text.Length;

            _dirtyRunIndex = _output.Inlines.IndexOf(run);
            CheckTextOverflow();
            PlaceCaret();
            UpdateExtraFormats();
        }

        /// <summary>
        /// Inserts the text as a new run cloned from formatting. If the caret lies before the end
        /// of its run, the piece returned by PartitionRun is inserted after that run; the new run
        /// is then inserted right after the caret's run, ahead of that piece.
        /// </summary>
        internal void AddText(string text, Run formatting)
        {
            int innerIndex = 0;
            var run = GetRun(_caretIndex, out innerIndex);
            int outerIndex = _output.Inlines.IndexOf(run);

            Run runAfter;

            if (innerIndex <= GetRunLength(run) - 1)
            {
                runAfter = TextElementUtils.PartitionRun(run, innerIndex);
                _output.Inlines.Insert(outerIndex + 1, runAfter);
            }

            Run runWithFormat = TextElementUtils.CloneRun(formatting);
            runWithFormat.Text = text;
            _output.Inlines.Insert(outerIndex + 1, runWithFormat);

            _caretIndex += text.Length;
            _dirtyRunIndex = _output.Inlines.IndexOf(run);
            CheckTextOverflow();
            PlaceCaret();
            UpdateExtraFormats();
            AdjustHeight();
            AdjustCaretHeight();
        }

        /// <summary>
        /// Includes each image's backing string, so its length can exceed CharacterCount.
        /// </summary>
        public string Text
        {
            get
            {
                return _output.Text;
            }
        }

        /// <summary>
        /// Orders the indices and cuts the plain text between them.
        /// </summary>
        public string SelectedText
        {
            get
            {
                string str = "";
                int firstInd = Math.Min(_selectionStartIndex, _selectionEndIndex);
                int lastInd = Math.Max(_selectionStartIndex, _selectionEndIndex);
                str = _output.Text;
                str = str.Substring(firstInd, lastInd - firstInd);
                return str;
            }
        }

        /// <summary>
        /// Runs when the natural text width exceeds Width minus the right buffer, or when a
        /// long-word line now holds a space it could wrap at; nothing is cut unless the text is
        /// wider than 100 pixels. Without images, text with no inner space is cut mid-word by
        /// ManageLongTextOverflow. Otherwise runs are scanned from the end and the text after the
        /// last space that lets the rest fit moves into new runs, which TextOverflow listeners
        /// receive in order.
        /// </summary>
        internal void CheckTextOverflow()
        {
            // Previous end type, passed on to overflow listeners.
            var oldWidth = EndType;
            double outputWidth = GetOutputWidth();
            double width = Width - _rightBuffer;
            if (outputWidth > width || EndType == TextLineEndType.LongWordOverflow && _output.Text.IndexOf(' ') != -1)
            {
                if (outputWidth > 100)
                {
                    int hasFirstSpace = _output.Text.IndexOf(' ');
                    int hasLastSpace = _output.Text.LastIndexOf(' ');
                    if (_elementLayer.Children.Count == 0)
                    {
                        // No space, only a trailing space, or a single leading space leaves no
                        // inner point to wrap at.
                        if (hasFirstSpace == -1 || hasFirstSpace == _output.Text.Length - 1 || hasLastSpace == 0)
                        {
                            ManageLongTextOverflow(outputWidth);
                            return;
                        }
                        EndType = TextLineEndType.WrappingAtWordBreak;
                    }

                    var overflowedRuns = new List<Run>();
                    Run noSpace = null;
                    InlineImage image = null;
                    bool hardCut = false;
                    bool imageCut = false;
                    for (int outputIndex = _output.Inlines.Count - 1; outputIndex >= 0; outputIndex--)
                    {
                        var currentRun = _output.Inlines.ElementAt(outputIndex) as Run;
                        Run newRun = TextElementUtils.CloneRun(currentRun);
                        newRun.Text = "";
                        // outputWidth becomes the width of everything before this run.
                        double runWidth = MeasurementUtils.GetRunWidth(currentRun);
                        outputWidth -= runWidth;
                        if (currentRun != null)
                        {
                            var space = currentRun.Text.LastIndexOf(' ');
                            bool noSpaceFound = false;
                            InlineImage runImage = Formats.GetImage(currentRun);
                            // An image that is the first non-empty content on the line stops the
                            // scan, so the line keeps at least that image.
                            if (runImage != null)
                            {
                                bool first = true;
                                foreach (Run item in _output.Inlines)
                                {
                                    if (item.Text.Length > 0 && item != currentRun)
                                    {
                                        first = false;
                                    }
                                    else if (item == currentRun)
                                    {
                                        break;
                                    }
                                }
                                if (first)
                                {
                                    imageCut = true;
                                    break;
                                }
                            }
                            // Cuts at spaces from the right: text from each space onward is
                            // prepended to newRun until what is left of this run fits after the
                            // earlier runs.
                            while (space != -1 || image != null)
                            {
                                // A later run that held no space is carried along whole: its text
                                // joins the front of the first overflowed piece and it is removed
                                // from the line.
                                if (noSpace != null)
                                {
                                    overflowedRuns[0].Text = noSpace.Text + overflowedRuns[0].Text;
                                    _output.Inlines.RemoveAt(_output.Inlines.Count - 1);
                                    noSpace = null;
                                }
                                noSpaceFound = true;
                                if (space != -1)
                                {
                                    newRun.Text = currentRun.Text.Substring(Math.Min(space, currentRun.Text.Length)) + newRun.Text;
                                    currentRun.Text = currentRun.Text.Substring(0, space);
                                }
                                double width2 = MeasurementUtils.GetRunWidth(currentRun);
                                if (outputWidth + width2 < width)
                                {
                                    hardCut = true;
                                    break;
                                }
                                space = currentRun.Text.LastIndexOf(' ');
                                // A space that is now the run's last character is skipped so the
                                // next cut falls at an earlier space.
                                if (space == GetRunLength(currentRun) - 1)
                                {
                                    int len = GetRunLength(currentRun) - 1;
                                    if (len >= 0)
                                    {
                                        space = currentRun.Text.Substring(0, len).LastIndexOf(' ');
                                    }
                                }
                                if (space == -1)
                                {
                                    break;
                                }
                            }
                            if (imageCut)
                            {
                                break;
                            }
                            image = Formats.GetImage(currentRun);
                            if (!noSpaceFound && noSpace != null)
                            {
                                overflowedRuns[0].Text = noSpace.Text + overflowedRuns[0].Text;
                                _output.Inlines.RemoveAt(outputIndex);
                                noSpace = null;
                            }
                            // The piece goes first in the list, keeping left-to-right order while
                            // runs are visited right to left.
                            overflowedRuns.Insert(0, newRun);
                            Formats.CopyFormats(currentRun, newRun);
                            // Remembered so that, if it holds no space, it can be carried whole by
                            // the next run's cut.
                            noSpace = currentRun;
                            if (hardCut)
                            {
                                break;
                            }
                        }
                    }

                    // Empty pieces are dropped, and the images of kept ones are detached from this
                    // line so a receiving line can attach them.
                    var temp = new List<Run>();
                    foreach (var r in overflowedRuns)
                    {
                        if (GetRunLength(r) != 0)
                        {
                            temp.Add(r);
                            DeleteAttachedElement(r);
                        }
                    }
                    overflowedRuns = temp;
                    if (overflowedRuns.Count != 0)
                    {
                        EndType = TextLineEndType.WrappingAtWordBreak;
                        var lastRun = FindLastNonEmptyRun();
                        if (lastRun != null)
                        {
                            // A space left at the very end of the line by the cut is removed.
                            if (lastRun.Text[GetRunLength(lastRun) - 1].Equals(' ') && Formats.GetImage(lastRun) == null)
                            {
                                lastRun.Text = lastRun.Text.Substring(0, GetRunLength(lastRun) - 1);
                            }
                        }
                        var handler = TextOverflow;
                        if (handler != null)
                        {
                            // -1 means the caret stays on this line. Otherwise it gets an index on
                            // the next line: caret 11 with 5 characters left here gives 11 - 5 - 1
                            // = 5.
                            int adjustCaretPosition = -1;
                            int newFirstLineLength = _output.Text.Length;
                            if (newFirstLineLength < CaretIndex)
                            {
                                adjustCaretPosition = CaretIndex - newFirstLineLength - 1;
                            }
                            handler(this, new TextOverflowEventArgs(overflowedRuns.AsReadOnly(), adjustCaretPosition, oldWidth));
                        }
                    }
                }
            }
            UpdateExtraFormats();
            AdjustHeight();
        }

        /// <summary>
        /// Measures the text's natural width: the TextBlock's fixed width is cleared for the
        /// measurement and restored afterwards. The caret, image layer and text are re-added in
        /// their original order, above any background rectangles.
        /// </summary>
        private double GetOutputWidth()
        {
            _container.Children.Remove(_caret);
            _container.Children.Remove(_elementLayer);
            _container.Children.Remove(_output);
            double originalWidth = _output.Width;
            _output.Width = double.NaN;
            double outputWidth = MeasurementUtils.GetTextBlockWidth(_output);
            _output.Width = originalWidth;
            _container.Children.Add(_output);
            _container.Children.Add(_elementLayer);
            _container.Children.Add(_caret);
            return outputWidth;
        }

        /// <summary>
        /// Cuts a line that has no usable space mid-word. Runs are visited from the end; within a
        /// run the cut moves left one character at a time until the width in front of it (total
        /// minus the tail) is below Width. Runs behind the cut are removed whole and handed over as
        /// clones, and the caret offset is the caret minus the remaining length, with no extra -1.
        /// </summary>
        private void ManageLongTextOverflow(double width)
        {
            var oldType = EndType;
            // Marks the line so a later underflow check moves characters rather than words.
            EndType = TextLineEndType.LongWordOverflow;
            var overflowedRuns = new List<Run>();
            bool hardCut = false;
            for (int outputIndex = _output.Inlines.Count - 1; outputIndex >= 0; outputIndex--)
            {
                var currentRun = _output.Inlines.ElementAt(outputIndex) as Run;
                Run newRun = TextElementUtils.CloneRun(currentRun);
                overflowedRuns.Insert(0, newRun);
                Formats.CopyFormats(currentRun, newRun);
                for (int i = GetRunLength(newRun) - 1; i >= 0; i--)
                {
                    newRun.Text = currentRun.Text.Substring(i);

                    double ghostWidth = MeasurementUtils.GetRunWidth(newRun);
                    if (width - ghostWidth < Width)
                    {
                        currentRun.Text = currentRun.Text.Substring(0, i);
                        hardCut = true;
                        break;
                    }
                }
                if (hardCut)
                {
                    if (GetRunLength(currentRun) != 0)
                    {
                        break;
                    }
                    _output.Inlines.RemoveAt(outputIndex);
                    break;
                }

                _output.Inlines.RemoveAt(outputIndex);
            }
            var handler = TextOverflow;
            if (handler != null)
            {
                int adjustCaretPosition = -1;
                int newFirstLineLength = _output.Text.Length;
                if (newFirstLineLength < CaretIndex)
                {
                    adjustCaretPosition = CaretIndex - newFirstLineLength;
                }
                handler(this, new TextOverflowEventArgs(overflowedRuns.AsReadOnly(), adjustCaretPosition, oldType));
            }
        }

        /// <summary>
        /// Last run with at least one character, an image counting as one; null when there is none.
        /// </summary>
        private Run FindLastNonEmptyRun()
        {
            if (_output.Inlines.Count == 0)
            {
                return null;
            }
            for (int i = _output.Inlines.Count - 1; i >= 0; i--)
            {
                var run = _output.Inlines.ElementAt(i) as Run;
                if (run != null && GetRunLength(run) != 0)
                {
                    return run;
                }
            }
            return null;
        }

        /// <summary>
        /// Pulls text from nextLine into the free space at the end of this line, then refreshes the
        /// visuals of both lines. Returns true when no space was free, nextLine was empty, or the
        /// move stopped at text that did not fit.
        /// </summary>
        internal bool CheckTextUnderflow(TextLine nextLine)
        {
            UnderflowReflower reflower = new UnderflowReflower(this, nextLine);
            bool stopped = reflower.CheckTextUnderflowAndReflow();
            UpdateExtraFormats();
            nextLine.UpdateExtraFormats();
            return stopped;
        }

        /// <summary>
        /// True for a non-empty line whose end was cut inside a word.
        /// </summary>
        internal bool IsLongWordOverflow
        {
            get
            {
                return Text.Length > 0 && EndType == TextLineEndType.LongWordOverflow;
            }
        }

        /// <summary>
        /// Pixels still free before the right buffer; negative once the text is too wide.
        /// </summary>
        private double EmptyWidthAtEnd
        {
            get
            {
                return Width - GetOutputWidth() - _rightBuffer;
            }
        }

        /// <summary>
        /// Listeners get the cut-off runs, the caret's new index on the next line (-1 when it stays
        /// here) and the previous end type.
        /// </summary>
        internal delegate void TextOverflowEventHandler(object sender, TextOverflowEventArgs e);

        internal event TextOverflowEventHandler TextOverflow;

        /// <summary>
        /// Splits the line at the caret: the caret's run is partitioned, and its tail plus every
        /// later run move into a new line with the same width, alignment and end type. Background
        /// rectangles and images of the moved runs are detached here so the new line can attach its
        /// own.
        /// </summary>
        public TextLine PartitionAtCaret()
        {
            _dirtyRunIndex = 0;
            TextLine extraLine = new TextLine();
            // Removes the new line's default empty run so it holds only the moved runs.
            extraLine._output.Inlines.Clear();
            extraLine.SetWidth(Width);
            extraLine.TextAlignment = _textAlignment;
            int index;
            var run = GetRun(_caretIndex, out index);
            int runIndex = _output.Inlines.IndexOf(run);

            Run runAfter = TextElementUtils.PartitionRun(run, index);

            extraLine._output.Inlines.Add(runAfter);
            Formats.CopyFormats(run, runAfter);
            UpdateExtraFormats();

            int count = _output.Inlines.Count;
            for (int i = runIndex + 1; i < count; i++)
            {
                // Always the run right after the caret's run, since each removal shifts the rest
                // forward.
                Run r = _output.Inlines.ElementAt(runIndex + 1) as Run;
                _output.Inlines.RemoveAt(runIndex + 1);
                if (r != null)
                {
                    extraLine._output.Inlines.Add(r);
                    DeleteBackgroundRectangle(r);
                    DeleteAttachedElement(r);
                }
            }
            extraLine.UpdateExtraFormats();
            extraLine.EndType = EndType;
            _dirtyRunIndex = 0;
            AdjustHeight();
            AdjustCaretHeight();
            extraLine.AdjustHeight();
            extraLine.AdjustCaretHeight();
            return extraLine;
        }

        /// <summary>
        /// Removes the rectangle from the canvas and forgets it; a run without one changes nothing.
        /// </summary>
        private void DeleteBackgroundRectangle(Run run)
        {
            Border rect;
            if (_backgroundBorders.TryGetValue(run, out rect))
            {
                _container.Children.Remove(rect);
            }
            _backgroundBorders.Remove(run);
        }

        /// <summary>
        /// Unhooks the image and removes it from this line's layer, leaving it without a parent so
        /// another line can attach it.
        /// </summary>
        private void DeleteAttachedElement(Run run)
        {
            InlineImage image = Formats.GetImage(run);
            if (image != null)
            {
                image.SizeChanged -= Image_SizeChanged;
                image.InlineAlignmentChanged -= Image_InlineAlignmentChanged;
                _elementLayer.Children.Remove(image);
            }
        }

        /// <summary>
        /// Appends all of line's runs to this one; an empty line first drops its placeholder runs.
        /// Each run is detached from the other line's rectangles and image layer, then joined onto
        /// the last run when formats match or added as a new run. Overflow is checked afterwards
        /// and the height update is queued on the dispatcher to run after this call.
        /// </summary>
        internal void Merge(TextLine line)
        {
            if (_output.Text.Length == 0)
            {
                _output.Inlines.Clear();
            }
            int count = line._output.Inlines.Count;
            var originalRunCount = _output.Inlines.Count;
            for (int i = 0; i < count; i++)
            {
                object obj = line._output.Inlines.ElementAt(0);
                line._output.Inlines.RemoveAt(0);
                var run = obj as Run;
                if (line._backgroundBorders.ContainsKey(run))
                {
                    // Only the dictionary entry carries over; DeleteBackgroundRectangle takes the
                    // border off the other line's canvas, and UpdateBackgroundRectangle, reached
                    // through CheckTextOverflow, adds it to this one.
                    _backgroundBorders[run] = line._backgroundBorders[run];
                    line.DeleteBackgroundRectangle(run);
                }
                InlineImage image = Formats.GetImage(run);
                if (image != null)
                {
                    line.DeleteAttachedElement(run);
                }
                if (run != null)
                {
                    if (_output.Inlines.Count > 0)
                    {
                        var lastRun = _output.Inlines.ElementAt(_output.Inlines.Count - 1) as Run;
                        if (HasSameFormatting(lastRun, run))
                        {
                            lastRun.Text += run.Text;
                        }
                        else
                        {
                            _output.Inlines.Add(run);
                        }
                    }
                    else
                    {
                        _output.Inlines.Add(run);
                    }
                }
            }
            EndType = line.EndType;
            // Marks the cache dirty from the first appended run.
            _dirtyRunIndex = originalRunCount;
            AdjustCaretHeight();
            CheckTextOverflow();
            Dispatcher.BeginInvoke(new Action(AdjustHeight));
        }

        /// <summary>
        /// Deletes the characters from start to end. Runs strictly between the end runs are removed
        /// with their images; the first run keeps its head, the last run its tail, and an emptied
        /// last run is removed. Inside one run the text is spliced: "abcdef" with 1..4 becomes
        /// "aef".
        /// </summary>
        internal void DeleteRange(int start, int end)
        {
            int innerStart;
            var firstRun = GetRun(start, out innerStart);
            int innerEnd;
            var lastRun = GetRun(end, out innerEnd);
            int firstIndex = _output.Inlines.IndexOf(firstRun);
            int lastIndex = _output.Inlines.IndexOf(lastRun);
            if (lastIndex - firstIndex > 1)
            {
                for (int i = firstIndex + 1; i < lastIndex; i++)
                {
                    // Always the run right after the first one, since each removal shifts the rest
                    // forward.
                    var run = _output.Inlines.ElementAt(firstIndex + 1) as Run;
                    DeleteAttachedElement(run);
                    _output.Inlines.RemoveAt(firstIndex + 1);
                }
            }
            if (lastIndex == firstIndex)
            {
                string temp = firstRun.Text.Substring(0, innerStart);
                firstRun.Text = temp + firstRun.Text.Substring(innerEnd);
            }
            else
            {
                if (firstRun.Text != null)
                {
                    firstRun.Text = firstRun.Text.Substring(0, innerStart);
                }
                lastRun.Text = lastRun.Text.Substring(innerEnd);
                if (lastRun.Text.Length == 0)
                {
                    _output.Inlines.Remove(lastRun);
                    DeleteAttachedElement(lastRun);
                }
            }
            _dirtyRunIndex = firstIndex;
            AdjustHeight();
            AdjustCaretHeight();
            UpdateExtraFormats();
        }

        internal Run GetRunWithCaret()
        {
            return GetRun(_caretIndex);
        }

        private Run GetRun(int index)
        {
            int innerIndex;
            return GetRun(index, out innerIndex);
        }

        /// <summary>
        /// Finds the run holding a character index and the offset inside it; runs "ab" and "cd"
        /// give "ab" offset 2 for index 2 and "cd" offset 1 for index 3. An index on a boundary
        /// belongs to the earlier run unless an empty run follows it, which is then preferred so
        /// typed text takes that run's format. When the found run carries an image, CheckImageRun
        /// may swap in another run and the offset resets to 0.
        /// </summary>
        private Run GetRun(int index, out int innerIndex)
        {
            int count = 0;
            Run result = null;
            innerIndex = 0;
            int outerIndex = 0;
            foreach (var i in _output.Inlines)
            {
                var run = i as Run;
                if (run != null)
                {
                    int runLength = GetRunLength(run);
                    if (runLength + count < index)
                    {
                        count += runLength;
                    }
                    else
                    {
                        result = run;
                        innerIndex = index - count;
                        if (innerIndex == runLength)
                        {
                            // The post-increment leaves outerIndex pointing at the following
                            // inline.
                            if (outerIndex++ < _output.Inlines.Count - 1)
                            {
                                var nextIndexRun = _output.Inlines.ElementAt(outerIndex) as Run;
                                if (nextIndexRun != null && string.IsNullOrEmpty(nextIndexRun.Text))
                                {
                                    count += runLength;
                                    result = nextIndexRun;
                                    innerIndex = 0;
                                }
                            }
                        }
                        InlineImage image = Formats.GetImage(result);
                        if (image != null)
                        {
                            // For an image run the offset moves to the end of its backing string.
                            innerIndex = result.Text.Length;
                        }
                        var checkedResult = CheckImageRun(result, outerIndex, index);
                        if (checkedResult != result)
                        {
                            innerIndex = 0;
                        }
                        return checkedResult;
                    }
                }
                outerIndex++;
            }
            // No runs, or an index past the end: an empty run is appended and returned with offset
            // 0.
            if (result == null)
            {
                result = new Run
                {
                    Text = string.Empty
                };
                _output.Inlines.Add(result);
            }
            return result;
        }

        /// <summary>
        /// For an image run, index 0 gets a new empty run inserted before everything, a position
        /// past the last inline gets a new empty run appended, and otherwise the inline at count is
        /// returned; other runs pass through unchanged.
        /// </summary>
        private Run CheckImageRun(Run run, int count, int index)
        {
            InlineImage image = Formats.GetImage(run);
            if (image != null)
            {
                if (index == 0)
                {
                    run = new Run
                    {
                        Text = string.Empty
                    };
                    _output.Inlines.Insert(0, run);
                }
                else if (count >= _output.Inlines.Count)
                {
                    run = new Run
                    {
                        Text = string.Empty
                    };
                    _output.Inlines.Add(run);
                }
                else
                {
                    run = _output.Inlines.ElementAt(count) as Run;
                }
            }
            return run;
        }

        /// <summary>
        /// Turns the run's start and end character indices into pixel offsets through
        /// GetCaretPosition.
        /// </summary>
        private void GetRunPositions(Run run,
            out double startPosition, out double endPosition)
        {
            int index = _output.Inlines.IndexOf(run);
            int position = 0;
            for (int i = 0; i < index; i++)
            {
                var r = _output.Inlines.ElementAt(i);
                var ru = r as Run;
                if (ru != null)
                {
                    position += GetRunLength(ru);
                }
            }
            startPosition = GetCaretPosition(position);
            endPosition = GetCaretPosition(position + GetRunLength(run));
        }

        /// <summary>
        /// The caret sits at its index's pixel offset, below any space reserved for images.
        /// </summary>
        private void PlaceCaret()
        {
            double position = GetCaretPosition(_caretIndex);
            _caret.Margin = new Thickness(position, _topBuffer, 0, 0);
        }

        private double GetCaretPlacement()
        {
            return _caret.Margin.Left;
        }

        internal double GetCaretPosition()
        {
            return GetCaretPosition(_caretIndex);
        }

        /// <summary>
        /// With a clean cache the binary search is used. Otherwise the runs before the caret are
        /// moved into a temporary TextBlock, the run holding the caret is cut at it, the whole is
        /// measured, and the cut text and every run are put back. Example: runs "ab" and "cdef"
        /// with caret 4: "ab" goes in whole and "cdef" is measured as "cd".
        /// </summary>
        internal double GetCaretPosition(int caretIndex)
        {
            if (HasDirtyRun())
            {
                if (_dirtyRunIndex > 0 && _output.Inlines.Count > 0)
                {
                    var run = _output.Inlines.ElementAt(Math.Min(_dirtyRunIndex - 1, _output.Inlines.Count - 1)) as Run;
                    if (run != null)
                    {
                        RunCacheInfo cache;
                        _runPositions.TryGetValue(run, out cache);
                    }
                }
            }
            else
            {
                return GetCaretPositionUsingCache(caretIndex, _output.Inlines.Count - 1);
            }
            var ghost = new TextBlock();
            int index = 0;
            int count = _output.Inlines.Count;
            if (count == 0)
            {
                return 0;
            }
            string save = "";
            Run saved = null;
            for (int i = 0; i < count; i++)
            {
                var run = _output.Inlines.ElementAt(0) as Run;
                _output.Inlines.RemoveAt(0);
                if (run != null && run.Text != null)
                {
                    int length = GetRunLength(run);
                    if (index + length <= caretIndex)
                    {
                        ghost.Inlines.Add(run);
                    }
                    else
                    {
                        save = run.Text;
                        ghost.Inlines.Add(run);
                        run.Text = run.Text.Substring(0, Math.Max(0, caretIndex - index));
                        saved = run;
                        break;
                    }
                    index += length;
                }
            }

            double ghostWidth = MeasurementUtils.GetTextBlockWidth(ghost);

            if (saved != null)
            {
                saved.Text = save;
            }

            ReturnToOutput(ghost);

            return ghostWidth;
        }

        /// <summary>
        /// Clamps the index, finds its run through the cache, and adds the width of the run's
        /// prefix to the run's cached start. For an image run any non-zero offset grows by the
        /// backing string's extra length, so an index just after the image measures the whole
        /// string: with 20 backing characters, offset 1 becomes 1 + 20 - 1 = 20.
        /// </summary>
        private double GetCaretPositionUsingCache(int caretIndex, int endIndex)
        {
            caretIndex = Math.Min(caretIndex, _output.Text.Length);
            int runStartIndex;
            double runStartPosition;
            var run = GetRunContaining(caretIndex, out runStartIndex, out runStartPosition, 0, endIndex);
            int innerIndex = caretIndex - runStartIndex;
            if (innerIndex != 0)
            {
                innerIndex += run.Text.Length - GetRunLength(run);
            }
            var posRun = TextElementUtils.CloneRun(run);
            if (posRun.Text != null)
            {
                posRun.Text = posRun.Text.Substring(0, Math.Min(posRun.Text.Length, innerIndex));
            }
            double subtextWidth = posRun.Text == null ? 0 : MeasurementUtils.GetRunWidth(posRun);
            return runStartPosition + subtextWidth;
        }

        /// <summary>
        /// Same binary search as the pixel version, using each run's inclusive end index; an index
        /// on a boundary matches whichever neighbouring run the search meets first. With no runs, a
        /// detached empty run at offset 0 is returned.
        /// </summary>
        private Run GetRunContaining(int index, out int startIndex, out double startPosition, int start, int end)
        {
            if (_output.Inlines.Count == 0)
            {
                startPosition = 0;
                startIndex = 0;
                var run = new Run
                {
                    Text = string.Empty
                };
                return run;
            }

            int middle = start + (end - start) / 2;
            var midRun = _output.Inlines.ElementAt(middle) as Run;
            double leastUpperBound = 0;
            if (middle != 0)
            {
                Run lesserRun = _output.Inlines.ElementAt(middle - 1) as Run;
                RunCacheInfo cache;
                _runPositions.TryGetValue(lesserRun, out cache);
                if (cache != null)
                {
                    leastUpperBound = cache.Position;
                }
            }
            if (!_runPositions.ContainsKey(midRun))
            {
                _dirtyRunIndex = 0;
                UpdateDirtyRuns();
            }
            RunCacheInfo middleCache;
            _runPositions.TryGetValue(midRun, out middleCache);
            int inclusiveIndex = middleCache.InclusiveIndex;
            int startWithRun = inclusiveIndex - GetRunLength(midRun);
            if (start == end)
            {
                startIndex = startWithRun;
                startPosition = leastUpperBound;
                return midRun;
            }
            if (index >= startWithRun && index <= inclusiveIndex)
            {
                startIndex = startWithRun;
                startPosition = leastUpperBound;
                return midRun;
            }
            if (index < startWithRun)
            {
                return GetRunContaining(index, out startIndex, out startPosition, start, middle - 1);
            }
            return GetRunContaining(index, out startIndex, out startPosition, middle + 1, end);
        }

        /// <summary>
        /// Moves runs back from last to first, inserting each at the front, so they regain their
        /// order ahead of the runs that never left _output.
        /// </summary>
        private void ReturnToOutput(TextBlock textBlock)
        {
            for (int i = textBlock.Inlines.Count - 1; i >= 0; i--)
            {
                var run = textBlock.Inlines.ElementAt(i);
                textBlock.Inlines.RemoveAt(i);
                if (_output.Inlines.Count == 0)
                {
                    _output.Inlines.Add(run);
                }
                else
                {
                    _output.Inlines.Insert(0, run);
                }
            }
        }

        private bool HasDirtyRun()
        {
            return !(_dirtyRunIndex == _notDirty);
        }

        /// <summary>
        /// Re-measures every run from the first, cloning each into a temporary TextBlock so the
        /// real runs stay put, and records the cumulative width and character count after it. Past
        /// 32767 characters it stops and leaves the cache dirty. The cache is marked clean only on
        /// reaching the last inline, so with no inlines it stays dirty.
        /// </summary>
        private void UpdateDirtyRuns()
        {
            if (HasDirtyRun())
            {
                var ghost = new TextBlock();
                int position = 0;
                int i = 0;
                for (int j = i; j < _output.Inlines.Count; j++)
                {
                    var run = _output.Inlines.ElementAt(j) as Run;
                    if (run != null)
                    {
                        var cloned = TextElementUtils.CloneRun(run);
                        ghost.Inlines.Add(cloned);
                        int length = GetRunLength(run);
                        position += length;
                        double ghostWidth = MeasurementUtils.GetTextBlockWidth(ghost);
                        _runPositions[run] = new RunCacheInfo(ghostWidth, position);

                        if (position > 32767)
                        {
                            _dirtyRunIndex = j - 1;
                            return;
                        }
                    }

                    if (j == _output.Inlines.Count - 1)
                    {
                        _dirtyRunIndex = _notDirty;
                    }
                }
            }
        }

        /// <summary>
        /// Walks back from the run at startFrom over neighbouring runs with the same hyperlink.
        /// Example: runs "xy" (no link), "ab" and "cd" (same link), startFrom 5: offset 1 in "cd"
        /// gives 4, "ab" gives 2, and "xy" ends the walk, so 2. Without a hyperlink startFrom comes
        /// back unchanged.
        /// </summary>
        internal int GetHyperlinkStartIndex(int startFrom)
        {
            int innerIndex;
            var run = GetRun(startFrom, out innerIndex);
            int index = startFrom;
            string hyperlink = Formats.GetHyperlink(run);
            if (hyperlink != null)
            {
                int runIndex = _output.Inlines.IndexOf(run);
                index -= innerIndex;
                if (runIndex != 0)
                {
                    for (int i = runIndex - 1; i >= 0; i--)
                    {
                        var previousRun = _output.Inlines.ElementAt(i) as Run;
                        if (Formats.GetHyperlink(previousRun) == hyperlink)
                        {
                            index -= GetRunLength(previousRun);
                        }
                        else
                        {
                            return index;
                        }
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Mirror of the start search: adds the rest of the current run and each following run with
        /// the same hyperlink; in the example above startFrom 3 gives 3 + (2 - 1) + 2 = 6.
        /// </summary>
        internal int GetHyperlinkEndIndex(int startFrom)
        {
            int innerIndex;
            var run = GetRun(startFrom, out innerIndex);
            string hyperlink = Formats.GetHyperlink(run);
            int index = startFrom;
            if (hyperlink != null)
            {
                int runIndex = _output.Inlines.IndexOf(run);
                index += GetRunLength(run) - innerIndex;
                for (int i = runIndex + 1; i < _output.Inlines.Count; i++)
                {
                    var nextRun = _output.Inlines.ElementAt(i) as Run;
                    if (Formats.GetHyperlink(nextRun) == hyperlink)
                    {
                        index += GetRunLength(nextRun);
                    }
                    else
                    {
                        return index;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Sets or clears the hyperlink on every run from the run at start to the run at end.
        /// Clearing restores the decorations kept by Formats and swaps the hyperlink brush back to
        /// the default; a newly set link is only drawn on the next UpdateExtraFormats.
        /// </summary>
        internal void EditHyperlink(int start, int end, string newHyperlink)
        {
            var firstRun = GetRun(start);
            var lastRun = GetRun(end);
            int firstIndex = _output.Inlines.IndexOf(firstRun);
            int lastIndex = _output.Inlines.IndexOf(lastRun);
            for (int i = firstIndex; i <= lastIndex; i++)
            {
                var run = _output.Inlines.ElementAt(i) as Run;
                if (run != null)
                {
                    Formats.SetHyperlink(run, newHyperlink);
                    if (newHyperlink == null)
                    {
                        run.TextDecorations = Formats.GetActualTextDecorations(run);
                        if (run.Foreground.Equals(_hyperlinkForeground))
                        {
                            run.Foreground = _defaultForeground;
                        }
                    }
                }
            }
        }

        internal void AddRun(Run run)
        {
            AddRun(run, false);
        }

        /// <summary>
        /// Inserts a clone at the front of the line and marks the whole cache dirty; an empty line
        /// drops its placeholder runs first. With copyFormats the attached formats are copied onto
        /// the clone as well.
        /// </summary>
        internal void AddRun(Run run, bool copyFormats)
        {
            _dirtyRunIndex = 0;
            Run clonedRun = TextElementUtils.CloneRun(run);
            if (_output.Text.Length == 0)
            {
                _output.Inlines.Clear();
            }
            _output.Inlines.Insert(0, clonedRun);
            if (copyFormats)
            {
                Formats.CopyFormats(run, clonedRun);
                if (Formats.GetImage(run) != null)
                {
                    UpdateImage(run);
                }
            }
            AdjustHeight();
            AdjustCaretHeight();
        }

        internal bool IsLastRun(Run run)
        {
            return _output.Inlines.Count > 0 && _output.Inlines.IndexOf(run) == _output.Inlines.Count - 1;
        }

        /// <summary>
        /// Moves whole words from the start of the next line into the free space at the end of a
        /// line. Words are collected in a temporary TextBlock measured against the free width; at
        /// the first one that does not fit, collection stops at the last space and the rest returns
        /// to the next line. The collected runs are then appended to the line and both selections
        /// shifted.
        /// </summary>
        private class Reflower
        {
            private readonly TextLine _textLine;
            private readonly TextLine _nextLine;
            private readonly TextBlock _ghost;
            /// <summary>
            /// Position after the last collected space and the run holding it; the cut point once
            /// collection stops.
            /// </summary>
            private int _lastSpaceIndex;
            private Run _lastSpaceRun;
            private bool _stop;
            private int _index;
            private readonly int _runCount;
            /// <summary>
            /// Characters appended to the line, used to shift the selection indices.
            /// </summary>
            private int _amountMovedFromNextLineToTextLine;

            public Reflower(TextLine textLine, TextLine nextLine)
            {
                _textLine = textLine;
                _nextLine = nextLine;
                _ghost = new TextBlock();
                _lastSpaceRun = _nextLine._output.Inlines.ElementAt(0) as Run;
                _runCount = _nextLine._output.Inlines.Count;
            }

            private double EmptyWidthAtEnd
            {
                get { return _textLine.EmptyWidthAtEnd; }
            }

            internal bool Reflow()
            {
                PopulateMeasurementGhost();
                ApplyAutomaticSpacingToMeasurementGhost();
                MoveRunsFromMeasurementGhostToRealLine();
                UpdateSelectionEnd();
                return _stop;
            }

            /// <summary>
            /// Only a line with a non-empty selection is adjusted. If no more text moved than the
            /// next line's selection end, this line's selection runs to its new end and the next
            /// line's end moves left by the moved amount: 4 moved with an end of 10 gives 6.
            /// Otherwise this line's end grows by the moved amount and the next line's end becomes
            /// 0.
            /// </summary>
            private void UpdateSelectionEnd()
            {
                if (_textLine.SelectionStartIndex == _textLine.SelectionEndIndex)
                {
                    return;
                }

                int rangeStart = _nextLine.SelectionEndIndex;
                if (_amountMovedFromNextLineToTextLine <= rangeStart)
                {
                    _textLine.SelectionEndIndex = _textLine.Runs.Sum(r => r.Text.Length);
                    _nextLine.SelectionEndIndex = _nextLine.SelectionEndIndex - _amountMovedFromNextLineToTextLine;
                }
                else
                {//Selection includes part of newly reflowed text and part of text previously at the end of the line
                    _textLine.SelectionEndIndex = _textLine.SelectionEndIndex + _amountMovedFromNextLineToTextLine;
                    _nextLine.SelectionEndIndex = 0;
                }
            }

            /// <summary>
            /// Puts a space in front of the moved text unless the line was cut inside a long word,
            /// matching CheckTextOverflow, which drops the space at a wrap point; a trailing space
            /// is dropped so the line does not end in one.
            /// </summary>
            private void ApplyAutomaticSpacingToMeasurementGhost()
            {
                int ghostLen = _ghost.Inlines.Count;
                if (_ghost.Inlines.Count > 0)
                {
                    Run run1 = _ghost.Inlines.ElementAt(0) as Run;
                    if (_textLine.EndType != TextLineEndType.LongWordOverflow)
                    {
                        run1.Text = " " + run1.Text;
                    }

                    Run run2 = _ghost.Inlines.ElementAt(ghostLen - 1) as Run;
                    if (run2.Text.Length > 0)
                    {
                        if (run2.Text[run2.Text.Length - 1].Equals(' '))
                        {
                            run2.Text = run2.Text.Substring(0, run2.Text.Length - 1);
                        }
                    }
                }
            }

            /// <summary>
            /// Empty runs are discarded; the moved-character count includes the leading space added
            /// above.
            /// </summary>
            private void MoveRunsFromMeasurementGhostToRealLine()
            {
                while (_ghost.Inlines.Count > 0)
                {
                    var item = _ghost.Inlines.ElementAt(0) as Run;
                    _ghost.Inlines.RemoveAt(0);
                    if (item != null && !string.IsNullOrEmpty(item.Text))
                    {
                        _textLine._output.Inlines.Add(item);
                        _amountMovedFromNextLineToTextLine += item.Text.Length;
                    }
                }
            }

            /// <summary>
            /// The run leaves the next line first; any part that does not fit is reinserted at its
            /// front, and _index stays put because the following run has moved into this position.
            /// </summary>
            private void TryMoveRunToGhost(Run run)
            {
                _nextLine._output.Inlines.RemoveAt(_index);
                bool hasSpace = run.Text.Contains(" ");
                if (hasSpace)
                {
                    TryMoveWordsToGhost(run);
                    return;
                }
                TryMoveRunWithNoSpacesToGhost(run);
            }

            /// <summary>
            /// True once the collected text is at least as wide as the free space.
            /// </summary>
            private bool MeasurementGhostOverlapsFreeSpace
            {
                get
                {
                    return MeasurementUtils.GetTextBlockWidth(_ghost) >= EmptyWidthAtEnd;
                }
            }

            /// <summary>
            /// Copies words with their trailing space one at a time into an empty clone of the run:
            /// for "one two three", "one " and "two " are tried, then "three" without a space. A
            /// word that does not fit is taken back, the rest of the run is reinserted at the front
            /// of the next line and collection stops; if all fits, the original run stays removed
            /// and the clone holds its text.
            /// </summary>
            private void TryMoveWordsToGhost(Run run)
            {
                int spaceIndex = run.Text.IndexOf(' ');
                Run ghostRun = TextElementUtils.CloneRun(run);
                ghostRun.Text = "";
                _ghost.Inlines.Add(ghostRun);
                while (spaceIndex != -1)
                {
                    string save = ghostRun.Text;
                    string saveRun1 = run.Text;

                    ghostRun.Text = ghostRun.Text + run.Text.Substring(0, spaceIndex + 1);
                    run.Text = run.Text.Substring(spaceIndex + 1);

                    if (MeasurementGhostOverlapsFreeSpace)
                    {
                        _stop = true;
                        ghostRun.Text = save;
                        run.Text = saveRun1;
                        _nextLine._output.Inlines.Insert(0, run);
                        return;
                    }

                    _lastSpaceIndex = ghostRun.Text.LastIndexOf(' ') + 1;
                    _lastSpaceRun = ghostRun;
                    spaceIndex = run.Text.IndexOf(' ');
                    if (spaceIndex == -1)
                    {
                        save = ghostRun.Text;
                        saveRun1 = run.Text;
                        ghostRun.Text = ghostRun.Text + run.Text;
                        if (MeasurementGhostOverlapsFreeSpace)
                        {
                            _stop = true;
                            ghostRun.Text = save;
                            run.Text = saveRun1;
                            _nextLine._output.Inlines.Insert(0, run);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// A run without spaces moves only as a whole.
            /// </summary>
            private void TryMoveRunWithNoSpacesToGhost(Run run)
            {
                _ghost.Inlines.Add(run);

                if (_lastSpaceRun == null)
                {
                    _lastSpaceRun = run;
                }
                if (MeasurementGhostOverlapsFreeSpace)
                {
                    _stop = true;
                    _ghost.Inlines.Remove(run);
                    _nextLine._output.Inlines.Insert(0, run);
                    return;
                }

                if (_lastSpaceRun == null)
                {
                    _lastSpaceRun = run;
                }
            }

            /// <summary>
            /// Offers the next line's runs in order; _index advances only past non-Run inlines,
            /// since each moved run is removed from that position. When collection stops, runs
            /// after the last space run go back to the front of the next line, inserted in reverse
            /// so their order is kept, and the text after the last space is split off in front of
            /// them so the line ends at that space.
            /// </summary>
            private void PopulateMeasurementGhost()
            {
                for (int i = 0; i < _runCount; i++)
                {
                    object item = _nextLine._output.Inlines.ElementAt(_index);
                    var run = item as Run;
                    if (run != null)
                    {
                        TryMoveRunToGhost(run);
                    }
                    else
                    {
                        _index++;
                    }

                    if (_stop || _index >= _runCount)
                    {
                        break;
                    }
                }

                if (_stop && _lastSpaceIndex != -1 && _lastSpaceRun != null && _ghost.Inlines.Contains(_lastSpaceRun))
                {
                    int spaceRunIndex = _ghost.Inlines.IndexOf(_lastSpaceRun);
                    for (int j = _ghost.Inlines.Count - 1; j > spaceRunIndex; j--)
                    {
                        var r = _ghost.Inlines.ElementAt(j) as Run;
                        if (r != null)
                        {
                            _ghost.Inlines.Remove(r);
                            _nextLine._output.Inlines.Insert(0, r);
                        }
                    }

                    var run = _ghost.Inlines.ElementAt(spaceRunIndex) as Run;
                    Run newRun = TextElementUtils.CloneRun(run);
                    newRun.Text = run.Text.Substring(_lastSpaceIndex);
                    run.Text = run.Text.Substring(0, _lastSpaceIndex);

                    _nextLine._output.Inlines.Insert(0, newRun);
                }
            }
        }

        /// <summary>
        /// Pulls text back into a line with free space, word by word through Reflower, or character
        /// by character when the line was cut inside a long word.
        /// </summary>
        private class UnderflowReflower
        {
            private readonly TextLine _textLine;
            private readonly TextLine _nextLine;

            public UnderflowReflower(TextLine textLine, TextLine nextLine)
            {
                _textLine = textLine;
                _nextLine = nextLine;
            }

            private double EmptyWidthAtEnd
            {
                get { return _textLine.EmptyWidthAtEnd; }
            }

            /// <summary>
            /// Returns true without change when nothing is free or the next line is empty. After a
            /// word reflow both caches are marked dirty and the next line's caret moves left by the
            /// number of characters taken: caret 10 with 4 taken becomes 6. If more was taken than
            /// the caret's index, the caret is left as it is.
            /// </summary>
            internal bool CheckTextUnderflowAndReflow()
            {
                if (EmptyWidthAtEnd <= 0)
                {
                    return true;
                }
                if (_nextLine._output.Inlines.Count == 0)
                {
                    return true;
                }
                if (_textLine.EndType == TextLineEndType.LongWordOverflow)
                {
                    return ManageLongTextUnderflow();
                }

                int originalNextLineTextLength = _nextLine._output.Text.Length;
                bool stopped = new Reflower(_textLine, _nextLine).Reflow();

                _textLine.UpdateExtraFormats();
                _textLine._dirtyRunIndex = 0;
                _nextLine._dirtyRunIndex = 0;

                int newNextLineTextLength = _nextLine._output.Text.Length;
                if (originalNextLineTextLength - newNextLineTextLength > _nextLine.CaretIndex)
                {
                    return stopped;
                }
                _nextLine.CaretIndex = Math.Max(0, _nextLine.CaretIndex - (originalNextLineTextLength - newNextLineTextLength));
                return stopped;
            }

            /// <summary>
            /// Grows a clone of each front run one character at a time. A prefix ending in a space
            /// stops the move there, leaving that space on neither line, and switches the line to a
            /// word-break end; a prefix wider than the free space stops one character earlier.
            /// Example: "abc def" with room to spare stops at "abc ", moving "abc" and leaving
            /// "def". Runs taken whole are removed from the next line.
            /// </summary>
            private bool MoveRunsFromStartOfNextLineToMeasurementGhost(TextBlock ghost)
            {
                bool stopped = false;

                int count = _nextLine._output.Inlines.Count;
                for (int i = 0; i < count; i++)
                {
                    var currentRun = _nextLine._output.Inlines.ElementAt(0) as Run;
                    if (currentRun != null)
                    {
                        var adjustment = TextElementUtils.CloneRun(currentRun);
                        if (adjustment.Text.Length > 0)
                        {
                            ghost.Inlines.Add(adjustment);
                            for (int j = 0; j <= currentRun.Text.Length; j++)
                            {
                                adjustment.Text = currentRun.Text.Substring(0, j);

                                double cumulativeWidth = MeasurementUtils.GetTextBlockWidth(ghost);
                                if (adjustment.Text.EndsWith(" "))
                                {
                                    adjustment.Text = currentRun.Text.Substring(0, j - 1);
                                    currentRun.Text = currentRun.Text.Substring(j);
                                    _textLine.EndType = TextLineEndType.WrappingAtWordBreak;
                                    stopped = true;
                                    break;
                                }
                                else if (cumulativeWidth > EmptyWidthAtEnd)
                                {
                                    adjustment.Text = currentRun.Text.Substring(0, j - 1);
                                    currentRun.Text = currentRun.Text.Substring(j - 1);
                                    stopped = true;
                                    break;
                                }
                            }
                        }
                        if (stopped)
                        {
                            break;
                        }

                        _nextLine._output.Inlines.Remove(currentRun);
                    }
                }
                return stopped;
            }

            /// <summary>
            /// If the move reached a space, the line now ends at a word break, so the ordinary word
            /// reflow is tried on what remains.
            /// </summary>
            private bool ManageLongTextUnderflow()
            {
                var ghost = new TextBlock();
                bool stopped = MoveRunsFromStartOfNextLineToMeasurementGhost(ghost);
                MoveRunsFromMeasurementGhostToRealLine(ghost);

                _textLine._dirtyRunIndex = 0;

                if (_textLine.EndType == TextLineEndType.WrappingAtWordBreak)
                {
                    return CheckTextUnderflowAndReflow();
                }

                return stopped;
            }

            private void MoveRunsFromMeasurementGhostToRealLine(TextBlock ghost)
            {
                int count = ghost.Inlines.Count;
                for (int i = 0; i < count; i++)
                {
                    object item = ghost.Inlines.ElementAt(0);
                    ghost.Inlines.RemoveAt(0);
                    var run = item as Run;
                    if (run != null)
                    {
                        _textLine._output.Inlines.Add(run);
                    }
                }
            }
        }

        /// <summary>
        /// Per-run cache entry: Position is the cumulative pixel width at the run's end and
        /// InclusiveIndex the cumulative character count at its end, images counting one. Example:
        /// runs "ab" and "cde" give indices 2 and 5, and the second run starts at 5 - 3 = 2.
        /// </summary>
        private class RunCacheInfo
        {
            private double _position;
            private int _inclusiveIndex;

            public RunCacheInfo(double position, int inclusiveIndex)
            {
                _position = position;
                _inclusiveIndex = inclusiveIndex;
            }

            public double Position
            {
                get { return _position; }
            }

            public int InclusiveIndex
            {
                get { return _inclusiveIndex; }
            }
        }
    }
}

/*
 * Presents a list of child block editors (IContainerEditor items) as one document, with each item
 * forwarding its events here through handlers that AddItem and InsertItem attach and RemoveAt
 * detaches. When the caret runs off the edge of one item, the matching handler moves the caret and
 * focus into the nearest neighbour that has a SingleBlockEditor, or raises this control's own
 * overflow event when there is none. A selection across items is kept as two item indices, an
 * anchor and a moving end; UpdateSelection, ClearInvalidSelection and FillMissingSelection keep
 * each item's own selection in line with that range, and deletion, copying and formatting all act
 * on the items inside it. The Current* format properties mirror the focused item and raise
 * TextFormatChanged, while derived classes supply hit testing, index lookup and the merge step
 * that follows a multi-item deletion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mindscape.SilverlightElements.Internal
{
    /// <summary>
    /// Abstract base for editors made of stacked items; a derived class creates and orders the
    /// items and implements FindElementAtPoint, FindIndexOfEditor, FindIndexOfElement and
    /// ForceOverflowWithBackspace.
    /// </summary>
    public abstract class MultipleBlockEditor : Control, IRichTextEditor, IRichTextFormattable, INotifyPropertyChanged
    {
        /// <summary>
        /// Items in document order; every item here has this control's handlers attached, so add
        /// and remove items only through AddItem, InsertItem and RemoveAt.
        /// </summary>
        private List<IContainerEditor> _items = new List<IContainerEditor>();
        private FontWeight _currentFontWeight;
        private FontFamily _currentFontFamily;
        private double _currentFontSize;
        private FontStyle _currentFontStyle;
        private TextDecorationCollection _currentTextDecorations;
        private Brush _currentForeground;
        private Brush _currentBackground;
        private string _currentHyperlink;
        private HorizontalAlignment _currentTextAlignment;
        /// <summary>
        /// Set only by Item_Focused from the item that raised Focused, and stays null until an item
        /// has been focused.
        /// </summary>
        private IContainerEditor _focusedItem;

        /// <summary>
        /// Index of the item holding the moving end of the selection; it may be below, equal to or
        /// above _selectionStartIndex, and when the two are equal the selection lies within one
        /// item.
        /// </summary>
        private int _selectionEndIndex;
        /// <summary>
        /// Index of the item where the selection was anchored; it changes only when a selection is
        /// started, collapsed or reset.
        /// </summary>
        private int _selectionStartIndex;

        /// <summary>
        /// Setting a different value pushes it to every item, not just the selected ones; the
        /// getter returns the last value set here, not the focused editor's alignment.
        /// </summary>
        public HorizontalAlignment TextAlignment
        {
            get { return _currentTextAlignment; }
            set
            {
                if (_currentTextAlignment != value)
                {
                    _currentTextAlignment = value;

                    foreach (IContainerEditor item in _items)
                    {
                        item.TextAlignment = value;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the editor for a new block but does not insert it; index receives where the
        /// caller should insert it. For a SingleBlockEditor sender the editor is split at the caret
        /// and index is the slot after it (sender at 2 gives 3). For a RichTextListEditor its last
        /// editor is split and index stays EditorCount - 1. Any other sender gets a new empty
        /// SingleBlockEditor.
        /// </summary>
        internal SingleBlockEditor CreateRichTextEditor(object sender, out int index)
        {
            index = EditorCount - 1;
            SingleBlockEditor addedEditor = sender as SingleBlockEditor;
            SingleBlockEditor newEditor = null;
            if (addedEditor != null)
            {
                index = FindIndexOfEditor(addedEditor) + 1;
                newEditor = addedEditor.PartitionAtCaret();
            }
            else
            {
                RichTextListEditor editor = sender as RichTextListEditor;
                if (editor != null)
                {
                    newEditor = editor.GetLastEditor().PartitionAtCaret();
                }
                else
                {
                    newEditor = new SingleBlockEditor();
                }
            }

            return newEditor;
        }

        /// <summary>
        /// Left arrow ran off the start of an item: the caret goes to the end of the closest
        /// earlier item that has an editor; if there is none, OverflowedGoingLeft is raised so an
        /// enclosing container can take the caret.
        /// </summary>
        private void Item_OverflowedGoingLeft(object sender, RoutedEventArgs e)
        {
            IContainerEditor editorSender = sender as IContainerEditor;
            if (editorSender != null)
            {
                int index = _items.IndexOf(editorSender);
                int previousIndex;
                SingleBlockEditor previousEditor = FindPreviousEditor(index, out previousIndex);
                if (previousEditor != null)
                {
                    previousEditor.PutCaretAtEnd();
                    EnsureEditorFocus(previousEditor);

                    // Done after the caret move so that, with Shift held, the selection end ends
                    // up at the caret's new place.
                    UpdatePreviousSelection(previousEditor, previousIndex);
                }
                else
                {
                    SafeExecute(OverflowedGoingLeft);
                }
            }
        }

        /// <summary>
        /// Right arrow ran off the end of an item: the caret goes to the start of the closest later
        /// item that has an editor, or OverflowedGoingRight is raised when none exists.
        /// </summary>
        private void Item_OverflowedGoingRight(object sender, RoutedEventArgs e)
        {
            IContainerEditor editorSender = sender as IContainerEditor;
            if (editorSender != null)
            {
                int index = _items.IndexOf(editorSender);
                int nextIndex;
                SingleBlockEditor nextEditor = FindNextEditor(index, out nextIndex);
                if (nextEditor != null)
                {
                    nextEditor.PutCaretAtStart();
                    EnsureEditorFocus(nextEditor);

                    UpdateNextSelection(nextEditor, nextIndex);
                }
                else
                {
                    SafeExecute(OverflowedGoingRight);
                }
            }
        }

        /// <summary>
        /// Up arrow left the top line of an item; the caret x positions from the args are passed on
        /// so the caret keeps its column on the bottom line of the earlier item, and the same args
        /// go out with OverflowedGoingUp when there is no earlier editor.
        /// </summary>
        private void Item_OverflowedGoingUp(object sender, CaretOverflowEventArgs e)
        {
            IContainerEditor editorSender = sender as IContainerEditor;
            if (editorSender != null)
            {
                int index = _items.IndexOf(editorSender);
                int previousIndex;
                SingleBlockEditor previousEditor = FindPreviousEditor(index, out previousIndex);
                if (previousEditor != null)
                {
                    previousEditor.PutCaretOnBottomLine(e.CaretXPosition, e.LargestCaretXPosition);
                    EnsureEditorFocus(previousEditor);

                    UpdatePreviousSelection(previousEditor, previousIndex);
                }
                else
                {
                    SafeExecute(OverflowedGoingUp, e);
                }
            }
        }

        /// <summary>
        /// Down arrow left the bottom line of an item; the caret keeps its column on the top line
        /// of the next item, or the args are forwarded through OverflowedGoingDown.
        /// </summary>
        private void Item_OverflowedGoingDown(object sender, CaretOverflowEventArgs e)
        {
            IContainerEditor editorSender = sender as IContainerEditor;
            if (editorSender != null)
            {
                int index = _items.IndexOf(editorSender);
                int nextIndex;
                SingleBlockEditor nextEditor = FindNextEditor(index, out nextIndex);
                if (nextEditor != null)
                {
                    nextEditor.PutCaretOnTopLine(e.CaretXPosition, e.LargestCaretXPosition);
                    EnsureEditorFocus(nextEditor);

                    UpdateNextSelection(nextEditor, nextIndex);
                }
                else
                {
                    SafeExecute(OverflowedGoingDown, e);
                }
            }
        }

        /// <summary>
        /// Only acts while Shift is held. The range first moves to the earlier item, which is
        /// selected to its end; if the range still runs downward (anchor 0, end now 1 after leaving
        /// item 2) that item is shrinking and becomes fully selected, and finally its selection end
        /// is moved to the caret.
        /// </summary>
        private void UpdatePreviousSelection(SingleBlockEditor previousEditor, int previousIndex)
        {
            if (previousEditor.IsHoldingShift)
            {
                UpdateSelection(previousIndex);
                _items[previousIndex].PutSelectionEndAtEnd();
                if (SelectionStartIndex < SelectionEndIndex)
                {
                    _items[previousIndex].PutSelectionStartAtStart();
                }

                previousEditor.PutSelectionEndAtCaret();
            }
        }

        /// <summary>
        /// Mirror of UpdatePreviousSelection for moving forward: the next item is selected from its
        /// start, fully selected when the range runs upward, and its end then follows the caret.
        /// </summary>
        private void UpdateNextSelection(SingleBlockEditor nextEditor, int nextIndex)
        {
            if (nextEditor.IsHoldingShift)
            {
                UpdateSelection(nextIndex);
                _items[nextIndex].PutSelectionEndAtStart();
                if (SelectionStartIndex > SelectionEndIndex)
                {
                    _items[nextIndex].PutSelectionStartAtEnd();
                }

                nextEditor.PutSelectionEndAtCaret();
            }
        }

        /// <summary>
        /// The overflow events below are raised only when no item in this control can take the
        /// caret, so an outer editor can carry it further.
        /// </summary>
        public event RoutedEventHandler OverflowedGoingLeft;

        public event RoutedEventHandler OverflowedGoingRight;

        public event EventHandler<CaretOverflowEventArgs> OverflowedGoingDown;

        public event EventHandler<CaretOverflowEventArgs> OverflowedGoingUp;

        public event RoutedEventHandler OverflowedWithBackspace;

        public event RoutedEventHandler OverflowedWithDelete;

        /// <summary>
        /// Gives derived classes a way to raise the backspace overflow, for instance when there is
        /// no earlier block to merge into.
        /// </summary>
        protected void OnOverflowedWithBackspace()
        {
            SafeExecute(OverflowedWithBackspace);
        }

        protected void OnOverflowedWithDelete()
        {
            SafeExecute(OverflowedWithDelete);
        }

        /// <summary>
        /// The SafeExecute overloads raise an event with this control as sender; the delegate
        /// arrives as a parameter, so the null check and the call always use the same instance.
        /// </summary>
        private void SafeExecute(RoutedEventHandler eventHandler)
        {
            SafeExecute(eventHandler, new RoutedEventArgs());
        }

        private void SafeExecute(RoutedEventHandler eventHandler, RoutedEventArgs e)
        {
            SafeExecute(eventHandler, this, e);
        }

        private void SafeExecute(RoutedEventHandler eventHandler, object sender, RoutedEventArgs e)
        {
            if (eventHandler != null)
            {
                eventHandler(sender, e);
            }
        }

        private void SafeExecute<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Focus is not set at once but on a later dispatcher pass, so the current input event
        /// finishes first; FocusEditor then queues one more Focus call for a further pass.
        /// </summary>
        protected void EnsureEditorFocus(SingleBlockEditor editor)
        {
            Dispatcher.BeginInvoke(new Action<SingleBlockEditor>(FocusEditor), editor);
        }

        private void FocusEditor(SingleBlockEditor editor)
        {
            editor.Focus();
            Dispatcher.BeginInvoke(new Action<SingleBlockEditor>(JustFocusEditor), editor);
        }

        private void JustFocusEditor(SingleBlockEditor editor)
        {
            editor.Focus();
        }

        public IContainerEditor FocusedItem
        {
            get { return _focusedItem; }
        }

        /// <summary>
        /// Handlers are attached before the item joins the list; once the list holds more than
        /// three items RichTextEditor.AlertLicenceExceeded(false) is called on every later add, and
        /// the item is still added.
        /// </summary>
        protected void AddItem(IContainerEditor item)
        {
            AddEventHandlers(item);

            _items.Add(item);

            if (_items.Count > 3)
            {
                RichTextEditor.AlertLicenceExceeded(false);
            }
        }

        /// <summary>
        /// Joins the selected text of every item from the lower to the higher selection index, with
        /// a carriage return between items, so items 0 to 2 holding "a", "b" and "c" give
        /// "a\rb\rc". Both indices are used unclamped, so they must be valid item indices.
        /// </summary>
        public string SelectedText
        {
            get
            {
                string result = "";

                int startIndex = Math.Min(_selectionStartIndex, _selectionEndIndex);
                int endIndex = Math.Max(_selectionStartIndex, _selectionEndIndex);
                for (int i = startIndex; i <= endIndex; i++)
                {
                    result += _items[i].SelectedText;
                    if (i != endIndex)
                    {
                        result += "\r";
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Called by DeleteSelection with the last item of a multi-item selection after its
        /// selected text is gone; what happens to that item is up to the derived class.
        /// </summary>
        protected abstract void ForceOverflowWithBackspace(object element);

        /// <summary>
        /// An index beyond the end appends, so inserting at 10 into 4 items puts the item at
        /// position 4; the same more-than-three-items alert as AddItem applies.
        /// </summary>
        protected void InsertItem(int index, IContainerEditor item)
        {
            AddEventHandlers(item);

            _items.Insert(Math.Min(_items.Count, index), item);

            if (_items.Count > 3)
            {
                RichTextEditor.AlertLicenceExceeded(false);
            }
        }

        /// <summary>
        /// Detaches this control's handlers before removing the item, so a removed item no longer
        /// drives selection, focus or formatting here.
        /// </summary>
        protected void RemoveAt(int index)
        {
            var item = _items[index];
            RemoveEventHandlers(item);
            _items.RemoveAt(index);
        }

        /// <summary>
        /// Must stay in step with RemoveEventHandlers; an event wired here but not unwired there
        /// keeps a removed item calling into this control.
        /// </summary>
        private void AddEventHandlers(IContainerEditor item)
        {
            item.TextFormatChanged += Item_TextFormatChanged;
            item.SelectionDragStarted += Item_SelectionDragStarted;
            item.SelectionDragOverflowUp += Item_SelectionDragOverflowUp;
            item.SelectionDragOverflowDown += Item_SelectionDragOverflowDown;
            item.TextDeselected += Item_TextDeselected;
            item.KeyPressed += Item_KeyPressed;
            item.SelectedTextDeleted += Item_SelectedTextDeleted;
            item.TextCopied += Item_TextCopied;

            item.OverflowedGoingDown += Item_OverflowedGoingDown;
            item.OverflowedGoingUp += Item_OverflowedGoingUp;
            item.OverflowedGoingLeft += Item_OverflowedGoingLeft;
            item.OverflowedGoingRight += Item_OverflowedGoingRight;
            item.Focused += Item_Focused;
        }

        private void RemoveEventHandlers(IContainerEditor item)
        {
            item.TextFormatChanged -= Item_TextFormatChanged;
            item.SelectionDragStarted -= Item_SelectionDragStarted;
            item.SelectionDragOverflowUp -= Item_SelectionDragOverflowUp;
            item.SelectionDragOverflowDown -= Item_SelectionDragOverflowDown;
            item.TextDeselected -= Item_TextDeselected;
            item.KeyPressed -= Item_KeyPressed;
            item.SelectedTextDeleted -= Item_SelectedTextDeleted;
            item.TextCopied -= Item_TextCopied;

            item.OverflowedGoingDown -= Item_OverflowedGoingDown;
            item.OverflowedGoingUp -= Item_OverflowedGoingUp;
            item.OverflowedGoingLeft -= Item_OverflowedGoingLeft;
            item.OverflowedGoingRight -= Item_OverflowedGoingRight;
            item.Focused -= Item_Focused;
        }

        public event RoutedEventHandler TextCopied;

        /// <summary>
        /// An item's copy request copies the whole multi-item SelectedText, not just that item's
        /// part, and then raises TextCopied.
        /// </summary>
        private void Item_TextCopied(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(SelectedText);
            SafeExecute(TextCopied);
        }

        public event RoutedEventHandler Focused;
        
        /// <summary>
        /// Records the sender as the focused item before anything else, because UpdateFormatValues
        /// and FocusedEditor read _focusedItem; a sender that is not an IContainerEditor leaves it
        /// null.
        /// </summary>
        private void Item_Focused(object sender, RoutedEventArgs e)
        {
            _focusedItem = sender as IContainerEditor;

            SafeExecute(Focused, e);
            UpdateFormatValues();

            ItemFocusedCore();
        }
        
        /// <summary>
        /// Copies each format value from the focused item; every Current* setter raises
        /// TextFormatChanged on its own, so one focus change may raise several events, and
        /// CurrentHyperlink and CurrentTextAlignment raise one every time.
        /// </summary>
        private void UpdateFormatValues()
        {
            CurrentFontWeight = _focusedItem.CurrentFontWeight;
            CurrentFontFamily = _focusedItem.CurrentFontFamily;
            CurrentFontSize = _focusedItem.CurrentFontSize;
            CurrentFontStyle = _focusedItem.CurrentFontStyle;
            CurrentForeground = _focusedItem.CurrentForeground;
            CurrentHyperlink = _focusedItem.CurrentHyperlink;
            CurrentBackground = _focusedItem.CurrentBackground;
            CurrentTextDecorations = _focusedItem.CurrentTextDecorations;

            SingleBlockEditor focusedEditor = FocusedEditor;
            if (focusedEditor != null)
            {
                CurrentTextAlignment = focusedEditor.TextAlignment;
            }
        }

        /// <summary>
        /// Hook for derived classes, run after the focus event and the format refresh.
        /// </summary>
        protected virtual void ItemFocusedCore()
        {
        }

        public event EventHandler<SelectedTextDeletedEventArgs> SelectedTextDeleted;
        
        /// <summary>
        /// The item's args are marked handled only when the selection spans more than one item, and
        /// left as they were otherwise; this control then raises its own event with new args for
        /// the same editor and deletes the whole range.
        /// </summary>
        private void Item_SelectedTextDeleted(object sender, SelectedTextDeletedEventArgs e)
        {
            if (_selectionStartIndex != _selectionEndIndex)
            {
                e.Handled = true;
            }

            SafeExecute(SelectedTextDeleted, new SelectedTextDeletedEventArgs(e.Editor));

            DeleteSelection(e.Editor);
        }

        /// <summary>
        /// After the range is removed, focus is queued back to the editor the deletion came from,
        /// if there is one.
        /// </summary>
        private void DeleteSelection(SingleBlockEditor editor)
        {
            bool ensureFocus = true;
            DeleteSelection();

            if (editor != null)
            {
                if (ensureFocus)
                {
                    EnsureEditorFocus(editor);
                }
            }
        }

        /// <summary>
        /// Deletes the selection across items: with anchor 1 and end 4 the wholly selected items 3
        /// then 2 are removed, back to front so that lower indices stay valid; the selected parts
        /// of items 1 and 4 are cleared; and item 4 is handed to ForceOverflowWithBackspace.
        /// firstItem and lastItem are taken before any removal, so they still refer to the right
        /// items.
        /// </summary>
        public void DeleteSelection()
        {
            if (_items.Count > 0)
            {
                int startIndex = Math.Max(0, Math.Min(_selectionEndIndex, _selectionStartIndex));
                int endIndex = Math.Min(_items.Count - 1, Math.Max(_selectionEndIndex, _selectionStartIndex));
                IContainerEditor firstItem = _items[startIndex];
                IContainerEditor lastItem = _items[endIndex];

                int firstToDelete = Math.Max(0, Math.Min(_selectionEndIndex, _selectionStartIndex) + 1);
                int lastToDelete = Math.Min(_items.Count - 1, Math.Max(_selectionEndIndex, _selectionStartIndex) - 1);
                for (int i = lastToDelete; i >= firstToDelete; i--)
                {
                    RemoveAt(i);
                }

                firstItem.DeleteSelection();
                if (firstItem != lastItem)
                {
                    lastItem.DeleteSelection();
                    ForceOverflowWithBackspace(lastItem);
                }

                // The old indices may now exceed the shrunken list; DeselectAll clamps them before
                // resetting both to 0, and Items listeners are then told the list changed.
                DeselectAll();
                NotifyItemsChanged();
            }
        }

        protected void NotifyItemsChanged()
        {
            OnPropertyChanged("Items");
        }

        public event KeyEventHandler KeyPressed;

        /// <summary>
        /// Outside KeyPressed listeners see the key first and can stop the handling below by
        /// setting Handled. Home and End are marked handled here even when Ctrl is not down and the
        /// helper does nothing.
        /// </summary>
        private void Item_KeyPressed(object sender, KeyEventArgs e)
        {
            OnKeyPressed(e);
            if (!e.Handled)
            {
                switch (e.Key)
                {
                    case Key.Home:
                        HandleHomeKeyDown();
                        e.Handled = true;
                        break;
                    case Key.End:
                        HandleEndKeyDown();
                        e.Handled = true;
                        break;
                    case Key.A:
                        {
                            // Ctrl state is read from the last editor; the range is set to run
                            // forward over all items, so SelectAll selects each item whole rather
                            // than in reverse.
                            SingleBlockEditor editor = GetLastEditor();
                            if (editor != null && editor.IsHoldingCtrl)
                            {
                                EnsureEditorFocus(editor);
                                editor.PutCaretAtEnd();
                                SelectionStartIndex = 0;
                                SelectionEndIndex = _items.Count - 1;
                                SelectAll();
                                e.Handled = true;
                            }
                        }
                        break;
                }
            }
        }

        private void OnKeyPressed(KeyEventArgs e)
        {
            if (KeyPressed != null)
            {
                KeyPressed(this, e);
            }
        }

        /// <summary>
        /// Ctrl+End moves the caret to the end of the document, and with Shift also held the
        /// selection is extended to there. Assumes at least one item has an editor, since
        /// GetLastEditor may return null.
        /// </summary>
        private void HandleEndKeyDown()
        {
            SingleBlockEditor lastEditor = GetLastEditor();
            if (lastEditor.IsHoldingCtrl)
            {
                lastEditor.PutCaretAtEnd();
                EnsureEditorFocus(lastEditor);

                if (lastEditor.IsHoldingShift)
                {
                    PutSelectionEndAtEnd();
                }
            }
        }

        /// <summary>
        /// Ctrl+Home counterpart of HandleEndKeyDown, using the first editor and extending the
        /// selection to the document start when Shift is held.
        /// </summary>
        private void HandleHomeKeyDown()
        {
            SingleBlockEditor firstEditor = GetFirstEditor();
            if (firstEditor.IsHoldingCtrl)
            {
                firstEditor.PutCaretAtStart();
                EnsureEditorFocus(firstEditor);

                if (firstEditor.IsHoldingShift)
                {
                    PutSelectionEndAtStart();
                }
            }
        }

        /// <summary>
        /// A new read-only wrapper on each call; the items cannot be changed through it.
        /// </summary>
        public ReadOnlyCollection<IContainerEditor> Items
        {
            get { return _items.AsReadOnly(); }
        }

        public event RoutedEventHandler TextDeselected;

        /// <summary>
        /// Raised by an item losing its selection; the other items that were in the old range are
        /// cleared and the range collapses onto the sender's index, or onto -1 when the sender is
        /// not in the list.
        /// </summary>
        private void Item_TextDeselected(object sender, RoutedEventArgs e)
        {
            SafeExecute(TextDeselected, e);

            // Deselect text in other items (this occurs when the user is holding down the shift button)
            int startIndex = Math.Max(0, Math.Min(SelectionStartIndex, SelectionEndIndex));
            int endIndex = Math.Min(_items.Count - 1, Math.Max(SelectionEndIndex, SelectionStartIndex));
            for (int i = startIndex; i <= endIndex; i++)
            {
                IContainerEditor item = _items[i];
                if (item != sender)
                {
                    item.DeselectAll();
                }
            }

            // Update current selection
            _selectionStartIndex = _items.IndexOf(sender as IContainerEditor);
            _selectionEndIndex = _selectionStartIndex;
        }

        public int SelectionStartIndex
        {
            get { return _selectionStartIndex; }
            internal set { _selectionStartIndex = value; }
        }

        public int SelectionEndIndex
        {
            get { return _selectionEndIndex; }
            internal set { _selectionEndIndex = value; }
        }

        /// <summary>
        /// Keeps the current direction: a backward range (end below anchor) selects each item from
        /// its end back to its start and sets anchor to the last item and end to 0; otherwise each
        /// item is selected whole and the range runs from 0 to the last item.
        /// </summary>
        public void SelectAll()
        {
            bool isReversed = SelectionEndIndex < SelectionStartIndex;

            for (int i = 0; i < Items.Count; i++)
            {
                IContainerEditor item = Items[i];
                if (isReversed)
                {
                    item.PutSelectionStartAtEnd();
                    item.PutSelectionEndAtStart();
                }
                else
                {
                    item.SelectAll();
                }
            }

            if (isReversed)
            {
                SelectionStartIndex = Items.Count - 1;
                SelectionEndIndex = 0;
            }
            else
            {
                SelectionStartIndex = 0;
                SelectionEndIndex = Items.Count - 1;
            }
        }

        /// <summary>
        /// Only items inside the clamped range are cleared, so other items must not still hold a
        /// selection; both indices then reset to 0.
        /// </summary>
        public void DeselectAll()
        {
            int startIndex = Math.Max(0, Math.Min(SelectionStartIndex, SelectionEndIndex));
            int endIndex = Math.Min(Items.Count - 1, Math.Max(SelectionEndIndex, SelectionStartIndex));
            for (int i = startIndex; i <= endIndex; i++)
            {
                IContainerEditor item = Items[i];
                item.DeselectAll();
            }

            SelectionStartIndex = 0;
            SelectionEndIndex = 0;
        }

        /// <summary>
        /// Moves the selection end to the item under the pointer before handing it the mouse
        /// capture, so dragging into it extends the range.
        /// </summary>
        void IRichTextEditor.GiveMouseCapture(MouseEventArgs e)
        {
            Point position = e.GetPosition(this);
            int index;
            IContainerEditor editor = FindElementAtPoint(position, out index);
            UpdateSelection(index);

            editor.GiveMouseCapture(e);
        }

        /// <summary>
        /// Re-anchors the range at item 0: anchor and end both become 0 and UpdateSelection then
        /// extends to the old end. With an old end of 4, item 0 is selected to its end, items 1 to
        /// 3 whole, item 4 collapsed at its start, and the first editor's selection then starts at
        /// its beginning.
        /// </summary>
        public void PutSelectionStartAtStart()
        {
            _selectionStartIndex = 0;
            int index = _selectionEndIndex;
            _selectionEndIndex = 0;
            UpdateSelection(index);
            
            SingleBlockEditor firstEditor = GetFirstEditor();
            firstEditor.PutSelectionStartAtStart();
        }

        /// <summary>
        /// Re-anchors the range at the last item and extends it to the old end, then starts the
        /// last editor's selection at its end.
        /// </summary>
        public void PutSelectionStartAtEnd()
        {
            int index = _selectionEndIndex;
            _selectionStartIndex = Items.Count - 1;
            _selectionEndIndex = Items.Count - 1;
            UpdateSelection(index);

            SingleBlockEditor lastEditor = GetLastEditor();
            lastEditor.PutSelectionStartAtEnd();
        }

        /// <summary>
        /// Extends the range to item 0, then puts that item's selection end at its start.
        /// </summary>
        public void PutSelectionEndAtStart()
        {
            UpdateSelection(0);

            _items[0].PutSelectionEndAtStart();
        }

        /// <summary>
        /// Extends the range to the last item, then puts that item's selection end at its end.
        /// </summary>
        public void PutSelectionEndAtEnd()
        {
            UpdateSelection(Items.Count - 1);

            _items[_items.Count - 1].PutSelectionEndAtEnd();
        }

        public event RoutedEventHandler SelectionDragStarted;

        /// <summary>
        /// With Shift held and a range already spanning several items, a new drag leaves the range
        /// alone so it can be extended; otherwise everything is cleared and the range anchors on
        /// the item where the drag began.
        /// </summary>
        private void Item_SelectionDragStarted(object sender, RoutedEventArgs e)
        {
            var firstEditor = GetFirstEditor();
            if (firstEditor.IsHoldingShift && _selectionEndIndex != _selectionStartIndex)
            {
                return;
            }
            
            SafeExecute(SelectionDragStarted);

            IContainerEditor item = sender as IContainerEditor;
            if (item != null)
            {
                DeselectAll();

                _selectionStartIndex = Items.IndexOf(item);
                _selectionEndIndex = _selectionStartIndex;
            }
        }

        public event MouseEventHandler SelectionDragOverflowDown;

        public event MouseEventHandler SelectionDragOverflowUp;

        /// <summary>
        /// Only the last item's downward overflow is offered to outside SelectionDragOverflowDown
        /// listeners; if none are attached, or another item overflowed, the selection follows the
        /// pointer within this control.
        /// </summary>
        private void Item_SelectionDragOverflowDown(object sender, MouseEventArgs e)
        {
            bool handled = false;
            var item = sender as IContainerEditor;
            if (item == Items[Items.Count - 1])
            {
                handled = OnSelectionDragOverflowDown(e);
            }

            if (!handled)
            {
                Item_SelectionDragOverflow(sender, e);
            }
        }

        /// <summary>
        /// Upward counterpart: only the first item's overflow goes to outside
        /// SelectionDragOverflowUp listeners.
        /// </summary>
        private void Item_SelectionDragOverflowUp(object sender, MouseEventArgs e)
        {
            bool handled = false;
            var item = sender as IContainerEditor;
            if (item == Items[0])
            {
                handled = OnSelectionDragOverflowUp(e);
            }

            if (!handled)
            {
                Item_SelectionDragOverflow(sender, e);
            }
        }

        /// <summary>
        /// Returns true exactly when a listener existed and was called; the listener's own result
        /// is not consulted.
        /// </summary>
        private bool OnSelectionDragOverflowDown(MouseEventArgs e)
        {
            var handler = SelectionDragOverflowDown;
            bool handled = false;
            if (handler != null)
            {
                handled = true;
                handler(this, e);
            }

            return handled;
        }

        private bool OnSelectionDragOverflowUp(MouseEventArgs e)
        {
            var handler = SelectionDragOverflowUp;
            bool handled = false;
            if (handler != null)
            {
                handled = true;
                handler(this, e);
            }

            return handled;
        }

        /// <summary>
        /// Finds the item under the pointer, moves the selection end to it and passes it the mouse
        /// capture so it can go on selecting; a null item still has its index passed to
        /// UpdateSelection.
        /// </summary>
        private void Item_SelectionDragOverflow(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(this);
            int index;
            IContainerEditor editor = FindElementAtPoint(position, out index);
            UpdateSelection(index);

            if (editor != null)
            {
                editor.GiveMouseCapture(e);
            }
        }

        /// <summary>
        /// Derived classes map a point in this control's coordinates to an item and its index.
        /// </summary>
        protected abstract IContainerEditor FindElementAtPoint(Point p, out int index);

        /// <summary>
        /// Moves the range end to a new item and fixes every item's selection to match;
        /// SelectionEndIndex is updated last because the helpers compare old and new ends. With
        /// anchor 1, end 1 and new end 3: item 3 is collapsed at its start, item 1 is selected to
        /// its end, FillMissingSelection selects item 2 whole, and the end becomes 3. Nothing
        /// happens when the end does not change.
        /// </summary>
        protected void UpdateSelection(int newSelectionEndIndex)
        {
            if (newSelectionEndIndex != SelectionEndIndex)
            {
                IContainerEditor itemAtStartIndex = Items[SelectionStartIndex];
                IContainerEditor itemAtEndIndex = Items[Math.Min(SelectionEndIndex, Items.Count - 1)];
                IContainerEditor itemAtNewEndIndex = Items[Math.Min(newSelectionEndIndex, Items.Count - 1)];

                // When the new end equals the anchor, the edge items are left alone and only the
                // clearing below runs; for anchor 2, end 4, new end 2, items 3 and 4 are cleared.
                if (newSelectionEndIndex != SelectionStartIndex)
                {
                    // The new end item is collapsed at the edge facing the anchor, start when
                    // moving forward and end when moving backward, so the caller can extend its
                    // selection to the caret from there.
                    if (newSelectionEndIndex > SelectionStartIndex)
                    {
                        itemAtNewEndIndex.PutSelectionStartAtStart();
                        itemAtNewEndIndex.PutSelectionEndAtStart();
                    }
                    else
                    {
                        itemAtNewEndIndex.PutSelectionStartAtEnd();
                        itemAtNewEndIndex.PutSelectionEndAtEnd();
                    }

                    // When the old end becomes an interior item, forward past a forward range or
                    // backward past a backward one, it is selected to its end.
                    if (SelectionStartIndex <= SelectionEndIndex && SelectionEndIndex < newSelectionEndIndex)
                    {
                        itemAtEndIndex.PutSelectionEndAtEnd();
                    }
                    else if (newSelectionEndIndex < SelectionEndIndex && SelectionEndIndex < SelectionStartIndex)
                    {
                        itemAtEndIndex.PutSelectionEndAtEnd();
                    }

                    // When the range crosses to the other side of the anchor, the anchor item's
                    // selection end is pushed to the edge facing the new end.
                    if (newSelectionEndIndex < SelectionStartIndex)
                    {
                        itemAtStartIndex.PutSelectionEndAtStart();
                    }
                    else if (SelectionEndIndex < SelectionStartIndex && SelectionStartIndex < newSelectionEndIndex)
                    {
                        itemAtStartIndex.PutSelectionEndAtEnd();
                    }
                }

                ClearInvalidSelection(newSelectionEndIndex);

                FillMissingSelection(newSelectionEndIndex);

                SelectionEndIndex = newSelectionEndIndex;
            }
        }

        /// <summary>
        /// Clears items that were in the old range but fall outside the new one, between the old
        /// end and the new end or the anchor, whichever is nearer. With anchor 1, end 4 and new end
        /// 2, items 3 and 4 are cleared; with anchor 3, end 1 and new end 5, items 1 and 2 are
        /// cleared.
        /// </summary>
        private void ClearInvalidSelection(int newSelectionEndIndex)
        {
            int startClearIndex = -1;
            int endClearIndex = -1;
            if (SelectionEndIndex >= SelectionStartIndex && SelectionEndIndex > newSelectionEndIndex)
            {
                endClearIndex = SelectionEndIndex;
                startClearIndex = Math.Max(SelectionStartIndex, newSelectionEndIndex) + 1;
            }
            else if (SelectionEndIndex <= SelectionStartIndex && SelectionEndIndex < newSelectionEndIndex)
            {
                startClearIndex = SelectionEndIndex;
                endClearIndex = Math.Min(SelectionStartIndex, newSelectionEndIndex) - 1;
            }

            if (startClearIndex != -1)
            {
                for (int i = startClearIndex; i <= endClearIndex; i++)
                {
                    IContainerEditor itemToClearSelection = Items[Math.Min(i, Items.Count - 1)];
                    itemToClearSelection.DeselectAll();
                }
            }
        }

        /// <summary>
        /// Fully selects items strictly between the old edge of the range and the new end, moving
        /// away from the anchor. With anchor 1, end 1 and new end 3 only item 2 is filled; with
        /// anchor 3, end 1 and new end 5 the fill starts after the anchor, at item 4. Backward
        /// ranges fill each item from its end to its start.
        /// </summary>
        private void FillMissingSelection(int newSelectionEndIndex)
        {
            int startFillIndex = -1;
            int endFillIndex = -1;
            if (newSelectionEndIndex > SelectionStartIndex && newSelectionEndIndex > SelectionEndIndex)
            {
                endFillIndex = newSelectionEndIndex - 1;
                startFillIndex = Math.Max(SelectionStartIndex + 1, SelectionEndIndex);
            }
            else if (newSelectionEndIndex < SelectionStartIndex && newSelectionEndIndex < SelectionEndIndex)
            {
                startFillIndex = newSelectionEndIndex + 1;
                endFillIndex = Math.Min(SelectionStartIndex - 1, SelectionEndIndex);
            }

            if (startFillIndex != -1)
            {
                for (int i = startFillIndex; i <= endFillIndex; i++)
                {
                    IContainerEditor itemToFillSelection = Items[Math.Min(i, Items.Count - 1)];
                    if (SelectionStartIndex < newSelectionEndIndex)
                    {
                        itemToFillSelection.SelectAll();
                    }
                    else
                    {
                        itemToFillSelection.PutSelectionStartAtEnd();
                        itemToFillSelection.PutSelectionEndAtStart();
                    }
                }
            }
        }

        /// <summary>
        /// The editor inside the focused item that has focus, as reported by that item; null until
        /// some item has been focused.
        /// </summary>
        internal SingleBlockEditor FocusedEditor
        {
            get
            {
                if (_focusedItem != null)
                {
                    return _focusedItem.FocusedEditor;
                }

                return null;
            }
        }

        /// <summary>
        /// Hyperlink edits go only to the focused item, unlike the Apply* methods, which act on
        /// every item in the selected range.
        /// </summary>
        public void RemoveHyperlink()
        {
            if (FocusedItem != null)
            {
                FocusedItem.RemoveHyperlink();
            }
        }

        public void EditHyperlink(string newHyperlink)
        {
            if (FocusedItem != null)
            {
                FocusedItem.EditHyperlink(newHyperlink);
            }
        }

        /// <summary>
        /// Lets one range loop serve every format; the value is passed as object and each *ToItem
        /// method casts it back, so the boxed type must match that cast exactly.
        /// </summary>
        private delegate void ApplyFormattingDelegate(IContainerEditor item, object o);

        /// <summary>
        /// Calls the action for every item from the lower to the higher selection index, clamped to
        /// the list, so a range left beyond a shrunken list still stays in bounds.
        /// </summary>
        private void ApplyFormatting(ApplyFormattingDelegate action, object o)
        {
            int startIndex = Math.Max(0, Math.Min(_selectionStartIndex, _selectionEndIndex));
            int endIndex = Math.Min(_items.Count - 1, Math.Max(_selectionStartIndex, _selectionEndIndex));
            for (int i = startIndex; i <= endIndex; i++)
            {
                action(_items[i], o);
            }
        }

        private void ApplyFontWeightToItem(IContainerEditor item, object fontWeight)
        {
            item.ApplyFontWeight((FontWeight)fontWeight);
        }

        /// <summary>
        /// Each public Apply* method formats the selected items and then records the value in the
        /// matching Current* property, which raises TextFormatChanged if the value changed.
        /// </summary>
        public void ApplyFontWeight(FontWeight fontWeight)
        {
            ApplyFormatting(ApplyFontWeightToItem, fontWeight);

            CurrentFontWeight = fontWeight;
        }

        private void ApplyFontFamilyToItem(IContainerEditor item, object fontFamily)
        {
            item.ApplyFontFamily((FontFamily)fontFamily);
        }

        public void ApplyFontFamily(FontFamily fontFamily)
        {
            ApplyFormatting(ApplyFontFamilyToItem, fontFamily);

            CurrentFontFamily = fontFamily;
        }

        private void ApplyFontSizeToItem(IContainerEditor item, object fontSize)
        {
            item.ApplyFontSize((double)fontSize);
        }

        public void ApplyFontSize(double fontSize)
        {
            ApplyFormatting(ApplyFontSizeToItem, fontSize);

            CurrentFontSize = fontSize;
        }

        private void ApplyFontStyleToItem(IContainerEditor item, object fontStyle)
        {
            item.ApplyFontStyle((FontStyle)fontStyle);
        }

        public void ApplyFontStyle(FontStyle fontStyle)
        {
            ApplyFormatting(ApplyFontStyleToItem, fontStyle);

            CurrentFontStyle = fontStyle;
        }

        private void ApplyTextDecorationsToItem(IContainerEditor item, object textDecorations)
        {
            item.ApplyTextDecorations((TextDecorationCollection)textDecorations);
        }

        public void ApplyTextDecorations(TextDecorationCollection textDecorations)
        {
            ApplyFormatting(ApplyTextDecorationsToItem, textDecorations);

            CurrentTextDecorations = textDecorations;
        }

        private void ApplyForegroundToItem(IContainerEditor item, object foreground)
        {
            item.ApplyForeground((Brush)foreground);
        }

        public void ApplyForeground(Brush foreground)
        {
            ApplyFormatting(ApplyForegroundToItem, foreground);

            CurrentForeground = foreground;
        }

        private void ApplyBackgroundToItem(IContainerEditor item, object background)
        {
            item.ApplyBackground((Brush)background);
        }

        public void ApplyBackground(Brush background)
        {
            ApplyFormatting(ApplyBackgroundToItem, background);

            CurrentBackground = background;
        }

        private void ApplyHyperlinkToItem(IContainerEditor item, object hyperlink)
        {
            item.ApplyHyperlink((string)hyperlink);
        }

        public void ApplyHyperlink(string hyperlink)
        {
            ApplyFormatting(ApplyHyperlinkToItem, hyperlink);

            CurrentHyperlink = hyperlink;
        }

        private void ApplyTextAlignmentToItem(IContainerEditor item, object textAlignemnt)
        {
            item.TextAlignment = (HorizontalAlignment)textAlignemnt;
        }

        /// <summary>
        /// Unlike the other Apply* methods this sets no Current* value, because
        /// CurrentTextAlignment is read live from the focused editor.
        /// </summary>
        public void ApplyTextAlignment(HorizontalAlignment textAlignment)
        {
            ApplyFormatting(ApplyTextAlignmentToItem, textAlignment);
        }

        /// <summary>
        /// Keeps the Current* values in step with the item that changed; alignment has no stored
        /// copy, so its change is only passed on.
        /// </summary>
        private void Item_TextFormatChanged(object sender, TextFormatChangedEventArgs e)
        {
            IContainerEditor item = sender as IContainerEditor;
            if (item != null)
            {
                switch (e.ChangeType)
                {
                    case TextFormatChangeType.FontWeight:
                        CurrentFontWeight = item.CurrentFontWeight;
                        break;
                    case TextFormatChangeType.FontFamily:
                        CurrentFontFamily = item.CurrentFontFamily;
                        break;
                    case TextFormatChangeType.FontSize:
                        CurrentFontSize = item.CurrentFontSize;
                        break;
                    case TextFormatChangeType.FontStyle:
                        CurrentFontStyle = item.CurrentFontStyle;
                        break;
                    case TextFormatChangeType.TextDecorations:
                        CurrentTextDecorations = item.CurrentTextDecorations;
                        break;
                    case TextFormatChangeType.Foreground:
                        CurrentForeground = item.CurrentForeground;
                        break;
                    case TextFormatChangeType.Background:
                        CurrentBackground = item.CurrentBackground;
                        break;
                    case TextFormatChangeType.Hyperlink:
                        CurrentHyperlink = item.CurrentHyperlink;
                        break;
                    case TextFormatChangeType.TextAlignment:
                        OnTextFormatChanged(TextFormatChangeType.TextAlignment);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Each Current* setter is private and raises TextFormatChanged only when the new value
        /// differs from the stored one.
        /// </summary>
        public FontWeight CurrentFontWeight
        {
            get { return _currentFontWeight; }
            private set
            {
                if (_currentFontWeight != value)
                {
                    _currentFontWeight = value;
                    OnTextFormatChanged(TextFormatChangeType.FontWeight);
                }
            }
        }

        public FontFamily CurrentFontFamily
        {
            get { return _currentFontFamily; }
            private set
            {
                if (_currentFontFamily != value)
                {
                    _currentFontFamily = value;
                    OnTextFormatChanged(TextFormatChangeType.FontFamily);
                }
            }
        }

        public double CurrentFontSize
        {
            get { return _currentFontSize; }
            private set
            {
                if (_currentFontSize != value)
                {
                    _currentFontSize = value;
                    OnTextFormatChanged(TextFormatChangeType.FontSize);
                }
            }
        }

        public FontStyle CurrentFontStyle
        {
            get { return _currentFontStyle; }
            private set
            {
                if (_currentFontStyle != value)
                {
                    _currentFontStyle = value;
                    OnTextFormatChanged(TextFormatChangeType.FontStyle);
                }
            }
        }

        public TextDecorationCollection CurrentTextDecorations
        {
            get { return _currentTextDecorations; }
            private set
            {
                if (_currentTextDecorations != value)
                {
                    _currentTextDecorations = value;
                    OnTextFormatChanged(TextFormatChangeType.TextDecorations);
                }
            }
        }

        public Brush CurrentForeground
        {
            get { return _currentForeground; }
            private set
            {
                if (_currentForeground != value)
                {
                    _currentForeground = value;
                    OnTextFormatChanged(TextFormatChangeType.Foreground);
                }
            }
        }

        public Brush CurrentBackground
        {
            get { return _currentBackground; }
            private set
            {
                if (_currentBackground != value)
                {
                    _currentBackground = value;
                    OnTextFormatChanged(TextFormatChangeType.Background);
                }
            }
        }

        /// <summary>
        /// Unlike the other format setters this one raises TextFormatChanged on every set, even
        /// when the value is unchanged.
        /// </summary>
        public string CurrentHyperlink
        {
            get { return _currentHyperlink; }
            private set
            {
                _currentHyperlink = value;
                OnTextFormatChanged(TextFormatChangeType.Hyperlink);
            }
        }

        /// <summary>
        /// Read live from the focused editor, with Left when no editor has focus; the setter keeps
        /// no value and only raises TextFormatChanged.
        /// </summary>
        public HorizontalAlignment CurrentTextAlignment
        {
            get
            {
                if (FocusedEditor != null)
                {
                    return FocusedEditor.TextAlignment;
                }

                return HorizontalAlignment.Left;
            }
            private set
            {
                OnTextFormatChanged(TextFormatChangeType.TextAlignment);
            }
        }

        internal virtual void OnTextFormatChanged(TextFormatChangeType changeType)
        {
            var handler = TextFormatChanged;
            if (handler != null)
            {
                handler(this, new TextFormatChangedEventArgs(changeType));
            }
        }

        public event EventHandler<TextFormatChangedEventArgs> TextFormatChanged;

        private SingleBlockEditor FindPreviousEditor(int index)
        {
            int indexFound = 0;
            return FindPreviousEditor(index, out indexFound);
        }

        /// <summary>
        /// Walks back from index to the nearest earlier item that has a last editor, skipping items
        /// without one; from index 3, with item 2 empty and item 1 holding an editor, it returns
        /// item 1's last editor with foundIndex 1. At index 0 or below it gives null and -1.
        /// </summary>
        protected SingleBlockEditor FindPreviousEditor(int index, out int foundIndex)
        {
            if (index <= 0)
            {
                foundIndex = -1;
                return null;
            }

            --index;

            IContainerEditor item = Items[index];
            SingleBlockEditor editor = item.GetLastEditor();
            if (editor != null)
            {
                foundIndex = index;
                return editor;
            }

            return FindPreviousEditor(index, out foundIndex);
        }

        private SingleBlockEditor FindNextEditor(int index)
        {
            int indexFound = 0;
            return FindNextEditor(index, out indexFound);
        }

        /// <summary>
        /// Walks forward to the nearest later item that has a first editor; starting at the last
        /// index or beyond gives null and -1.
        /// </summary>
        protected SingleBlockEditor FindNextEditor(int index, out int foundIndex)
        {
            if (index >= Items.Count - 1)
            {
                foundIndex = -1;
                return null;
            }

            ++index;

            IContainerEditor item = Items[index];
            SingleBlockEditor editor = item.GetFirstEditor();
            if (editor != null)
            {
                foundIndex = index;
                return editor;
            }

            return FindNextEditor(index, out foundIndex);
        }

        /// <summary>
        /// Derived classes give the item index holding the editor; CreateRichTextEditor inserts the
        /// new block right after it.
        /// </summary>
        protected abstract int FindIndexOfEditor(SingleBlockEditor editor);

        /// <summary>
        /// Starts the backward search at Items.Count, so the last item is the first one checked;
        /// null when no item has an editor.
        /// </summary>
        internal SingleBlockEditor GetLastEditor()
        {
            return FindPreviousEditor(Items.Count);
        }

        /// <summary>
        /// Starts the forward search at -1, so item 0 is the first one checked.
        /// </summary>
        internal SingleBlockEditor GetFirstEditor()
        {
            return FindNextEditor(-1);
        }

        SingleBlockEditor IRichTextEditor.FocusedEditor
        {
            get { return FocusedEditor; }
        }

        protected abstract int FindIndexOfElement(UIElement element);

        /// <summary>
        /// Counts items, not the editors inside them.
        /// </summary>
        protected int EditorCount
        {
            get { return _items.Count; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a listener unsubscribing between the check
        /// and the call cannot cause a null call.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

/*
 * Wraps an inner rich text editor of type T and presents it as a Silverlight control. Formatting,
 * hyperlink, selection and deletion calls go straight to the wrapped editor, and the editor's
 * events are raised again from this control with this control as sender. Setting TextEditor is the
 * only way to change the target: it unhooks every handler from the old editor, hooks the same set
 * onto the new one, then raises PropertyChanged for "TextEditor". Every forwarding member reads
 * the private field directly, so none of them work until TextEditor has been set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Mindscape.SilverlightElements;

namespace Mindscape.SilverlightElements.Internal
{
    /// <summary>
    /// The class constraint makes the != test in the TextEditor setter a reference comparison and
    /// lets the field start as null.
    /// </summary>
    public abstract class BlockEditorBase<T> : Control, System.ComponentModel.INotifyPropertyChanged where T : class, IRichTextEditor
    {
        /// <summary>
        /// Null until TextEditor is first assigned; members below dereference it without a check,
        /// so using them earlier throws NullReferenceException.
        /// </summary>
        private T _editor = null;

        public T TextEditor
        {
            get
            {
                return _editor;
            }
            internal set
            {
                // Assigning the editor already held does nothing, so its handlers are not attached
                // a second time and no change notification is raised.
                if (_editor != value)
                {
                    // On the first assignment there is no previous editor to unhook.
                    if (_editor != null)
                        this.DetachEventHandlers(_editor);
                    _editor = value;
                    // Handlers are attached only after the field is updated, so the new editor's
                    // events arrive at the relay methods below.
                    this.AttachEventHandlers(_editor);
                    // Raised last, so anyone reacting to the change sees an editor that is already
                    // stored and wired up.
                    this.OnTextEditorChanged();
                }
            }
        }

        /// <summary>
        /// Overrides should call the base method, or PropertyChanged for "TextEditor" is no longer
        /// raised.
        /// </summary>
        protected virtual void OnTextEditorChanged()
        {
            OnPropertyChanged("TextEditor");
        }
        
        public SingleBlockEditor FocusedEditor
        {
            get
            {
                return _editor.FocusedEditor;
            }
        }

        public HorizontalAlignment TextAlignment
        {
            get
            {
                return _editor.TextAlignment;
            }
            set
            {
                _editor.TextAlignment = value;
            }
        }

        /// <summary>
        /// The Apply methods pass the value through unchanged; which text it affects is decided by
        /// the wrapped editor.
        /// </summary>
        public void ApplyFontWeight(FontWeight fontWeight)
        {
            _editor.ApplyFontWeight(fontWeight);
        }

        public void ApplyFontFamily(System.Windows.Media.FontFamily fontFamily)
        {
            _editor.ApplyFontFamily(fontFamily);
        }

        public void ApplyFontSize(double fontSize)
        {
            _editor.ApplyFontSize(fontSize);
        }

        public void ApplyFontStyle(System.Windows.FontStyle fontStyle)
        {
            _editor.ApplyFontStyle(fontStyle);
        }

        public void ApplyTextDecorations(System.Windows.TextDecorationCollection textDecorations)
        {
            _editor.ApplyTextDecorations(textDecorations);
        }

        public void ApplyForeground(System.Windows.Media.Brush foreground)
        {
            _editor.ApplyForeground(foreground);
        }

        public void ApplyBackground(System.Windows.Media.Brush background)
        {
            _editor.ApplyBackground(background);
        }

        public void ApplyHyperlink(string hyperlink)
        {
            _editor.ApplyHyperlink(hyperlink);
        }

        /// <summary>
        /// The Current values are read from the editor on each access and never cached. No
        /// PropertyChanged is raised for them, so listeners should refresh on TextFormatChanged.
        /// </summary>
        public System.Windows.FontWeight CurrentFontWeight
        {
            get
            {
                return _editor.CurrentFontWeight;
            }
        }

        public System.Windows.Media.FontFamily CurrentFontFamily
        {
            get
            {
                return _editor.CurrentFontFamily;
            }
        }

        public double CurrentFontSize
        {
            get
            {
                return _editor.CurrentFontSize;
            }
        }

        public System.Windows.FontStyle CurrentFontStyle
        {
            get
            {
                return _editor.CurrentFontStyle;
            }
        }

        public System.Windows.TextDecorationCollection CurrentTextDecorations
        {
            get
            {
                return _editor.CurrentTextDecorations;
            }
        }

        public System.Windows.Media.Brush CurrentForeground
        {
            get
            {
                return _editor.CurrentForeground;
            }
        }

        public System.Windows.Media.Brush CurrentBackground
        {
            get
            {
                return _editor.CurrentBackground;
            }
        }

        public string CurrentHyperlink
        {
            get
            {
                return _editor.CurrentHyperlink;
            }
        }

        public void RemoveHyperlink()
        {
            _editor.RemoveHyperlink();
        }

        public void EditHyperlink(string newHyperlink)
        {
            _editor.EditHyperlink(newHyperlink);
        }


        /// <summary>
        /// Raises TextFormatChanged with this control as sender and passes the editor's event args
        /// through unchanged.
        /// </summary>
        void Wrappable_TextFormatChanged(object sender, TextFormatChangedEventArgs e)
        {
            if (TextFormatChanged != null)
                TextFormatChanged(this, e);
        }
        public event EventHandler<TextFormatChangedEventArgs> TextFormatChanged;
        
        /// <summary>
        /// The four selection methods below only forward; how start and end are moved is up to the
        /// wrapped editor.
        /// </summary>
        public void PutSelectionStartAtStart()
        {
            _editor.PutSelectionStartAtStart();
        }
        
        public void PutSelectionStartAtEnd()
        {
            _editor.PutSelectionStartAtEnd();
        }

        public void PutSelectionEndAtStart()
        {
            _editor.PutSelectionEndAtStart();
        }

        public void PutSelectionEndAtEnd()
        {
            _editor.PutSelectionEndAtEnd();
        }

        public void SelectAll()
        {
            _editor.SelectAll();
        }

        public void DeselectAll()
        {
            _editor.DeselectAll();
        }

        public void DeleteSelection()
        {
            _editor.DeleteSelection();
        }

        /// <summary>
        /// The caller's mouse event args are passed to the editor, which takes the capture from
        /// them.
        /// </summary>
        public void GiveMouseCapture(MouseEventArgs e)
        {
            _editor.GiveMouseCapture(e);
        }

        public String SelectedText
        {
            get
            {
                return _editor.SelectedText;
            }
        }

        /// <summary>
        /// Must remove exactly the handlers AttachEventHandlers adds. Any left subscribed would
        /// keep the old editor raising this control's events after it has been replaced.
        /// </summary>
        private void DetachEventHandlers(IRichTextEditor wrappable) 
        {
            wrappable.TextDeselected -= this.Wrappable_TextDeselected;
            wrappable.SelectionDragOverflowUp -= this.Wrappable_SelectionDragOverflowUp;
            wrappable.SelectionDragOverflowDown -= this.Wrappable_SelectionDragOverflowDown;
            wrappable.SelectionDragStarted -= this.Wrappable_SelectionDragStarted;
            wrappable.TextFormatChanged -= this.Wrappable_TextFormatChanged;
            wrappable.SelectedTextDeleted -= this.Wrappable_SelectedTextDeleted;
            wrappable.TextCopied -= this.wrappable_TextCopied;
            wrappable.OverflowedGoingDown -= this.Wrappable_OverflowedGoingDown;
            wrappable.OverflowedGoingUp -= this.Wrappable_OverflowedGoingUp;
            wrappable.OverflowedGoingRight -= this.Wrappable_OverflowedGoingRight;
            wrappable.OverflowedGoingLeft -= this.Wrappable_OverflowedGoingLeft;
            wrappable.KeyPressed -= this.Wrappable_KeyPressed;
            wrappable.Focused -= this.Wrappable_Focused;
        }

        /// <summary>
        /// Keep this list matched with DetachEventHandlers; a handler added here but not removed
        /// there would fire twice after the same editor is detached and attached again.
        /// </summary>
        private void AttachEventHandlers(IRichTextEditor wrappable)
        {
            wrappable.TextDeselected += this.Wrappable_TextDeselected;
            wrappable.SelectionDragOverflowUp += this.Wrappable_SelectionDragOverflowUp;
            wrappable.SelectionDragOverflowDown += this.Wrappable_SelectionDragOverflowDown;
            wrappable.SelectionDragStarted += this.Wrappable_SelectionDragStarted;
            wrappable.TextFormatChanged += this.Wrappable_TextFormatChanged;
            wrappable.SelectedTextDeleted += this.Wrappable_SelectedTextDeleted;
            wrappable.TextCopied += this.wrappable_TextCopied;
            wrappable.OverflowedGoingDown += this.Wrappable_OverflowedGoingDown;
            wrappable.OverflowedGoingUp += this.Wrappable_OverflowedGoingUp;
            wrappable.OverflowedGoingRight += this.Wrappable_OverflowedGoingRight;
            wrappable.OverflowedGoingLeft += this.Wrappable_OverflowedGoingLeft;
            wrappable.KeyPressed += this.Wrappable_KeyPressed;
            wrappable.Focused += this.Wrappable_Focused;
        }

        public event RoutedEventHandler TextDeselected;

        public event MouseEventHandler SelectionDragOverflowDown;

        public event MouseEventHandler SelectionDragOverflowUp;

        public event RoutedEventHandler SelectionDragStarted;

        public event EventHandler<SelectedTextDeletedEventArgs> SelectedTextDeleted;
        
        public event RoutedEventHandler TextCopied;
        
        /// <summary>
        /// The editor's args are dropped and a new empty RoutedEventArgs is sent, with this control
        /// as sender.
        /// </summary>
        private void wrappable_TextCopied(object sender, RoutedEventArgs e)
        {
            this.SafeExecute(TextCopied);
        }

        public event RoutedEventHandler OverflowedGoingLeft;

        public event RoutedEventHandler OverflowedGoingRight;

        public event EventHandler<CaretOverflowEventArgs> OverflowedGoingDown;

        public event EventHandler<CaretOverflowEventArgs> OverflowedGoingUp;

        public event KeyEventHandler KeyPressed;

        public event RoutedEventHandler Focused;

        /// <summary>
        /// Unlike TextCopied, the editor's original RoutedEventArgs is passed on, only the sender
        /// changes.
        /// </summary>
        void Wrappable_Focused(object sender, RoutedEventArgs e)
        {
            this.SafeExecute(Focused, e);
        }

        void Wrappable_TextDeselected(object sender, RoutedEventArgs e)
        {
            this.SafeExecute(TextDeselected, e);
        }

        void Wrappable_SelectedTextDeleted(object sender, SelectedTextDeletedEventArgs e)
        {
            this.SafeExecute(SelectedTextDeleted, e);
        }

        /// <summary>
        /// MouseEventHandler fits none of the SafeExecute overloads, so the null check is written
        /// inline.
        /// </summary>
        void Wrappable_SelectionDragOverflowDown(object sender, MouseEventArgs e)
        {
            if (SelectionDragOverflowDown != null)
                SelectionDragOverflowDown(this, e);
        }

        void Wrappable_SelectionDragOverflowUp(object sender, MouseEventArgs e)
        {
            if (SelectionDragOverflowUp != null)
                SelectionDragOverflowUp(this, e);
        }

        void Wrappable_SelectionDragStarted(object sender, RoutedEventArgs e)
        {
            this.SafeExecute(SelectionDragStarted, e);
        }

        void Wrappable_OverflowedGoingUp(object sender, CaretOverflowEventArgs e)
        {
            this.SafeExecute(OverflowedGoingUp, e);
        }

        void Wrappable_OverflowedGoingDown(object sender, CaretOverflowEventArgs e)
        {
            this.SafeExecute(OverflowedGoingDown, e);
        }

        /// <summary>
        /// As with TextCopied, subscribers get a new empty RoutedEventArgs rather than the
        /// editor's.
        /// </summary>
        void Wrappable_OverflowedGoingRight(object sender, RoutedEventArgs e)
        {
            this.SafeExecute(OverflowedGoingRight);
        }

        void Wrappable_OverflowedGoingLeft(object sender, RoutedEventArgs e)
        {
            this.SafeExecute(OverflowedGoingLeft);
        }

        /// <summary>
        /// KeyEventArgs is a reference type, so a subscriber that sets Handled changes the same
        /// object the editor raised.
        /// </summary>
        void Wrappable_KeyPressed(object sender, KeyEventArgs e)
        {
            if (this.KeyPressed != null)
                KeyPressed(this, e);
        }

        /// <summary>
        /// Builds a new RoutedEventArgs for events whose original args are not forwarded.
        /// </summary>
        private void SafeExecute(RoutedEventHandler eventHandler)
        {
            SafeExecute(eventHandler, new RoutedEventArgs());
        }

        /// <summary>
        /// Supplies this control as the sender.
        /// </summary>
        private void SafeExecute(RoutedEventHandler eventHandler, RoutedEventArgs e)
        {
            SafeExecute(eventHandler, this, e);
        }

        /// <summary>
        /// Raises the handler only when it has subscribers; a null delegate means nobody is
        /// listening and the event is skipped.
        /// </summary>
        private void SafeExecute(RoutedEventHandler eventHandler, object sender, RoutedEventArgs e) 
        {
            if (eventHandler != null)
                eventHandler(sender, e);
        }

        /// <summary>
        /// Same null check for EventHandler&lt;TEventArgs&gt; events, always with this control as
        /// sender and the args passed unchanged.
        /// </summary>
        private void SafeExecute<TEventArgs>(EventHandler<TEventArgs> handler, TEventArgs e) where TEventArgs : EventArgs
        {
            if (handler != null) 
                handler(this, e);
        }

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The shown code raises this only for "TextEditor", via OnTextEditorChanged.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        
        #endregion
    }
}

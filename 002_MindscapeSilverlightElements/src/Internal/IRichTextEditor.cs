/*
 * Declares the selection, deletion and navigation contract for a rich text editor, layered on the
 * formatting contract it inherits.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Mindscape.SilverlightElements.Internal
{
    /// <summary>
    /// Provides an API for managing text selection
    /// </summary>
    /// <remarks>
    /// Most public methods and properties relate to manipulating text selections and 
    /// dependencies are managed via events
    /// </remarks>
	public interface IRichTextEditor : IRichTextFormattable
    {
        /// <summary>
        /// Takes the mouse event that prompts a handover of mouse capture to this editor.
        /// </summary>
        void GiveMouseCapture(MouseEventArgs e);

        /// <summary>
        /// Each of these four methods moves one end of the selection, start or end, to one
        /// boundary, start or end.
        /// </summary>
        void PutSelectionStartAtEnd();
        void PutSelectionStartAtStart();
        void PutSelectionEndAtStart();
        void PutSelectionEndAtEnd();
        
        void SelectAll();
        void DeselectAll();

        void DeleteSelection();
        string SelectedText { get; }

        /// <summary>
        /// Left and right overflows carry only routed arguments, while up and down overflows carry
        /// CaretOverflowEventArgs. Deletion raises its own SelectedTextDeletedEventArgs.
        /// </summary>
        event RoutedEventHandler TextDeselected;
        event KeyEventHandler KeyPressed;
        event MouseEventHandler SelectionDragOverflowUp;
        event MouseEventHandler SelectionDragOverflowDown;
        event RoutedEventHandler SelectionDragStarted;
        event EventHandler<SelectedTextDeletedEventArgs> SelectedTextDeleted;
        event RoutedEventHandler TextCopied;
        event RoutedEventHandler OverflowedGoingLeft;
        event RoutedEventHandler OverflowedGoingRight;
        event EventHandler<CaretOverflowEventArgs> OverflowedGoingDown;
        event EventHandler<CaretOverflowEventArgs> OverflowedGoingUp;
        event RoutedEventHandler Focused;
        /// <summary>
        /// Returns a SingleBlockEditor, so even a container editor reports focus at the level of
        /// one block.
        /// </summary>
        SingleBlockEditor FocusedEditor { get; }
	}
}

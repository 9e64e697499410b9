/*
 * Carries two caret x positions for the CaretOverflow event. Both values are fixed at
 * construction, and the constructor and getters are internal, so handlers outside this assembly
 * get the event but cannot read its values.
 */
namespace Mindscape.SilverlightElements.Internal
{
    using System;

    /// <summary>
    /// Provides data about the CaretOverflow event
    /// </summary>
    public class CaretOverflowEventArgs : EventArgs
    {
        private double _caretXPosition;

        /// <summary>
        /// Stored next to the current position and returned unchanged; this class does not compare
        /// the two.
        /// </summary>
        private double _largestCaretXPosition;

        internal CaretOverflowEventArgs(double caretXPosition, double largestCaretXPosition)
        {
            this._caretXPosition = caretXPosition;
            this._largestCaretXPosition = largestCaretXPosition;
        }

        internal double CaretXPosition
        {
            get
            {
                return this._caretXPosition;
            }
        }

        internal double LargestCaretXPosition
        {
            get
            {
                return this._largestCaretXPosition;
            }
        }
    }
}

/*
 * Describes text that overflowed a line: the overflowed runs, the caret's index in the overflow
 * and the line's previous end type, all fixed at construction. OverflowedText exposes the runs
 * through IList, but the backing ReadOnlyCollection throws NotSupportedException on any attempt to
 * add or remove items.
 */
namespace Mindscape.SilverlightElements.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Documents;
    using System.Collections.ObjectModel;

    internal class TextOverflowEventArgs : EventArgs
    {
        private readonly ReadOnlyCollection<Run> _overflowedText;
        private readonly int _caretOverflowIndex;
        private readonly TextLineEndType _oldEndType;

        public TextOverflowEventArgs(ReadOnlyCollection<Run> overflowedText, int caretOverflowIndex, TextLineEndType oldEndType)
        {
            this._overflowedText = overflowedText;
            this._caretOverflowIndex = caretOverflowIndex;
            this._oldEndType = oldEndType;
        }

        public IList<Run> OverflowedText
        {
            get { return this._overflowedText; }
        }

        public int CaretOverflowIndex
        {
            get { return this._caretOverflowIndex; }
        }

        public TextLineEndType OldEndType
        {
            get { return this._oldEndType; }
        }

        /// <summary>
        /// Builds the text by appending each run followed by Environment.NewLine, so every run,
        /// including the last, ends with a line break. For example, runs "ab" and "cd" give "ab" +
        /// NewLine + "cd" + NewLine, and an empty collection gives an empty string.
        /// </summary>
        internal string DisplayText
        {
            get
            {
                string result = String.Empty;
                foreach (Run run in this._overflowedText)
                {
                    result += run.Text + Environment.NewLine;
                }
                return result;
            }
        }
    }
}

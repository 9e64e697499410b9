/*
 * Carries the SingleBlockEditor whose selected text was deleted, fixed at construction, plus a
 * Handled flag that a handler can set and the raiser can read back afterwards.
 */
namespace Mindscape.SilverlightElements.Internal
{
    using System;

    public class SelectedTextDeletedEventArgs : EventArgs
    {
        private readonly SingleBlockEditor _editor;

        private bool _handled;

        internal SelectedTextDeletedEventArgs(SingleBlockEditor editor)
        {
            this._editor = editor;
        }

        internal SingleBlockEditor Editor
        {
            get { return this._editor; }
        }

        internal bool Handled
        {
            get { return this._handled; }
            set { this._handled = value; }
        }
    }
}

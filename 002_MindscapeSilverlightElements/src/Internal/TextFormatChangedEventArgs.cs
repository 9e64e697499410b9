/*
 * Holds one TextFormatChangeType, fixed at construction, so a TextFormatChanged handler can tell
 * which kind of formatting changed and refresh only the matching control.
 */
namespace Mindscape.SilverlightElements.Internal
{
    using System;

    public class TextFormatChangedEventArgs : EventArgs
    {
        private readonly TextFormatChangeType _changeType;

        internal TextFormatChangedEventArgs(TextFormatChangeType changeType)
        {
            this._changeType = changeType;
        }

        internal TextFormatChangeType ChangeType
        {
            get { return this._changeType; }
        }
    }
}

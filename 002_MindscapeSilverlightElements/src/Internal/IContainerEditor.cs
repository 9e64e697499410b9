/*
 * Declares a rich text editor that contains single-block editors and exposes its first and last
 * editors and its height.
 */
using System.Windows;

namespace Mindscape.SilverlightElements.Internal
{
    public interface IContainerEditor : IRichTextEditor
    {
        SingleBlockEditor GetFirstEditor();
        SingleBlockEditor GetLastEditor();

        double GetHeight();
    }
}

// Stands in for the browser host's DOM event arguments.
namespace System.Windows.Browser
{
    public class HtmlEventArgs : EventArgs
    {
        internal HtmlEventArgs(ScriptObject eventObject)
        {
            EventObject = eventObject;
        }

        public ScriptObject EventObject { get; private set; }

        // With no browser here there is no default action to prevent.
        public void PreventDefault()
        {
        }
    }
}

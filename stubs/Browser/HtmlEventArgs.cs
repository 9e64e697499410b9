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

        internal bool DefaultPrevented { get; private set; }

        public void PreventDefault()
        {
            DefaultPrevented = true;
        }
    }
}

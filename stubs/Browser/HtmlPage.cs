// Stands in for the browser host's page: its window, its document, what it tells of the browser,
// and its wheel input. The host here is the .NET runtime, with no browser around it, and the page
// is the WPF window.
using System.Windows.Input;

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        private static readonly HtmlWindow _window = new HtmlWindow();
        private static readonly HtmlDocument _document = new HtmlDocument();
        private static readonly BrowserInformation _browserInformation = new BrowserInformation();

        public static HtmlWindow Window { get { return _window; } }

        public static HtmlDocument Document { get { return _document; } }

        public static BrowserInformation BrowserInformation { get { return _browserInformation; } }
    }

    public sealed class HtmlWindow : HtmlObject
    {
    }

    public sealed class BrowserInformation
    {
        public string UserAgent
        {
            get { return string.Format("{0} (.NET {1})", Environment.OSVersion, Environment.Version); }
        }
    }

    // A browser raises the document's wheel event, with the wheel's delta in wheelDelta, while the
    // pointer is over the page; here the WPF window's wheel input raises it. WPF is listened to
    // from the first attached handler on, so that the rest of the stand-in runs without it.
    internal static class PageWheel
    {
        private static bool _listening;

        internal static void Listen()
        {
            if (!_listening)
            {
                _listening = true;
                EventManager.RegisterClassHandler(typeof(Window), UIElement.MouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel), true);
            }
        }

        private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScriptObject eventObject = new ScriptObject();
            eventObject.SetProperty("wheelDelta", (double)e.Delta);
            HtmlPage.Document.RaiseEvent("onmousewheel", new HtmlEventArgs(eventObject));
        }
    }
}

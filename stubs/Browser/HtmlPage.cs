// Stands in for the browser host's page: its window, its document and what it tells of the
// browser. The host here is the .NET runtime, with no browser around it.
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
}

// Stands in for the browser host's HTML document; its elements are parsed and held by
// HtmlAgilityPack.
namespace System.Windows.Browser
{
    public sealed class HtmlDocument : HtmlObject
    {
        private readonly HtmlAgilityPack.HtmlDocument _document = new HtmlAgilityPack.HtmlDocument();

        public HtmlElement CreateElement(string tagName)
        {
            return new HtmlElement(_document.CreateElement(tagName));
        }
    }
}

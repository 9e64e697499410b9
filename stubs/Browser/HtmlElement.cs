// Stands in for the browser host's DOM node: an element, or a text node (no tag name, its text in
// "data"). Setting "innerHTML" parses the HTML with HtmlAgilityPack; "style" reads the style
// attribute as the DOM's style object does, one camel-cased property per CSS property, and reports
// a colour as "rgb(r, g, b)" whatever form the HTML gave it in, as a browser does.
using System.Collections.ObjectModel;
using System.Linq;
using HtmlAgilityPack;

namespace System.Windows.Browser
{
    public sealed class HtmlElement : HtmlObject
    {
        private readonly HtmlNode _node;

        internal HtmlElement(HtmlNode node)
        {
            _node = node;
        }

        public string TagName
        {
            get { return _node.NodeType == HtmlNodeType.Element ? _node.Name.ToUpperInvariant() : string.Empty; }
        }

        public ReadOnlyCollection<ScriptObject> Children
        {
            get
            {
                return _node.ChildNodes
                    .Where(n => n.NodeType == HtmlNodeType.Element || n.NodeType == HtmlNodeType.Text)
                    .Select(n => (ScriptObject)new HtmlElement(n))
                    .ToList().AsReadOnly();
            }
        }

        public string GetAttribute(string name)
        {
            HtmlAttribute attribute = _node.Attributes[name];
            return attribute == null ? null : HtmlEntity.DeEntitize(attribute.Value);
        }

        public override object GetProperty(string name)
        {
            switch (name)
            {
                case "data":
                    return _node.NodeType == HtmlNodeType.Text ? HtmlEntity.DeEntitize(((HtmlTextNode)_node).Text) : null;
                case "style":
                    return ParseStyle(GetAttribute("style"));
            }
            return base.GetProperty(name);
        }

        public override void SetProperty(string name, object value)
        {
            if (name == "innerHTML")
                _node.InnerHtml = (string)value;
            else
                base.SetProperty(name, value);
        }

        private static ScriptObject ParseStyle(string css)
        {
            ScriptObject style = new ScriptObject();
            foreach (string declaration in (css ?? string.Empty).Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0)
                    continue;
                string[] words = declaration.Substring(0, colon).Trim().ToLowerInvariant().Split('-');
                string property = words[0] + string.Concat(words.Skip(1).Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1)));
                string value = declaration.Substring(colon + 1).Trim();
                style.SetProperty(property, property == "color" || property.EndsWith("Color") ? BrowserColour(value) : value);
            }
            return style;
        }

        // A colour System.Drawing does not read (rgb() itself among them) is kept as written.
        private static string BrowserColour(string css)
        {
            try
            {
                System.Drawing.Color colour = System.Drawing.ColorTranslator.FromHtml(css);
                return "rgb(" + colour.R + ", " + colour.G + ", " + colour.B + ")";
            }
            catch (Exception)
            {
                return css;
            }
        }
    }
}

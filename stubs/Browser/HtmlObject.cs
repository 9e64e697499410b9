// Stands in for the browser host's DOM objects that raise events. Attached handlers are kept until
// they are detached; the page's document raises its wheel event (see HtmlPage).
using System.Collections.Generic;

namespace System.Windows.Browser
{
    public class HtmlObject : ScriptObject
    {
        private readonly Dictionary<string, EventHandler<HtmlEventArgs>> _handlers = new Dictionary<string, EventHandler<HtmlEventArgs>>();

        public bool AttachEvent(string eventName, EventHandler<HtmlEventArgs> handler)
        {
            EventHandler<HtmlEventArgs> current;
            _handlers.TryGetValue(eventName, out current);
            _handlers[eventName] = current + handler;
            PageWheel.Listen();
            return true;
        }

        public void DetachEvent(string eventName, EventHandler<HtmlEventArgs> handler)
        {
            EventHandler<HtmlEventArgs> current;
            if (_handlers.TryGetValue(eventName, out current))
                _handlers[eventName] = current - handler;
        }

        internal void RaiseEvent(string eventName, HtmlEventArgs args)
        {
            EventHandler<HtmlEventArgs> handler;
            if (_handlers.TryGetValue(eventName, out handler) && handler != null)
                handler(this, args);
        }
    }
}

// Stands in for the browser host's DOM objects that raise events. With no browser here nothing
// raises them; attached handlers are kept until they are detached.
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
            return true;
        }

        public void DetachEvent(string eventName, EventHandler<HtmlEventArgs> handler)
        {
            EventHandler<HtmlEventArgs> current;
            if (_handlers.TryGetValue(eventName, out current))
                _handlers[eventName] = current - handler;
        }
    }
}

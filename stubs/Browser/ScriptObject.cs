// Stands in for the browser host's scripting bridge: a script object whose properties are named
// values, as a page's script would see them.
using System.Collections.Generic;

namespace System.Windows.Browser
{
    public class ScriptObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public virtual object GetProperty(string name)
        {
            object value;
            _properties.TryGetValue(name, out value);
            return value;
        }

        public virtual void SetProperty(string name, object value)
        {
            _properties[name] = value;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// A colour with the name it has in <see cref="Colors"/>.
    /// </summary>
    public class NamedColor
    {
        private NamedColor(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; private set; }

        public Color Color { get; private set; }

        /// <summary>
        /// Every colour that <see cref="Colors"/> names, in order of name.
        /// </summary>
        public static IEnumerable<NamedColor> NamedColors
        {
            get
            {
                return typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
                    .OrderBy(p => p.Name)
                    .Select(p => new NamedColor(p.Name, (Color)p.GetValue(null, null)))
                    .ToList();
            }
        }
    }
}

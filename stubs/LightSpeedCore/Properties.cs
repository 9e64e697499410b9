// Stand-in for the ORM core: assembly attributes.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Mindscape.LightSpeed.Linq")]

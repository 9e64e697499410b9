using System.Windows;

namespace Mindscape.SilverlightElements.Example
{
    public partial class App : Application
    {
    }
}

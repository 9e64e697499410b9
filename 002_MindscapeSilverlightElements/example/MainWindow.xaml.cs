/*
 * Example main window; its constructor loads the window's XAML markup.
 */
using System.Windows;

namespace Mindscape.SilverlightElements.Example
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}

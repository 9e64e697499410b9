using System.Windows;

// The default styles of the controls live in Themes/Generic.xaml of this assembly. THEME_INFO is
// defined where WPF runs (see the project file): Mono, which runs the tests elsewhere, aborts on
// reading an assembly attribute whose type lives in PresentationFramework.
#if THEME_INFO
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
#endif

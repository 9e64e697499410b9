/*
 * Every item gets the same data template, whatever the item or its container is, so one template
 * set once is reused for all of them.
 */
namespace Mindscape.SilverlightElements
{
    using System.Windows;
    using System.Windows.Controls;

    #region Public Classes

    /// <summary>An implementation of the <see cref="DataTemplateSelector" /> logic.</summary>
    public class FixedDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Template { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return Template;
        }
    }
    #endregion
}

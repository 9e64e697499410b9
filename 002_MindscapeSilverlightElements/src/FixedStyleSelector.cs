namespace Mindscape.SilverlightElements
{
    using System.Windows;

    #region Public Classes

    /// <summary>An implementation of the <see cref="StyleSelector" /> logic.</summary>
    public class FixedStyleSelector : StyleSelector
    {
        #region Methods

        public Style Style { get; set; }

        /// <summary>
        /// Returns a <see cref="T:System.Windows.Style"/> based on custom logic.
        /// </summary>
        /// <param name="item">The content.</param>
        /// <param name="container">The element to which the style will be applied.</param>
        /// <returns>The <see cref="T:System.Windows.Style"/> to apply.</returns>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            return Style;
        }
        #endregion
    }
    #endregion
}

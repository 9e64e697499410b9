/*
 * Shows its content through a DataTemplate picked at run time by a DataTemplateSelector, or shows
 * one member of the bound item when no template is set. Changing the selector or the content
 * re-runs template selection. Changing DisplayMemberBinding rebuilds the binding that feeds
 * Content. The selector receives the current Content and this control, and its result replaces
 * ContentTemplate.
 */
namespace Mindscape.SilverlightElements
{
    using System;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Controls;

    public class TemplateSelectableContentControl : ContentControl
    {
        /// <summary>
        /// Changes route through the static callback to the instance method, which re-selects the
        /// template for the current content.
        /// </summary>
        public static readonly DependencyProperty ContentTemplateSelectorProperty = DependencyProperty.Register("ContentTemplateSelector",typeof(DataTemplateSelector), typeof(TemplateSelectableContentControl), new PropertyMetadata(OnContentTemplateSelectorChanged));

        public static readonly DependencyProperty DisplayMemberBindingProperty = DependencyProperty.Register("DisplayMemberBinding", typeof(Binding), typeof(TemplateSelectableContentControl), new PropertyMetadata(OnDisplayMemberBindingChanged));

        public DataTemplateSelector ContentTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(ContentTemplateSelectorProperty); }
            set { SetValue(ContentTemplateSelectorProperty, value); }
        }

        private static void OnContentTemplateSelectorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var templateSelectableContentControl = (TemplateSelectableContentControl)d;
            templateSelectableContentControl.OnContentTemplateSelectorChanged();
        }

        private void OnContentTemplateSelectorChanged()
        {
            this.SelectAndApplyTemplate();
        }

        public Binding DisplayMemberBinding
        {
            get { return (Binding)GetValue(DisplayMemberBindingProperty); }
            set { SetValue(DisplayMemberBindingProperty, value); }
        }

        private static void OnDisplayMemberBindingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var templateSelectableContentControl = (TemplateSelectableContentControl)d;
            templateSelectableContentControl.OnDisplayMemberBindingChanged();
        }

        private void OnDisplayMemberBindingChanged()
        {
            // Display-member mode applies only when neither a template nor a selector is set at
            // the moment DisplayMemberBinding changes. Setting either one later does not rerun
            // this check.
            if (this.DisplayMemberBinding != null && this.ContentTemplate == null && ContentTemplateSelector == null)
            {
                // The new binding has no source, so it resolves against DataContext. A
                // DisplayMemberBinding path of Name becomes Content.Name, keeping the original
                // converter settings but forced to OneWay.
                Binding b = new Binding() { Path = new PropertyPath("Content." + this.DisplayMemberBinding.Path.Path), Converter = this.DisplayMemberBinding.Converter, ConverterCulture = this.DisplayMemberBinding.ConverterCulture, ConverterParameter = this.DisplayMemberBinding.ConverterParameter, BindsDirectlyToSource = this.DisplayMemberBinding.BindsDirectlyToSource, Mode = BindingMode.OneWay };                
                BindingOperations.SetBinding(this, ContentControl.ContentProperty, b);                
            }
            else
            {
                // Otherwise Content is bound to the Content member of the DataContext, replacing
                // any earlier display-member binding.
                BindingOperations.SetBinding(this, ContentControl.ContentProperty, new Binding("Content"));                
            }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            // Every new content value re-runs the selector, so the template follows the item.
            this.SelectAndApplyTemplate();
        }

        private void SelectAndApplyTemplate()
        {
            // With no selector, the current ContentTemplate is left as it is. Any exception from
            // SelectTemplate is swallowed, and the previous template stays.
            if (this.ContentTemplateSelector != null)
            {
                try
                {
                    this.ContentTemplate = this.ContentTemplateSelector.SelectTemplate(this.Content, this);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

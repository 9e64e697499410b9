/*
 * Wraps an Image as the content of a templated control: setting Image puts the same element into
 * Content, so the template shows it. Changes of InlineAlignment are passed on through
 * InlineAlignmentChanged, which carries the property's name, while changes of Image raise no
 * event. IsSelected is only stored, for the template to use.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// An image placed inline in a line of text; the line lays it out in a canvas over a run of
    /// spacer text as wide as the image.
    /// </summary>
    public class InlineImage : ContentControl
    {
        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register("Image", typeof(Image), typeof(InlineImage), new PropertyMetadata(OnImageChanged));

        public static readonly DependencyProperty InlineAlignmentProperty =
            DependencyProperty.Register("InlineAlignment", typeof(InlineElementAlignment), typeof(InlineImage), new PropertyMetadata(OnInlineAlignmentChanged));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(InlineImage), null);

        public InlineImage()
        {
            DefaultStyleKey = typeof(InlineImage);
        }

        public Image Image
        {
            get { return (Image)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public InlineElementAlignment InlineAlignment
        {
            get { return (InlineElementAlignment)GetValue(InlineAlignmentProperty); }
            set { SetValue(InlineAlignmentProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public event PropertyChangedEventHandler InlineAlignmentChanged;

        /// <summary>
        /// Content follows Image, including null, which empties the control.
        /// </summary>
        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((InlineImage)d).Content = e.NewValue;
        }

        private static void OnInlineAlignmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            InlineImage image = (InlineImage)d;
            // This is raised only when the value actually changes, since the dependency property
            // calls back only then. The args carry the property name, not the old or new value.
            if (image.InlineAlignmentChanged != null)
            {
                image.InlineAlignmentChanged(image, new PropertyChangedEventArgs("InlineAlignment"));
            }
        }
    }
}

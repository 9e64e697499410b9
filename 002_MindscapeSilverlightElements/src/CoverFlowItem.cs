/*
 * The container of one CoverFlow item. The CoverFlow sizes it and moves it: MoveTo animates its
 * scale, vertical shear and horizontal offset, all about the centre of the cover, so the panel
 * that holds the containers must place every one of them at its own origin. The template shows
 * the content ItemHeight high and, below it, a reflection ReflectionHeight high (0 when
 * reflections are off) under ReflectionOverlayBrush.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Mindscape.SilverlightElements
{
    public class CoverFlowItem : ListBoxItem
    {
        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register("ItemHeight", typeof(double), typeof(CoverFlowItem), new PropertyMetadata(0.0));

        public static readonly DependencyProperty ReflectionHeightProperty =
            DependencyProperty.Register("ReflectionHeight", typeof(double), typeof(CoverFlowItem), new PropertyMetadata(0.0));

        public static readonly DependencyProperty ReflectionOverlayBrushProperty =
            DependencyProperty.Register("ReflectionOverlayBrush", typeof(Brush), typeof(CoverFlowItem), new PropertyMetadata(null));

        /// <summary>
        /// Every move lasts 400 milliseconds, and MoveTo starts four animations with it, so scale,
        /// shear and offset arrive together.
        /// </summary>
        private static readonly Duration _moveDuration = new Duration(TimeSpan.FromMilliseconds(400));

        /// <summary>
        /// The transforms apply in the order the constructor adds them: scale, then shear, then
        /// offset. The offset therefore moves the already scaled and sheared cover and is not
        /// itself scaled.
        /// </summary>
        private readonly ScaleTransform _scale = new ScaleTransform();
        private readonly SkewTransform _skew = new SkewTransform();
        private readonly TranslateTransform _translate = new TranslateTransform();

        public CoverFlowItem()
        {
            DefaultStyleKey = typeof(CoverFlowItem);
            TransformGroup transform = new TransformGroup();
            transform.Children.Add(_scale);
            transform.Children.Add(_skew);
            transform.Children.Add(_translate);
            RenderTransform = transform;
        }

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            // The setters are private, so ItemHeight and ReflectionHeight change only through
            // SetItemHeightWidth, which keeps them in step with Height.
            private set { SetValue(ItemHeightProperty, value); }
        }

        public double ReflectionHeight
        {
            get { return (double)GetValue(ReflectionHeightProperty); }
            private set { SetValue(ReflectionHeightProperty, value); }
        }

        public Brush ReflectionOverlayBrush
        {
            get { return (Brush)GetValue(ReflectionOverlayBrushProperty); }
            set { SetValue(ReflectionOverlayBrushProperty, value); }
        }

        /// <summary>
        /// Height covers the cover plus its reflection, while Width stays the cover's width. For
        /// example, height 200 with reflectionScaleY 0.5 gives ReflectionHeight 100 and Height 300,
        /// or Height 200 when reflections are off.
        /// </summary>
        internal void SetItemHeightWidth(double width, double height, bool showReflection, double reflectionScaleY)
        {
            ItemHeight = height;
            ReflectionHeight = showReflection ? height * reflectionScaleY : 0;
            Width = width;
            Height = height + ReflectionHeight;
        }

        internal void SetZIndex(int zIndex)
        {
            // The attached ZIndex decides which of the overlapping covers draws over the others
            // within the panel.
            Panel.SetZIndex(this, zIndex);
        }

        internal void MoveTo(double scaleX, double scaleY, double shearAngle, double x, double itemWidth)
        {
            // The centres are set at once, not animated. The vertical centre uses ItemHeight, not
            // Height, so the reflection below does not shift the pivot.
            _scale.CenterX = _skew.CenterX = itemWidth / 2;
            _scale.CenterY = _skew.CenterY = ItemHeight / 2;
            Animate(_scale, ScaleTransform.ScaleXProperty, scaleX);
            Animate(_scale, ScaleTransform.ScaleYProperty, scaleY);
            Animate(_skew, SkewTransform.AngleYProperty, shearAngle);
            Animate(_translate, TranslateTransform.XProperty, x);
        }

        private static void Animate(Animatable target, DependencyProperty property, double to)
        {
            // The animation has no From value, so it starts from the current value, and a move
            // that interrupts another carries on from where the cover is.
            target.BeginAnimation(property, new DoubleAnimation(to, _moveDuration) { EasingFunction = new CubicEase() });
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // The cast yields null when the container is not in a CoverFlow, and then hovering
            // selects nothing.
            CoverFlow coverFlow = ItemsControl.ItemsControlFromItemContainer(this) as CoverFlow;
            if (coverFlow != null && coverFlow.MouseSelectionMode == CoverFlowMouseSelectionMode.MouseEnter)
            {
                IsSelected = true;
            }
        }
    }
}

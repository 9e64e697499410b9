/*
 * Renders one turnable sheet by recomputing clip geometries, a fold transform and two shadow
 * brushes each time the animated CornerPoint changes. Mouse and touch handlers work out which
 * corner or edge region the pointer is in, then drive a single PointAnimation: a short lift on
 * hover, a trailing follow while dragging, and a fall back or full turn on release. All geometry
 * is computed as if the bottom-right corner were being pulled, and ConvertMousePoint, ConvertPoint
 * and ConvertGradientPoint map between that frame and the real corner. The _closingPage flag
 * blocks hover and drag while a return or turn animation runs, and its Completed handler clears
 * it. Only a full turn raises PageClosed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Provides a thin "sheet of paper" implementation to show a portion of part of a BookOutline control
    /// </summary>
    [DesignTimeVisible(false)]
    public class BookLeaf : Control, INotifyPropertyChanged
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BookLeaf"/> class.
        /// </summary>
        internal BookLeaf()
        {
            DefaultStyleKey = typeof(BookLeaf);

            this.DisplayShadow = true;

            // Placeholder size used until layout reports the real one through SizeChanged.
            _pageWidth = 300;
            _pageHeight = 500;
            // How far the corner lifts on each axis while the pointer hovers a corner region.
            _mouseOverCornerDistance = 60;
            _mousePageLocation = PageLocation.None;

            // One animation, retargeted before every Begin, drives CornerPoint; each tick reaches
            // CalculateClipsAndTransforms through the property-changed callback.
            _pointAnimation = new PointAnimation();
            Storyboard.SetTarget(_pointAnimation, this);
            Storyboard.SetTargetProperty(_pointAnimation, new PropertyPath(BookLeaf.CornerPointProperty));

            _storyboard = new Storyboard();
            _storyboard.Children.Add(_pointAnimation);

            // Empty until the first geometry pass, so the folded corner shows nothing before then.
            CornerClip = new RectangleGeometry();

            // Redraws flat on every resize, because the clips are built in absolute pixels from
            // _pageWidth and _pageHeight.
            SizeChanged += new SizeChangedEventHandler(BookLeaf_SizeChanged);
        }

        void BookLeaf_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _pageWidth = ActualWidth;
            _pageHeight = ActualHeight;
            // Passing the bottom-right corner itself gives a zero-sized fold, which is the flat
            // resting page.
            CalculateClipsAndTransforms(new Point(_pageWidth, _pageHeight));
        }

        /// <summary>
        /// Only stores the size and does not recompute the clips; the next CornerPoint change or
        /// SizeChanged event applies it.
        /// </summary>
        internal void SetSize(double width, double height)
        {
            _pageWidth = width;
            _pageHeight = height;
        }

        /// <summary>
        /// Handles the <see cref="E:MouseMove"/> event.
        /// </summary>
        /// <param name="e">The EventArgs that contains the event data.</param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            var currentPoint = e.GetPosition(this);

            // OnMouseLeftButtonUp compares this pair to decide which way the pointer was last
            // moving.
            _previousMousePoint = _currentMousePoint;
            _currentMousePoint = currentPoint;
            if (_isMouseDown)
            {
                // Has the mouse button has been pressed and we're on a corner, then update the 
				// book's shape to match the current mouse position.
				if (!_closingPage && _mousePageLocation != PageLocation.None) {
                    IsTurningPage = true;
                    // Restarting from the current CornerPoint with a 100 ms animation makes the
                    // corner trail the pointer smoothly instead of jumping, and each move replaces
                    // the previous run.
                    _pointAnimation.From = this.CornerPoint;
                    _pointAnimation.To = ConvertMousePoint(currentPoint);
					_pointAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 100));
					_storyboard.Begin();
				}
            }
            else
            {
                // Without the button held, only region changes matter, so hovering within one
                // region does not restart the lift.
                var oldLocation = _mousePageLocation;
                if (! _closingPage)
                {
                    _mousePageLocation = GetBookCorner(currentPoint);
                    if (oldLocation != _mousePageLocation)
                    {
                        if (_mousePageLocation != PageLocation.None)
                        {
                            // The middle of an edge gets no hover lift: From and To are both the
                            // flat corner, so the Duration left over from the previous run has no
                            // visible effect.
                            if (_mousePageLocation == PageLocation.CenterRight || _mousePageLocation == PageLocation.CenterLeft)
                            {
                                _pointAnimation.From = new Point(_pageWidth, _pageHeight);
                                _pointAnimation.To = new Point(_pageWidth, _pageHeight);
                            }
                            else
                            {
                                // Lifts the corner from flat to 60 px in on each axis over 250 ms;
                                // with a 300×500 page that is (300,500) to (240,440).
                                _pointAnimation.From = new Point(_pageWidth, _pageHeight);
                                _pointAnimation.To = new Point(_pageWidth - _mouseOverCornerDistance, _pageHeight - _mouseOverCornerDistance);
                                _pointAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
                            }
                            _storyboard.Begin();
                        }
                        else
                        {
                            // The old location is restored so the fall-back animation is still
                            // mapped through the same corner frame; the Completed handler resets
                            // it to None.
                            _closingPage = true;
                            _mousePageLocation = oldLocation;
                            _pointAnimation.From = new Point(_pageWidth - _mouseOverCornerDistance, _pageHeight - _mouseOverCornerDistance);
                            _pointAnimation.To = new Point(_pageWidth, _pageHeight);
                            _pointAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
                            // ReturningPointAnimation_Completed unsubscribes itself, so each
                            // handler is attached for exactly one run.
                            _pointAnimation.Completed += ReturningPointAnimation_Completed;
                            _storyboard.Begin();

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors a canonical bottom-right-frame point onto the real corner: top corners flip Y,
        /// left corners flip X. It is applied to every clip point, so the same geometry serves all
        /// six regions.
        /// </summary>
        private Point ConvertPoint(Point point)
        {
            switch (_mousePageLocation)
            {
                case PageLocation.TopRight:
                    return new Point(point.X, _pageHeight - point.Y);
                case PageLocation.BottomRight:
                    return point;
                case PageLocation.BottomLeft:
                    return new Point(_pageWidth - point.X, point.Y);
                case PageLocation.TopLeft:
                    return new Point(_pageWidth - point.X, _pageHeight - point.Y);
                case PageLocation.CenterRight:
                    return point;
                case PageLocation.CenterLeft:
                    return new Point(_pageWidth - point.X, point.Y);
            }

            return point;
        }

        /// <summary>
        /// Maps the pointer into the canonical bottom-right frame so the dragged corner lands under
        /// the pointer. The corner cases only mirror, like ConvertPoint, but the mid-edge cases
        /// first work out where the bottom corner would be while the edge is held at the pointer.
        /// </summary>
        private Point ConvertMousePoint(Point point)
        {
            switch (_mousePageLocation)
            {
                case PageLocation.TopRight:
                    return new Point(point.X, _pageHeight - point.Y);
                case PageLocation.BottomRight:
                    return point;
                case PageLocation.BottomLeft:
                    return new Point(_pageWidth - point.X, point.Y);
                case PageLocation.TopLeft:
                    return new Point(_pageWidth - point.X, _pageHeight - point.Y);
                case PageLocation.CenterRight:
                    // Distance from the free right edge; within 50 px the corner just follows the
                    // pointer horizontally along the bottom line.
                    var horiz = _pageWidth - point.X;

                    if (horiz < 50)
                    {
                        return new Point(point.X, _pageHeight);
                    }

                    // Vertical offset from the middle of the edge, which gives the tilt of the
                    // held edge.
                    var pageDepth = point.Y - (_pageHeight / 2);

                    var theta = Math.Atan(pageDepth/horiz);
                    var x = Math.Cos(theta) * (_pageHeight / 2);
                    var y = Math.Sin(theta) * (_pageHeight / 2);
                    // Because tan(atan(d/h))·h equals d, this works out to point.Y, so the result
                    // offsets the pointer by half a page height at angle theta. For example, on a
                    // 300×500 page with the pointer at (200,250), theta is 0 and the result is
                    // (200,500).
                    var adjustment = (_pageHeight / 2) + Math.Tan(theta) * horiz;
                    return new Point(point.X + y, adjustment + x);
                case PageLocation.CenterLeft:
                    // Mirror image of the CenterRight case, measured from the left free edge and
                    // mirrored back in X at the end.
                    var horiz2 = point.X;

                    if (horiz2 < 50)
                    {
                        return new Point(_pageWidth - point.X, _pageHeight);
                    }

                    var pageDepth2 = point.Y - (_pageHeight / 2);

                    var theta2 = Math.Atan(pageDepth2/horiz2);
                    var x2 = Math.Cos(theta2)*(_pageHeight/2);
                    var y2 = Math.Sin(theta2)*(_pageHeight/2);
                    return new Point(_pageWidth - (point.X - y2), point.Y + x2);
            }

            return point;
        }

        /// <summary>
        /// Regions depend on which edge is bound: only the free side is active. For a 300×500 page
        /// fixed on the left, (200,350) is BottomRight (x&gt;150, y&gt;300), (260,250) is
        /// CenterRight (middle band and x&gt;240), and (200,250) is None.
        /// </summary>
        private PageLocation GetBookCorner(Point point)
        {
            if (point.X > (_pageWidth * 0.5) && point.Y > (_pageHeight * 0.6) && FixedEdge == PageFixedEdge.Left)
            {
                return PageLocation.BottomRight;
            }
            else if (point.X > (_pageWidth * 0.5) && point.Y < (_pageHeight * 0.4) && FixedEdge == PageFixedEdge.Left)
            {
                return PageLocation.TopRight;
            }
            else if (point.X < (_pageWidth * 0.5) && point.Y > (_pageHeight * 0.6) && FixedEdge == PageFixedEdge.Right)
            {
                return PageLocation.BottomLeft;
            }
            else if (point.X < (_pageWidth * 0.5) && point.Y < (_pageHeight * 0.4) && FixedEdge == PageFixedEdge.Right)
            {
                return PageLocation.TopLeft;
            }
            else if (point.X > (_pageWidth * 0.8) && FixedEdge == PageFixedEdge.Left)
            {
                // Reached only in the middle height band (40%–60%), because the corner tests above
                // take the upper and lower bands first.
                return PageLocation.CenterRight;
            }
            else if (point.X < _pageWidth * 0.2 && FixedEdge == PageFixedEdge.Right)
            {
                return PageLocation.CenterLeft;
            }

            return PageLocation.None;
        }


        internal bool DisplayShadow
        {
            get;
            set;
        }

        /// <summary>
        /// Starts a turn from code: the corner jumps to the hovered lift position, then sweeps to
        /// the turned position in 250 ms and raises PageClosed when the animation completes.
        /// </summary>
        public void TurnPage()
        {
            if (FixedEdge == PageFixedEdge.Left)
            {
                _mousePageLocation = PageLocation.BottomRight;
            }
            else
            {
                _mousePageLocation = PageLocation.BottomLeft;
            }

            // Blocks hover and drag handling until PointAnimation_Completed clears it.
            _closingPage = true;
            CornerPoint = new Point(_pageWidth - _mouseOverCornerDistance, _pageHeight - _mouseOverCornerDistance);
            _pointAnimation.From = CornerPoint;
            // In the canonical frame, (-width, height) places the corner a full page width past
            // the bound edge, which is the fully turned leaf.
            _pointAnimation.To = new Point(-_pageWidth, _pageHeight);
            _pointAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
            _pointAnimation.Completed += PointAnimation_Completed;
            _storyboard.Begin();
        }

        /// <summary>
        /// Handles the <see cref="E:MouseLeftButtonDown"/> event.
        /// </summary>
        /// <param name="e">The EventArgs that contains the event data.</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // Seeds the direction test in OnMouseLeftButtonUp, so a press and release with no move
            // in between counts as a turn.
            _previousMousePoint = (e as MouseEventArgs).GetPosition(this);

            _isMouseDown = true;
            CaptureMouse();

            // Work out if it can start moving from the place where the mouse down occurred,
            // This bit is required if the control is being operated by touch, as there isn't
            // the previous mouse-over event to do the job.
            if (_mousePageLocation == PageLocation.None)
            {
                // Touch input brings no hover move first, so the region is found from the press
                // point itself.
                _mousePageLocation = GetBookCorner(_previousMousePoint);
            }

            if (_mousePageLocation != PageLocation.None && !_closingPage) 
            {
                var currentPoint = e.GetPosition(this);

                var corner = CornerPoint;
                // CornerPoint starts as the default (0,0) before any animation has run; animating
                // from there would sweep across the whole page, so it starts from the flat corner
                // instead.
                if (corner.X == 0 && CornerPoint.Y == 0)
                {
                    CornerPoint = new Point(_pageWidth, _pageHeight);
                }
                // A slightly longer 200 ms pull brings the corner to the press point before
                // dragging takes over with 100 ms steps.
                _pointAnimation.From = CornerPoint;
			    _pointAnimation.To = ConvertMousePoint(currentPoint);
				_pointAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 200));
				_storyboard.Begin();

            }
        }

        /// <summary>
        /// Handles the <see cref="E:MouseLeftButtonUp"/> event.
        /// </summary>
        /// <param name="e">The EventArgs that contains the event data.</param>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            _currentMousePoint = (e as MouseEventArgs).GetPosition(this);
            _isMouseDown = false;

            // Defaults to turning, so releasing with no horizontal movement, or movement toward
            // the bound edge, completes the turn.
            bool shouldTurn = true;

            // Moving the mouse back towards the free edge cancels the turn
            if (FixedEdge == PageFixedEdge.Left && _previousMousePoint.X < _currentMousePoint.X)
            {
                // For a left-bound leaf, moving right at release means moving back toward the free
                // edge.
                shouldTurn = false;
            }
            else if (FixedEdge == PageFixedEdge.Right && _previousMousePoint.X > _currentMousePoint.X)
            {
                shouldTurn = false;
            }

            // Both branches set _closingPage, so a second release during the animation starts
            // nothing new.
            if (shouldTurn && !_closingPage && _mousePageLocation != PageLocation.None)
            {
                // Completes the turn over 300 ms; PointAnimation_Completed then raises PageClosed.
                IsTurningPage = false;
                _closingPage = true;
                _pointAnimation.From = CornerPoint;
                _pointAnimation.To = new Point(-_pageWidth, _pageHeight);
                _pointAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 300));
                _pointAnimation.Completed += PointAnimation_Completed;
                _storyboard.Begin();
            }
            else if (!_closingPage && _mousePageLocation != PageLocation.None)
            {
                // Lets the page fall back flat; ReturningPointAnimation_Completed resets state
                // without raising PageClosed.
                IsTurningPage = false;
                _closingPage = true;
                _pointAnimation.From = CornerPoint;
                _pointAnimation.To = new Point(_pageWidth, _pageHeight);
                _pointAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 300));
                _pointAnimation.Completed += ReturningPointAnimation_Completed;
                _storyboard.Begin();
            }
        }

        /// <summary>
        /// Handles the <see cref="E:MouseLeave"/> event.
        /// </summary>
        /// <param name="e">The EventArgs that contains the event data.</param>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            // Check if the mouse left without the mouse button being pressed,
            // and has not been dragged to touch an edge
            if (!_isMouseDown && _mousePageLocation != PageLocation.None && !_closingPage)
            {
                // A hovered corner that the pointer leaves without a press drops back from the
                // lift position over 250 ms.
                _closingPage = true;
                _pointAnimation.From = new Point(_pageWidth - _mouseOverCornerDistance, _pageHeight - _mouseOverCornerDistance);
                _pointAnimation.To = new Point(_pageWidth, _pageHeight);
                _pointAnimation.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250));
                _pointAnimation.Completed += ReturningPointAnimation_Completed;
                _storyboard.Begin();
            }
        }

        /// <summary>
        /// Occurs when this <see cref="BookLeaf"/> closes
        /// </summary>
        public event RoutedEventHandler PageClosed;
        /// <summary>
        /// Raised only from PointAnimation_Completed, so it signals a finished turn and never a
        /// fall back.
        /// </summary>
        private void OnPageClosed()
        {
            if (PageClosed != null)
            {
                PageClosed(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Ends a fall back. Removing the handler keeps later turn animations, which reuse the same
        /// PointAnimation, from also running it.
        /// </summary>
        void ReturningPointAnimation_Completed(object sender, EventArgs e)
        {
            _pointAnimation.Completed -= ReturningPointAnimation_Completed;
            _mousePageLocation = PageLocation.None;
            _closingPage = false;
        }

        /// <summary>
        /// Ends a full turn: resets state first, so PageClosed listeners see an idle leaf.
        /// </summary>
        void PointAnimation_Completed(object sender, EventArgs e)
        {
            _pointAnimation.Completed -= PointAnimation_Completed;
            _mousePageLocation = PageLocation.None;
            _closingPage = false;

            OnPageClosed();
        }

        /// <summary>
        /// Calculates the clips and transforms based on the given mouse position.
        /// </summary>
        /// <param name="mousePosition">The mouse position.</param>
        private void CalculateClipsAndTransforms(Point mousePosition)
        {
            // Works in the canonical frame with the lifted corner at the bottom right. The fold is
            // the perpendicular bisector of the corner–pointer segment. For a 300×500 page and
            // pointer (240,440): distance is 84.85, theta is π/4, bottomIntersection is 60 and
            // rightIntersection is 60, so the fold runs from (240,500) to (300,440).
            var corner = new Point(_pageWidth, _pageHeight);

            // Afstand tussen hoek en muis positie
            var distance = Distance(corner, mousePosition);

            // When the pointer sits exactly on the corner, distance is 0 and theta becomes NaN;
            // the zeroing at the end of the branch chain and the NaN checks below cover that
            // resting case.
            var theta = Math.Acos((corner.X - mousePosition.X) / distance);

            // Half the corner–pointer distance is where the fold crosses that segment; dividing by
            // cos(theta) projects it onto the bottom edge.
            var radius = distance / 2;

            // Bereken afstand halverwege het linker en rechter punt ten opzichte van hoek
            var bottomIntersection = radius / Math.Cos(theta);
            var oppositeTheta = (Math.PI / 2) - theta;

            // Once the fold spans the whole page width, measure it from the bottom left corner instead
            if (bottomIntersection >= _pageWidth || mousePosition.X >= _pageWidth)
            {
                // The fold's bottom end is clamped to the bottom-left corner, and its angle
                // becomes half the pointer's angle seen from there. At the end of a turn, pointer
                // (-300,500) gives oppositeTheta = acos(-1)/2 = π/2 and theta = 0.
                bottomIntersection = _pageWidth;
                var pivot = new Point(0, _pageHeight);
                var pivotDistance = Distance(pivot, mousePosition);
                oppositeTheta = Math.Acos((mousePosition.X - pivot.X) / pivotDistance) / 2;
                theta = (Math.PI / 2) - oppositeTheta;
            }

            // How far up the right edge the fold reaches from the corner; it grows without bound
            // as the fold nears vertical.
            var rightIntersection = Math.Tan(oppositeTheta) * bottomIntersection;

            // Calculate the new top side position, to make sure it hugs the tip of the corner once it comes close enough
            var topIntersection = (_pageHeight * Math.Tan(theta));
            // For pointers above the bottom edge, the net value is bottomIntersection −
            // height·tan(theta); in the (240,440) example that is 60 − 500 = −440, negative
            // because the fold does not reach the top edge.
            topIntersection += bottomIntersection;

            if (mousePosition.Y < _pageHeight)
            {
                topIntersection -= bottomIntersection;
                topIntersection = _pageWidth - (_pageWidth - bottomIntersection + topIntersection);
            }

            // With the pointer at or below the bottom line and the fold running past the page
            // width at the top, the top end is pinned to the full width. The effective drag point
            // is recomputed relative to the top-left corner, and bottomIntersection is rederived
            // from it the same way as at the start.
            if (topIntersection > _pageWidth && mousePosition.Y >= _pageHeight)
            {
                topIntersection = _pageWidth;

                if (mousePosition.X > 0)
                {
                    var supposedCorner = new Point(0, 0);
                    var newDistance = Distance(supposedCorner, mousePosition);
                    var topAlpha = Math.Asin(_pageWidth/newDistance);
                    var bottomIntersection2 = Math.Cos(topAlpha)*newDistance;

                    var mod2 = bottomIntersection2 - _pageHeight;

                    var newTheta = Math.Acos((mousePosition.X - _pageWidth) / newDistance);
                    var theta2 = newTheta - topAlpha;

                    var newXDist = mousePosition.X - (Math.Cos(theta2) * mod2);
                    var newYDist = mousePosition.Y - (Math.Sin(theta2) * mod2);

                    distance = Distance(corner, new Point(newXDist, newYDist));
                    theta = Math.Acos((corner.X - newXDist) / distance);

                    radius = distance / 2;

                    // Bereken afstand halverwege het linker en rechter punt ten opzichte van hoek
                    bottomIntersection = radius / Math.Cos(theta);
                }

                // Recomputes the fold angle from the line between the top-left corner and the
                // fold's bottom end.
                var checkDistance = Distance(new Point(), new Point(_pageWidth - bottomIntersection, _pageHeight));
                oppositeTheta = Math.Asin(_pageHeight / checkDistance);
            }

            // Pointer at or past the bottom-right corner means no fold; this is the flat state
            // that SizeChanged and the fall-back animation end on.
            if (mousePosition.Y >= _pageHeight && mousePosition.X >= _pageWidth)
            {
                topIntersection = 0;
                bottomIntersection = 0;
                oppositeTheta = 0;
            }

            // PageClip keeps the part of the front face not yet folded, and CornerClip keeps the
            // matching part of the back face.
            var leftClip = BuildLeftClip(mousePosition, topIntersection, rightIntersection, bottomIntersection);
            PageClip = leftClip;
            var rightClip = BuildRightClip(mousePosition, topIntersection, rightIntersection, bottomIntersection);
            CornerClip = rightClip;
            // The back face is rotated by π − 2·oppositeTheta; in the (240,440) example that is
            // π/2, so cornerHeight is 60 and cornerWidth is 0.
            var current = Math.PI - (2 * oppositeTheta);
            var cornerHeight = Math.Sin(current) * bottomIntersection;
            var cornerWidth = Math.Cos(current) * bottomIntersection;
            var transform = BuildTransform(mousePosition, cornerHeight, cornerWidth, bottomIntersection, current);
            CornerTransform = transform;

            // Where the folded tip ends up, (240,440) in the example, which equals the pointer;
            // the shadow is measured from it.
            var newMousePosition = new Point(_pageWidth - bottomIntersection - cornerWidth, _pageHeight - cornerHeight);

            var cornerDistance = Distance(newMousePosition, new Point(_pageWidth, _pageHeight));

            // Now half it
            var newRadius = cornerDistance/2;

            // NaN arises in the resting case, where theta is NaN; zero collapses the shadow.
            var newY = Math.Sin(theta)*newRadius;
            if (newY.Equals(Double.NaN))
            {
                newY = 0;
            };
            var newX = Math.Cos(theta)*newRadius;
            if (newX.Equals(Double.NaN))
            {
                newX = 0;
            }
            // Fraction of the page width covered by half the fold's span, used to fade the shadows
            // as the fold grows; in the example newX is 30, so the fraction is 0.1.
            var newXPct = newX/_pageWidth;
            var newXInv = 1 - newXPct;

            // Black with alpha only; in the example the stops are 9 and 45 (10·0.9 and 50·0.9),
            // fading to clear at the fold edge.
            var sgc = new GradientStopCollection();
            sgc.Add(new GradientStop { Offset = 0, Color = new Color { A = (byte)((double)10 * (newXInv)) } });
            sgc.Add(new GradientStop { Offset = 0.8, Color = new Color { A = (byte)((double)50 * (newXInv)) } });
            sgc.Add(new GradientStop { Offset = 1, Color = new Color { A = 0 } });

            // The brush angle follows the fold's tilt: theta π/4 gives 45 degrees.
            var linearGradientBrush = new LinearGradientBrush(sgc, 90 - ((theta*180)/(Math.PI)));
            linearGradientBrush.StartPoint = ConvertGradientPoint(new Point(0, 1));
            linearGradientBrush.EndPoint = ConvertGradientPoint(new Point(newX/_pageWidth,
                                                                             1 - (newY/_pageHeight)));

            // With the pointer at or below the bottom edge, the shadow runs from the top-left
            // instead, scaled by how far the fold reaches along the top edge.
            if (mousePosition.Y >= _pageHeight)
            {
                linearGradientBrush.StartPoint = ConvertGradientPoint(new Point(0, 0));
                var newMod = Math.Sin(oppositeTheta)*topIntersection;

                var newMod2 = Math.Sin(oppositeTheta)*newMod;
                var newMod3 = Math.Cos(oppositeTheta)*newMod;

                linearGradientBrush.EndPoint = ConvertGradientPoint(new Point(newMod2/_pageWidth, newMod3/_pageHeight));
            }

            CornerShadowBrush = linearGradientBrush;

            // The front-face shadow stays clear up to newXPct and darkens to alpha 120 at the far
            // end. It runs from the page's corner toward the fold, in relative brush units
            // mirrored like the corner shadow.
            if (DisplayShadow)
            {
                // Let the left object also have a shadow
                var leftShadow = new LinearGradientBrush();
                leftShadow.GradientStops.Add(new GradientStop { Offset = 0, Color = new Color() });
                leftShadow.GradientStops.Add(new GradientStop { Offset = 1 * (newXPct), Color = new Color() });
                leftShadow.GradientStops.Add(new GradientStop { Offset = 1, Color = new Color { A = (byte)120 } });

                leftShadow.StartPoint = ConvertGradientPoint(new Point(1, 1));
                leftShadow.EndPoint = ConvertGradientPoint(new Point(1 - (newX / _pageWidth), 1 - (newY / _pageHeight)));

                if (mousePosition.Y >= _pageHeight)
                {
                    leftShadow.StartPoint = ConvertGradientPoint(new Point(1, 0));
                    linearGradientBrush.StartPoint = ConvertGradientPoint(new Point(0, 0));
                    var newMod = Math.Sin(oppositeTheta) * topIntersection;

                    var newMod2 = Math.Sin(oppositeTheta) * newMod;
                    var newMod3 = Math.Cos(oppositeTheta) * newMod;

                    leftShadow.EndPoint = ConvertGradientPoint(new Point(1 - (newMod2 / _pageWidth), (newMod3 / _pageHeight)));
                }
                ShadowBrush = leftShadow;
            }
            else
            {
                ShadowBrush = new SolidColorBrush {Color = Colors.Transparent};
            }
        }

        /// <summary>
        /// Same mirroring as ConvertPoint, but in the 0–1 relative space that brush points use.
        /// CenterRight falls to the default, like BottomRight.
        /// </summary>
        private Point ConvertGradientPoint(Point point)
        {
            switch(_mousePageLocation)
            {
                case PageLocation.TopRight:
                    return new Point(point.X, 1 - point.Y);
                case PageLocation.BottomRight:
                    return point;
                case PageLocation.BottomLeft:
                    return new Point(1 - point.X, point.Y);
                case PageLocation.TopLeft:
                    return new Point(1 - point.X, 1 - point.Y);
                case PageLocation.CenterLeft:
                    return new Point(1 - point.X, point.Y);
                default:
                    return point;
            }
        }


        /// <summary>
        /// Builds the left page clip.
        /// </summary>
        /// <param name="point">The mouse point.</param>
        /// <param name="topIntersection">Height from the corner to the top edge.</param>
        /// <param name="rightIntersection">Width from the corner to the right edge.</param>
        /// <param name="bottomIntersection">Width from the corner to the bottom edge.</param>
        /// <returns>Page clip geometry</returns>
        private PathGeometry BuildLeftClip(Point point, double topIntersection, double rightIntersection, double bottomIntersection)
        {
            // Front face minus the folded triangle. For the (240,440) example this is (0,0),
            // (300,0), (300,440), (240,500), (0,500).
            var pathGeometry = new PathGeometry();

            var pathFigure = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true };
            pathFigure.Segments.Add(new LineSegment { Point = new Point(_pageWidth, 0) });
            pathFigure.Segments.Add(new LineSegment { Point = new Point(_pageWidth, (_pageHeight - rightIntersection)) });
            pathFigure.Segments.Add(new LineSegment { Point = new Point((_pageWidth - bottomIntersection), _pageHeight) });
            pathFigure.Segments.Add(new LineSegment { Point = new Point(0, _pageHeight) });

            // Once the fold reaches the top edge, the visible front is the quadrilateral left of
            // it. At a completed turn bottomIntersection and topIntersection both equal the width,
            // so this collapses to zero area and the front is hidden.
            if (point.Y >= _pageHeight || rightIntersection > _pageHeight)
            {
                pathFigure = new PathFigure { StartPoint = new Point((_pageWidth - bottomIntersection), _pageHeight), IsClosed = true };
                pathFigure.Segments.Add(new LineSegment { Point = new Point(0, _pageHeight) });
                pathFigure.Segments.Add(new LineSegment { Point = new Point(0, 0) });
                pathFigure.Segments.Add(new LineSegment { Point = new Point((_pageWidth - topIntersection), 0) });
            }

            pathFigure = ConvertPathFigure(pathFigure);

            pathGeometry.Figures.Add(pathFigure);

            return pathGeometry;
        }

        /// <summary>
        /// Builds the right page clip.
        /// </summary>
        /// <param name="point">The mouse point.</param>
        /// <param name="topIntersection">Height from the corner to the top edge.</param>
        /// <param name="rightIntersection">Width from the corner to the right edge.</param>
        /// <param name="bottomIntersection">Width from the corner to the bottom edge.</param>
        /// <returns>Page clip geometry</returns>
        private PathGeometry BuildRightClip(Point point, double topIntersection, double rightIntersection, double bottomIntersection)
        {
            // Back-face region in the back face's own coordinates, drawn against the bottom-left
            // corner, where BuildTransform pivots it. It is the folded triangle mirrored: in the
            // example (60,500), (0,500), (0,440).
            var pathGeometry = new PathGeometry();

            var pathFigure = new PathFigure { StartPoint = new Point(bottomIntersection, _pageHeight), IsClosed = true };
            pathFigure.Segments.Add(new LineSegment { Point = new Point(0, _pageHeight) });
            pathFigure.Segments.Add(new LineSegment { Point = new Point(0, _pageHeight - rightIntersection) });

            // Large folds become a quadrilateral up to the top edge; at a completed turn it spans
            // the whole page.
            if (point.Y >= _pageHeight || rightIntersection > _pageHeight)
            {
                pathFigure = new PathFigure { StartPoint = new Point(bottomIntersection, _pageHeight), IsClosed = true };
                pathFigure.Segments.Add(new LineSegment { Point = new Point(0, _pageHeight) });
                pathFigure.Segments.Add(new LineSegment { Point = new Point(0, 0) });
                pathFigure.Segments.Add(new LineSegment { Point = new Point(topIntersection, 0) });
            }

            pathFigure = ConvertPathFigure(pathFigure);

            pathGeometry.Figures.Add(pathFigure);

            return pathGeometry;
        }

        /// <summary>
        /// Builds a new mirrored figure rather than editing the points in place. Only line segments
        /// are carried over, and both clip builders use nothing else.
        /// </summary>
        private PathFigure ConvertPathFigure(PathFigure pathFigure)
        {
            PathFigure newPathFigure = new PathFigure {StartPoint = ConvertPoint(pathFigure.StartPoint), IsClosed = true};
            foreach (var segment in pathFigure.Segments)
            {
                var line = segment as LineSegment;
                if(line != null)
                {
                    newPathFigure.Segments.Add(new LineSegment {Point = ConvertPoint(line.Point)});
                }
            }
            return newPathFigure;
        }


        /// <summary>
        /// Builds the transformation needed to change the page turning edge.
        /// </summary>
        /// <param name="point">The mouse point.</param>
        /// <param name="cornerHeight">Height from the bottom edge to the corner clip left side.</param>
        /// <param name="cornerWidth">Width from the right edge to the corner clip left side.</param>
        /// <param name="bottomIntersection">Width from the corner to the bottom edge.</param>
        /// <param name="oppositeTheta">The alpha angle.</param>
        /// <returns>Transformation for the page corner</returns>
        private Transform BuildTransform(Point point, double cornerHeight, double cornerWidth, double bottomIntersection, double oppositeTheta)
        {
            // Rotation is applied before translation, in TransformGroup order. In the example,
            // rotating (0,500) by 90 degrees about (0,500) leaves it there, and translating by
            // (240,−60) puts the tip at (240,440), under the pointer.
            var translateTransform = new TranslateTransform();

            // Below the bottom line the fold opens the other way, so the vertical offset and,
            // further down, the angle change sign.
            if (point.Y > _pageHeight)
            {
                cornerHeight *= -1;
            }

            // At a completed turn this is 300 − 300 − 300 = −300, one page width to the left, so
            // the back face lies on the facing side.
            translateTransform.X = _pageWidth - bottomIntersection - cornerWidth;

            switch (_mousePageLocation)
            {
                case PageLocation.TopRight:
                    translateTransform.Y = cornerHeight;
                    break;
                case PageLocation.BottomRight:
                    translateTransform.Y = -cornerHeight;
                    break;
                case PageLocation.BottomLeft:
                    translateTransform.Y = -cornerHeight;
                    translateTransform.X *= -1;
                    break;
                case PageLocation.TopLeft:
                    translateTransform.Y = cornerHeight;
                    translateTransform.X *= -1;
                    break;
                case PageLocation.CenterRight:
                    translateTransform.Y = -cornerHeight;
                    break;
                case PageLocation.CenterLeft:
                    translateTransform.Y = -cornerHeight;
                    translateTransform.X *= -1;
                    break;
            }

            // Pivots on the bottom-left corner, where BuildRightClip anchors the fold; top corners
            // move the pivot to y = 0 and left corners to x = width, and one mirror axis also
            // reverses the angle.
            var rotate = new RotateTransform();
            rotate.CenterX = 0;
            rotate.CenterY = _pageHeight;

            if (point.Y > _pageHeight)
            {
                oppositeTheta *= -1;
            }

            rotate.Angle = oppositeTheta * (180 / Math.PI);

            switch (_mousePageLocation)
            {
                case PageLocation.TopRight:
                    rotate.CenterY = 0;
                    rotate.Angle = 360 - rotate.Angle;
                    break;
                case PageLocation.BottomLeft:
                    rotate.CenterX = _pageWidth;
                    rotate.Angle = 360 - rotate.Angle;
                    break;
                case PageLocation.TopLeft:
                    rotate.CenterX = _pageWidth;
                    rotate.CenterY = 0;
                    break;
                case PageLocation.CenterLeft:
                    rotate.CenterX = _pageWidth;
                    rotate.Angle = 360 - rotate.Angle;
                    break;
            }
            

            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(rotate);
            transformGroup.Children.Add(translateTransform);
            return transformGroup;
        }

        /// <summary>
        /// Plain Euclidean distance; the Abs calls do not change the squares.
        /// </summary>
        private static double Distance(Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow(Math.Abs(p1.X - p2.X), 2) + Math.Pow(Math.Abs(p1.Y - p2.Y), 2));
        }

        /// <summary>
        /// Gets the page clip.
        /// </summary>
        public Geometry PageClip
        {
            get { return _pageClip; }
            private set
            {
                _pageClip = value;
                OnPropertyChanged("PageClip");
            }
        }

        /// <summary>
        /// Gets the corner clip.
        /// </summary>
        public Geometry CornerClip
        {
            get { return _cornerClip; }
            private set
            {
                _cornerClip = value;
                OnPropertyChanged("CornerClip");
            }
        }

        /// <summary>
        /// Gets the corner transform.
        /// </summary>
        public Transform CornerTransform
        {
            get { return _cornerTransform; }
            private set
            {
                _cornerTransform = value;
                OnPropertyChanged("CornerTransform");
            }
        }

        /// <summary>
        /// Defines whether the turn of this page is currently certain to complete
        /// </summary>
        public bool IsTurningPage
        {
            get { return _turningPage; }
            private set
            {
                _turningPage = value;
            }
        }

        /// <summary>
        /// Defines whether the turn of this page is closing
        /// </summary>
        public bool IsClosing
        {
            get { return _closingPage; }
        }

        /// <summary>
        /// Gets or sets the top content.
        /// </summary>
        /// <value>The top content.</value>
        public BookPage TopContent
        {
            get { return _topContent; }
            internal set
            {
                _topContent = value;
                OnPropertyChanged("TopContent");
            }
        }

        /// <summary>
        /// Gets or sets the bottom content.
        /// </summary>
        public BookPage BottomContent
        {
            get { return _bottomContent; }
            internal set
            {
                _bottomContent = value;
                OnPropertyChanged("BottomContent");
            }
        }

        /// <summary>
        /// Gets the corner shadow brush.
        /// </summary>
        public Brush CornerShadowBrush
        {
            get { return _cornerShadowBrush; }
            private set
            {
                _cornerShadowBrush = value;
                OnPropertyChanged("CornerShadowBrush");
            }
        }
        /// <summary>
        /// Gets the shadow brush.
        /// </summary>
        public Brush ShadowBrush
        {
            get { return _shadowBrush; }
            private set
            {
                _shadowBrush = value;
                OnPropertyChanged("ShadowBrush");
            }
        }

        /// <summary>
        /// Gets or sets the page number template.
        /// </summary>
        /// <value>The page number template.</value>
        public DataTemplate PageNumberTemplate
        {
            // Reads from the top page first and falls back to the bottom one; the setter writes to
            // both pages that are present.
            get 
            { 
                if (TopContent != null)
                {
                    return TopContent.PageNumberTemplate;
                }
                else if (BottomContent != null)
                {
                    return BottomContent.PageNumberTemplate;
                }
                return null;
            }
            internal set 
            { 
                if (TopContent != null)
                {
                    TopContent.PageNumberTemplate = value;
                }
                if (BottomContent != null)
                {
                    BottomContent.PageNumberTemplate = value;
                }
            }
        }

        /// <summary>
        /// This is the animation target; each value change recomputes all clips, transforms and
        /// brushes.
        /// </summary>
        internal static readonly DependencyProperty CornerPointProperty = DependencyProperty.Register(
            "CornerPoint",
            typeof(Point),
            typeof(BookLeaf),
            new PropertyMetadata(OnCornerPointChanged));

        /// <summary>
        /// Holds the lifted corner's position in the canonical bottom-right frame, not in screen
        /// coordinates.
        /// </summary>
        internal Point CornerPoint
        {
            get { return (Point)GetValue(CornerPointProperty); }
            set { SetValue(CornerPointProperty, value); }
        }

        private static void OnCornerPointChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BookLeaf)d).OnCornerPointChanged();
        }

        private void OnCornerPointChanged()
        {
            CalculateClipsAndTransforms(CornerPoint);
        }

        /// <summary>
        /// Decides which regions GetBookCorner reports and which way a release must move to cancel.
        /// </summary>
        internal PageFixedEdge FixedEdge
        {
            get;
            set;
        }

        private BookPage _topContent;
        private BookPage _bottomContent;
        private Geometry _pageClip;
        private Geometry _cornerClip;
        private Transform _cornerTransform;
        private Brush _cornerShadowBrush;
        private Brush _shadowBrush;
        /// <summary>
        /// Pixel size that all geometry is computed in; SizeChanged overwrites it with the actual
        /// size.
        /// </summary>
        private double _pageWidth;
        private double _pageHeight;
        private bool _isMouseDown;
        /// <summary>
        /// Current corner or edge region. It chooses every frame mapping, so it stays set during a
        /// return animation until the Completed handler clears it.
        /// </summary>
        private PageLocation _mousePageLocation = PageLocation.None;
        private double _mouseOverCornerDistance;
        /// <summary>
        /// Previous and latest pointer positions; their X difference at release decides between
        /// turning and falling back.
        /// </summary>
        private Point _previousMousePoint;
        private Point _currentMousePoint;
        private Storyboard _storyboard;
        private PointAnimation _pointAnimation;
        /// <summary>
        /// True while a return or turn animation runs; hover, drag, press and release handling all
        /// skip while it is set.
        /// </summary>
        private bool _closingPage = false;
        private bool _turningPage;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Called by the clip, transform, brush and content setters so templates bound to these
        /// values redraw as the corner animates.
        /// </summary>
        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

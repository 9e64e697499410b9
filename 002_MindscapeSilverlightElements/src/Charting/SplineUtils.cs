/*
 * Builds a smooth curve through a list of points as a PathGeometry holding one PathFigure with one
 * PolyLineSegment. CreateSpline walks the points in overlapping groups of four and passes each
 * group to Segment, which samples one cubic piece between the middle two points and appends the
 * samples to the shared polyline. The figure's start point plus these appended samples form the
 * whole curve, in input order.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Mindscape.SilverlightElements.Charting
{
  internal class SplineUtils
  {
			#region Private Utility Methods

				internal static PathGeometry CreateSpline(PointCollection pts, double tension, DoubleCollection tensions, bool isClosed, bool isFilled, double tolerance)
				{
					// A null or empty list yields null, and a single point yields a figure with
					// only a start point and no samples.
					if (pts == null || pts.Count < 1)
					{
						return null;
					}

					var pls = new PolyLineSegment();

					var pf = new PathFigure();
					pf.IsClosed = isClosed;
					pf.IsFilled = isFilled;
					pf.StartPoint = pts[0];

					pf.Segments.Add( pls );

					var pg = new PathGeometry();
					pg.Figures.Add( pf );

					if ( pts.Count < 2 )
					{
						return pg;
					}

					if ( pts.Count == 2 )
					{
						if ( !isClosed )
						{
							Segment( pls.Points, pts[0], pts[0], pts[1], pts[1], tension, tension, tolerance );
						}
						else
						{
							Segment(pls.Points, pts[1], pts[0], pts[1],  pts[0], tension, tension, tolerance);
							Segment(pls.Points, pts[0], pts[1], pts[0], pts[1], tension, tension, tolerance);
						}

					}

					else
					{
						var useTensions = tensions != null && tensions.Count > 0;

						for ( int i = 0; i < pts.Count; ++i )
						{
							// Per-point tensions cycle when there are fewer tensions than points:
							// with tensions {0.2, 0.5}, point 1 uses 0.5 and then 0.2.
							double t1 = useTensions ? tensions[i % tensions.Count] : tension;
							double t2 = useTensions ? tensions[(i + 1) % tensions.Count] : tension;

							if ( i == 0 )
							{
								// An open curve reuses the first point as its outer neighbour, so
								// the start tangent is tension times (pts[1] - pts[0]); a closed
								// curve wraps around to the last point instead.
								Segment( pls.Points, (isClosed) ? pts[pts.Count - 1] : pts[0], pts[0], pts[1], pts[2], t1, t2, tolerance );

							}
							else if ( i == pts.Count - 2 )
							{
								Segment( pls.Points, pts[i - 1], pts[i], pts[i + 1], (isClosed) ? pts[0] : pts[i + 1], t1, t2, tolerance );

							}
							else if ( i == pts.Count - 1 )
							{
								// The last point starts a segment only when the curve is closed,
								// joining it back to pts[0].
								if ( isClosed )
								{
									Segment( pls.Points, pts[i - 1], pts[i], pts[0], pts[1], t1, t2, tolerance );
								}

							}
							else
							{
								Segment( pls.Points, pts[i - 1], pts[i], pts[i + 1], pts[i + 2], t1, t2, tolerance );

							}
						}
					}

					return pg;
				}

				/// <summary>
				/// Evaluates a cubic a*d^3 + b*d^2 + c*d + pt1 whose tangents are T1*(pt2 - pt0) at
				/// pt1 and T2*(pt3 - pt1) at pt2; at d = 1 the terms sum exactly to pt2.
				/// </summary>
				internal static void Segment( PointCollection points, Point pt0, Point pt1, Point pt2, Point pt3, double T1, double T2, double tolerance )
				{
					double cx1 = T1*(pt2.X - pt0.X);
					double cy1 = T1*(pt2.Y - pt0.Y);

					var cx2 = T2*(pt3.X - pt1.X);
					var cy2 = T2*(pt3.Y - pt1.Y);

				  var ax = cx1 + cx2 + 2.0*pt1.X - 2.0*pt2.X;
					var ay = cy1 + cy2 + 2.0*pt1.Y - 2.0*pt2.Y;

				  var bx = ( -2.0*cx1 - cx2 - 3.0*pt1.X + 3.0*pt2.X );
					var by = ( -2.0*cy1 - cy2 - 3.0*pt1.Y + 3.0*pt2.Y );

				  var feet = new Point(cx1, cy1);
					var b = new Point(pt1.X, pt1.Y);

					// The sample count is the Manhattan distance divided by tolerance: from (0,0)
					// to (10,0) with tolerance 0.5 gives 20, adding 19 samples at d = 1/19 through
					// 1, the last one being pt2.
					int numDivisions = (int) ((Math.Abs(pt1.X - pt2.X) + Math.Abs(pt1.Y - pt2.Y))/tolerance);

					for ( int i = 1; i < numDivisions; ++i )
					{
						var d = i/((double) (numDivisions - 1));
						var p = new Point((ax*d*d*d) + (bx*d*d) + feet.X*d + b.X, (ay*d*d*d) + (by*d*d) + feet.Y*d + b.Y);

						points.Add( p );
					}
				}

				#endregion
  }
}

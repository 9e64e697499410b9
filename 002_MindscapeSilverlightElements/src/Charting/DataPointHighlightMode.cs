/*
 * Declares the three data point highlight choices: None, MouseOver and ClosestXValue.
 */
using Mindscape.SilverlightElements.Charting;

namespace Mindscape.SilverlightElements.Charting
{
	public enum DataPointHighlightMode
	{
		None,
		MouseOver,
		ClosestXValue
	}
}

using System.Windows;

namespace Mindscape.SilverlightElements.Charting
{
	/// <summary>
	/// Declares six legend placements: the four edges, Center, and None.
	/// </summary>
	public enum LegendPosition
	{
		Left,
		Right,
		Top,
		Bottom,
		Center,
		None
	}
}

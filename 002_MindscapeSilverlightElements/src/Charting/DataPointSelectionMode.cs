using System;
using Mindscape.SilverlightElements.Charting;
using System.Windows.Controls.DataVisualization.Charting;

namespace Mindscape.SilverlightElements.Charting
{
	public enum DataPointSelectionMode
	{
		None,
		Single,
		Multiple,
		All
	}
}

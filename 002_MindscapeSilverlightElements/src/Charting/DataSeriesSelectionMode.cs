/*
 * Declares the two series selection choices: SingleDataPoint and Multiple.
 */
using System;
using Mindscape.SilverlightElements.Charting;

namespace Mindscape.SilverlightElements.Charting
{
	public enum DataSeriesSelectionMode
	{
		SingleDataPoint,
		Multiple
	}
}

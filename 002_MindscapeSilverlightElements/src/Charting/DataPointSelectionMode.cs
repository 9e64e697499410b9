/*
 * Declares the four data point selection choices, from None through Single and Multiple to All.
 */
using System;
using Mindscape.SilverlightElements.Charting;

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

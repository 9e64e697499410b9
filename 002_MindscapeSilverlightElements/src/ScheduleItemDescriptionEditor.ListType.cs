/*
 * Declares the two list kinds, Ordered and Unordered.
 */
namespace Mindscape.SilverlightElements
{
	public enum ListType
	{
		Ordered,
		Unordered
	}
}

/*
 * Declares the ordinal occurrences First through Fourth, plus Last.
 */
namespace Mindscape.SilverlightElements
{
	public enum Occurrence
	{
		First,
		Second,
		Third,
		Fourth,
		Last
	}
}

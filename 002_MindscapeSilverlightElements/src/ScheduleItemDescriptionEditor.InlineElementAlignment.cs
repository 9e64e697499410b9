/*
 * Declares inline element alignments: Top, Middle, Bottom, or laid out as a Block.
 */
namespace Mindscape.SilverlightElements
{
	public enum InlineElementAlignment
	{
        Top,
        Middle,
        Bottom,
        Block
	}
}

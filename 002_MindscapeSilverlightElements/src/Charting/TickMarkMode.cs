/*
 * Declares whether tick marks are Stationary or Movable.
 */
namespace Mindscape.SilverlightElements.Charting
{
    public enum TickMarkMode
    {
        Stationary,
        Movable
    }
}

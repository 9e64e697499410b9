using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq
{
	/// <summary>
	/// Utility methods for working with LightSpeed's Page object.
	/// </summary>
	internal static class PageUtils
	{
		/// <summary>
		/// Advance the page offset by <paramref name="offset"/>; if the current Page instance is null then
		/// a new Page instance will be created.  Note that this method doesn't *actually* alter the supplied
		/// Page instance, but replaces the query's page instance with a new Page instance with the adjusted start record.
		/// </summary>
		/// <param name="current">The current Page instance applicable to the query; may be null</param>
		/// <param name="offset">The number of records to advance the Offset by</param>
		/// <returns>The new Page instance to use for the query.</returns>
		internal static Page SafeAdvanceBy(this Page current, int offset) {
			return current == null ? Page.Offset(offset) : current.AdvanceBy(offset);
		}

		/// <summary>
		/// Limit the page size; if the current Page instance is null then
		/// a new Page instance will be created.  Note that this method doesn't *actually* alter the supplied
		/// Page instance, but replaces the query's page instance with a new Page instance with the adjusted limit.
		/// </summary>
		/// <param name="current">The current Page instance applicable to the query; may be null</param>
		/// <param name="limit">The new limit (page size)</param>
		/// <returns>The new Page instance to use for the query.</returns>
		internal static Page SafeLimitTo(this Page current, int limit) {
			return current == null ? Page.Limit(limit) : current.LimitTo(limit);
		}
	}
}

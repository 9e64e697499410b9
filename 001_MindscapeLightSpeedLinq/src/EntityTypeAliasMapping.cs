namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// The aliases given to the two sides of a join.
    /// </summary>
    internal class EntityTypeAliasMapping
    {
        public string Lhs { get; set; }

        public string Rhs { get; set; }
    }
}

namespace Mindscape.LightSpeed.Linq
{
    using Mindscape.LightSpeed.Querying;

    /// <summary>
    /// An identifier whose entity type alias is known only once the lambda parameter it came from is mapped.
    /// </summary>
    internal class UnresolvedExpressionWithParameter
    {
        public string Parameter { get; set; }

        public IdentifierExpression Expression { get; set; }
    }
}

namespace Mindscape.LightSpeed.Linq.Plan
{
    // node types of the query plans; MultipleQueryPlan uses 1301, GroupResultsPlan 1305
    internal enum LinqExpressionType
    {
        SingleQueryPlan = 1300
    }
}

namespace Mindscape.LightSpeed.Linq
{
    using System;

    using Mindscape.LightSpeed.Querying;

    internal class RangeVariable
    {
        public Type DeclaringType { get; set; }

        public string Name { get; set; }

        public Type EntityType { get; set; }

        public IAttributePathExpression Identifier { get; set; }

        public RangeVariableScope Scope { get; set; }

        public bool TraverseAssociations { get;set ; }

        //// There's no identifier if we've forwarded the range variable through a select projection
        public bool IsForwarding
        {
            get { return this.Identifier == null; }
        }
    }
}

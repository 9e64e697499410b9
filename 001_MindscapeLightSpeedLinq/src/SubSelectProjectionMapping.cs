using System;

namespace Mindscape.LightSpeed.Linq
{
	/// <summary>
	/// Describes a named collection of projected entities, retrieved by a subselect.
	/// </summary>
	class SubSelectProjectionMapping
	{
		private Delegate _compiledProjector;

		public Type ProjectedType { get; set; }
		public string Name { get; set; }
		public Type EntityType { get; set; }
		public System.Linq.Expressions.LambdaExpression Projector { get; set; }

		public Delegate CompiledProjector
		{
			get
			{
				if (_compiledProjector == null)
				{
					_compiledProjector = Projector.Compile();
				}

				return _compiledProjector;
			}
		}
	}
}

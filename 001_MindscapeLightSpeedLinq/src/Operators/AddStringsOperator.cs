namespace Mindscape.LightSpeed.Linq.Operators
{
	/// <summary>
	/// String concatenation, for string + string and string.Concat.
	/// </summary>
	internal sealed class AddStringsOperator : FunctionOperator
	{
		public static readonly AddStringsOperator Instance = new AddStringsOperator();

		private AddStringsOperator()
			: base("CONCAT")
		{
		}
	}
}

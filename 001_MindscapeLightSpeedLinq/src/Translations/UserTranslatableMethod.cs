/*
 * Adapts a registered server function descriptor to FunctionBase, so a method found by the server
 * function lookup translates to the descriptor's SQL function name and implicit argument index.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
    internal class UserTranslatableMethod : FunctionBase
    {
        private readonly ServerFunctionDescriptor _descriptor;

        public UserTranslatableMethod(ServerFunctionDescriptor descriptor)
        {
            _descriptor = descriptor;
        }

        protected override string GetFunctionName(DataProvider dataProvider)
        {
            return _descriptor.SqlFunctionName;
        }

        protected override int GetImplicitArgumentIndex(DataProvider dataProvider)
        {
            return _descriptor.ImplicitArgumentIndex;
        }
    }
}

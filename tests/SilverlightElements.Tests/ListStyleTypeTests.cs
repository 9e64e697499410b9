using Mindscape.SilverlightElements.Internal;
using Xunit;

namespace Mindscape.SilverlightElements.Tests
{
    public class ListStyleTypeTests
    {
        [Fact]
        public void RomanNumbering()
        {
            Assert.Equal("MCMXCIV.", RomanListStyleType.UpperInstance.GetString(1994));
            Assert.Equal("xiv.", RomanListStyleType.LowerInstance.GetString(14));
        }
    }
}

/*
 * Checks that tick spacing rounds to a step of 1, 2, 5 or 10 times a power of ten, though not
 * always to the nearest step: 230 gives 500.
 */
using Xunit;

namespace Mindscape.SilverlightElements.Tests
{
    public class NumericalUtilsTests
    {
        [Theory]
        [InlineData(0.03, 0.05)]
        [InlineData(0.15, 0.2)]
        [InlineData(1.2, 1)]
        [InlineData(1.7, 2)]
        [InlineData(7, 10)]
        [InlineData(12, 10)]
        [InlineData(230, 500)]
        public void TickSpacingRoundsToOneTwoFiveOrTen(double spacing, double expected)
        {
            Assert.Equal(expected, NumericalUtils.CalculateTickMarkSpacing(spacing), 10);
        }
    }
}

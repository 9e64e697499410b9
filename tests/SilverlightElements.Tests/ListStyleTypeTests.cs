/*
 * Checks the list marker strings: roman and alphabetic markers in both cases, plain and
 * zero-padded decimals, all ending in a period, and the disc bullet, which gives an empty string.
 */
using Mindscape.SilverlightElements.Internal;
using Xunit;

namespace Mindscape.SilverlightElements.Tests
{
    public class ListStyleTypeTests
    {
        [Fact]
        public void RomanNumbering()
        {
            // 1994 is M, CM, XC, IV; 3999 is the largest value accepted and 4000 throws, while 0
            // gives only the period.
            Assert.Equal("MCMXCIV.", RomanListStyleType.UpperInstance.GetString(1994));
            Assert.Equal("mmmcmxcix.", RomanListStyleType.LowerInstance.GetString(3999));
            Assert.Equal(".", RomanListStyleType.LowerInstance.GetString(0));
            Assert.Throws<System.ArgumentException>(() => RomanListStyleType.UpperInstance.GetString(4000));
        }

        [Fact]
        public void AlphaNumberingCarriesPastZ()
        {
            var lower = AlphaListStyleType.LowerInstance;
            Assert.Equal("z.", lower.GetString(26));
            // Letters count in base 26 with no zero digit: 27 is aa, 52 is az, and 702 = 26 * 26 +
            // 26 is zz.
            Assert.Equal("aa.", lower.GetString(27));
            Assert.Equal("az.", lower.GetString(52));
            Assert.Equal("zz.", lower.GetString(702));
            Assert.Equal("AB.", AlphaListStyleType.UpperInstance.GetString(28));
        }

        [Fact]
        public void DecimalLeadingZeroAndUnorderedNumbering()
        {
            Assert.Equal("7.", DecimalListStyleType.Instance.GetString(7));
            Assert.Equal("07.", LeadingZeroListStyleType.Instance.GetString(7));
            // 7 is padded to two digits, while 10 already has two and is left alone.
            Assert.Equal("10.", LeadingZeroListStyleType.Instance.GetString(10));
            Assert.Equal("", DiscType.Instance.GetString(3));
        }
    }
}

using System.Globalization;
using Draberel.Common.CommonUtilities;
using Xunit;
using static Draberel.Common.CommonUtilities.CommonUtilities;

namespace Draberel.Common.Tests
{
    public class CultureTests
    {
        [Fact]
        public void CultureContextSetsAndRestoresTheCultures()
        {
            using var callers = new CultureContext(CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentCulture.Name);
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            CultureInfo.CurrentCulture = new CultureInfo("pl-PL");
            using (new CultureContext("cs", "no-such-culture"))
            {
                Assert.Equal("cs-CZ", CultureInfo.CurrentUICulture.Name);
                Assert.Equal("en-US", CultureInfo.CurrentCulture.Name);
            }
            Assert.Equal("de-DE", CultureInfo.CurrentUICulture.Name);
            Assert.Equal("pl-PL", CultureInfo.CurrentCulture.Name);

            using (new CultureContext(new Cultures("sk-SK", "sk-SK")))
                Assert.Same(CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture);
            using (new CultureContext((string)null))
            {
                Assert.Equal("en-US", CultureInfo.CurrentUICulture.Name);
                Assert.Equal("pl-PL", CultureInfo.CurrentCulture.Name);
            }
            Assert.Equal("de-DE", CultureInfo.CurrentUICulture.Name);
        }

        [Fact]
        public void CultureNamesExpandShrinkAndFallBack()
        {
            Assert.Equal("cs-CZ", ExpandCulture("cs"));
            Assert.Equal("fr", ExpandCulture("fr"));
            Assert.Equal("sk", ShrinkCulture("sk-SK"));
            Assert.Equal("sk-sk", ShrinkCulture("sk-sk"));
            Assert.Equal("de-DE", GetSupportedCultureName("de"));
            Assert.Equal("uk-UA", GetSupportedCultureName("uk-UA"));
            Assert.Equal("en-US", GetSupportedCultureName("fr-FR"));
        }

        [Fact]
        public void CurrencyFormatTakesSymbolsPerCurrencyAndSeparatorsFromTheCurrentCulture()
        {
            using (new CultureContext("en-US", "en-US"))
            {
                Assert.Equal("1,234.50 Kč", 1234.5m.ToString("C", GetCurrencyFormatInfo("CZK")).Replace('\u00a0', ' '));
                Assert.Equal("-$5.00", (-5m).ToString("C", GetCurrencyFormatInfo("USD")));
                Assert.Equal("XYZ", GetCurrencyFormatInfo("XYZ").CurrencySymbol);
                Assert.Equal("€", GetCurrencyFormatInfo("EUR").CurrencySymbol);
            }
        }

        [Theory]
        [InlineData("chata", "cs", "Ch")]
        [InlineData("cesta", "cs", "C")]
        [InlineData("dzban", "sk", "Dz")]
        [InlineData("chata", null, "C")]
        [InlineData("abc", null, "A")]
        [InlineData("číslo", "en", "C")]
        [InlineData("1st", null, "1")]
        [InlineData("", "cs", "")]
        public void FirstPrimaryLetterPrefersDigraphs(string text, string language, string expected)
        {
            Assert.Equal(expected, text.GetFirstPrimaryLetter(language));
        }
    }
}

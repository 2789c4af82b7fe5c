/*
 * Covers string and TimeSpan extension helpers. Some compare strings while optionally folding case
 * and stripping diacritics; others trim, capitalize and turn text into a stream. FormatTimeSpan
 * rounds to the smallest unit in its format before formatting. Strip floors toward negative
 * infinity, while RoundTo rounds to the nearest unit with halves going to even.
 */
using System;
using System.Globalization;
using Xunit;
using static Draberel.Common.TimeSpanExtensions;

namespace Draberel.Common.Tests
{
    public class TextAndTimeTests
    {
        [Fact]
        public void ContainsAndStartsWithCanIgnoreCaseAndDiacritics()
        {
            // Arguments: ignore case, ignore diacritics; both are needed here, since ignoring case
            // alone still leaves "ť" unequal to "t".
            Assert.True("Příliš žluťoučký kůň".Contains("ZLUTOUCKY", true, true));
            Assert.False("Příliš žluťoučký kůň".Contains("zlutoucky", true, false));
            Assert.False("Příliš".Contains("PŘÍ", false, true));
            // An empty search string matches any text.
            Assert.True("anything".Contains("", false, false));
            Assert.True("Čaj".StartsWith("caj", true, true));
            // StartsWith is anchored at the start, so a match later in the text does not count.
            Assert.False("Čaj".StartsWith("aj", true, true));
            Assert.True("Hello".Contains("ELL", StringComparison.OrdinalIgnoreCase));
            Assert.Throws<ArgumentNullException>(() => "Hello".Contains(null, StringComparison.Ordinal));
            // An undefined StringComparison value is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => "Hello".Contains("H", (StringComparison)42));
        }

        [Fact]
        public void TextHelpersTrimRemoveDiacriticsAndCapitalize()
        {
            Assert.Equal("cafe creme", "café crème".RemoveDiacritics());
            // Removes only one trailing occurrence, and leaves text with a different ending
            // unchanged.
            Assert.Equal("a.txt", "a.txt.txt".TrimEnd(".txt"));
            Assert.Equal("a.log", "a.log".TrimEnd(".txt"));
            // Only the first character is upper-cased; the rest are left as they are.
            Assert.Equal("HELLO world", "hELLO world".CapitalizeFirstChar());
            Assert.Throws<ArgumentNullException>(() => ((string)null).CapitalizeFirstChar());
            Assert.Throws<ArgumentException>(() => "".CapitalizeFirstChar());
            Assert.Equal("abc", new System.IO.StreamReader("abc".ToStream()).ReadToEnd());
        }

        /// <summary>
        /// 01:59:30 rounds up to 2:00 and 01:59:29 down to 1:59; HHH is total hours with a group
        /// separator (51 days 10 hours = 1234 hours); [-] shows the sign only for negative spans; a
        /// null format falls back to the standard TimeSpan text.
        /// </summary>
        [Theory]
        [InlineData("01:59:30", @"H\:mm", "2:00")]
        [InlineData("01:59:29", @"H\:mm", "1:59")]
        [InlineData("51.10:00:00", @"HHH\:mm", "1,234:00")]
        [InlineData("-01:30:00", @"[-]H\:mm", "-1:30")]
        [InlineData("01:30:00", @"[-]H\:mm", "1:30")]
        [InlineData("00:05:00", null, "00:05:00")]
        public void FormatTimeSpanFormatsTheRoundedSpan(string span, string format, string expected)
        {
            Assert.Equal(expected, TimeSpan.Parse(span, CultureInfo.InvariantCulture).FormatTimeSpan(format, CultureInfo.GetCultureInfo("en-US")));
        }

        [Fact]
        public void StripFloorsAndRoundToRoundsToTheUnit()
        {
            Assert.Equal(TimeSpan.FromHours(1), TimeSpan.FromMinutes(90).Strip(TimeSpanRounding.Hours));
            // -90 minutes floors to -2 hours, not -1.
            Assert.Equal(TimeSpan.FromHours(-2), TimeSpan.FromMinutes(-90).Strip(TimeSpanRounding.Hours));
            // 60 hours is 2.5 days and 84 hours is 3.5 days, so the halves go to the even
            // neighbours, 2 and 4.
            Assert.Equal(TimeSpan.FromDays(2), TimeSpan.FromHours(60).RoundTo(TimeSpanRounding.Days));
            Assert.Equal(TimeSpan.FromDays(4), TimeSpan.FromHours(84).RoundDays());
            // 91 seconds is about 1.52 minutes and rounds to 2; 2600 ms rounds to 3 seconds.
            Assert.Equal(TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(91).RoundMinutes());
            Assert.Equal(TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(2600).RoundSeconds());
        }
    }
}

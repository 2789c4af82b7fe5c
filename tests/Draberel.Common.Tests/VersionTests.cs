/*
 * Tests the version helpers. VersionCompare compares dotted version strings numerically, part by
 * part, with missing parts counted as zero, and VersionComparer sorts by the same rule.
 * TestVersionCompatiblity compares the major and minor parts within a tolerance, and
 * Version.ToInt32 packs major, minor and build into one integer.
 */
using System;
using System.Collections.Generic;
using Draberel.Common.CommonUtilities;
using Xunit;
using static Draberel.Common.CommonUtilities.CommonUtilities;

namespace Draberel.Common.Tests
{
    public class VersionTests
    {
        [Theory]
        [InlineData("1.0.1", VersionCompareOperators.Equal, "1.0.1.0", true)]
        [InlineData("1.1", VersionCompareOperators.Greater, "1.0.1.5", true)]
        [InlineData("2.1.0.0", VersionCompareOperators.Greater, "2..0.9.8", true)]
        [InlineData("1.2", VersionCompareOperators.Less, "1.10", true)]
        [InlineData("1.2", VersionCompareOperators.Less, "1.2", false)]
        [InlineData("1.2", VersionCompareOperators.LessOrEqual, "1.2.0", true)]
        [InlineData("1.3", VersionCompareOperators.LessOrEqual, "1.2", false)]
        [InlineData("1.2", VersionCompareOperators.GreaterOrEqual, "1.2", true)]
        [InlineData("1.1", VersionCompareOperators.GreaterOrEqual, "1.2", false)]
        [InlineData("1.2", VersionCompareOperators.Equal, "1.3", false)]
        [InlineData("", VersionCompareOperators.Equal, "0.0", true)]
        [InlineData("1,5", VersionCompareOperators.Equal, "1.5", true)]
        public void VersionCompareAppliesEachOperator(string left, VersionCompareOperators op, string right, bool expected)
        {
            Assert.Equal(expected, VersionCompare(left, op, right));
        }

        [Fact]
        public void VersionCompareRejectsUnknownOperatorsAndTextParts()
        {
            // An undefined operator throws a plain Exception, and a non-numeric part throws
            // FormatException.
            Assert.Throws<Exception>(() => VersionCompare("1", (VersionCompareOperators)9, "1"));
            Assert.Throws<FormatException>(() => VersionCompare("1.a", VersionCompareOperators.Equal, "1.0"));
        }

        [Fact]
        public void VersionComparerSortsNumerically()
        {
            var versions = new List<string> { "1.10", "1.2", "1.2.0.1", "0.9", "1.2.0" };
            versions.Sort(new VersionComparer());
            Assert.Equal(new[] { "0.9", "1.2", "1.2.0", "1.2.0.1", "1.10" }, versions);
        }

        /// <summary>
        /// True when majors match and the minors differ by at most the third argument (1.9 vs 1.10
        /// differ by 1); a different major, a missing minor part, a non-numeric part or null gives
        /// false.
        /// </summary>
        [Theory]
        [InlineData("1.2", "1.4", 2, true)]
        [InlineData("1.2", "1.5", 2, false)]
        [InlineData("1.9", "1.10", 1, true)]
        [InlineData("1.9", "2.0", 2, false)]
        [InlineData("1", "1.0", 2, false)]
        [InlineData("1.x", "1.0", 2, false)]
        [InlineData(null, "1.0", 2, false)]
        public void TestVersionCompatiblityComparesTheFirstTwoParts(string v1, string v2, int minor, bool expected)
        {
            Assert.Equal(expected, TestVersionCompatiblity(v1, v2, minor));
        }

        [Fact]
        public void VersionToInt32IgnoresRevision()
        {
            // The default multiplier is 100, so 1.2.3 gives 1·100² + 2·100 + 3 = 10203; with 1000
            // it gives 1002003.
            Assert.Equal(10203, new Version(1, 2, 3, 4).ToInt32());
            Assert.Equal(1002003, new Version(1, 2, 3).ToInt32(1000));
            // A version without a build part counts the build as zero.
            Assert.Equal(10200, new Version(1, 2).ToInt32());
        }
    }
}

/*
 * Exposes VersionCompare as an IComparer<string> for sorting: "1.9" sorts before "1.10", "1"
 * equals "1.0", and a non-numeric part throws FormatException from int.Parse.
 */
using System.Collections.Generic;

namespace Draberel.Common.CommonUtilities
{
    public class VersionComparer : IComparer<string>
    {
        public int Compare(string version1, string version2)
        {
            if (CommonUtilities.VersionCompare(version1, VersionCompareOperators.Equal, version2))
                return 0;

            if (CommonUtilities.VersionCompare(version1, VersionCompareOperators.Greater, version2))
                return 1;

            if (CommonUtilities.VersionCompare(version1, VersionCompareOperators.Less, version2))
                return -1;

            return 0;
        }
    }
}

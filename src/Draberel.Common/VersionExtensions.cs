using System;

namespace Draberel.Common
{
    public static class VersionExtensions
    {
        /// <summary>
        /// With base 100, version 1.2.3 becomes 10203; Revision is ignored, and a missing Build
        /// (-1) counts as 0.
        /// </summary>
        public static int ToInt32(this Version version, int baseSize = 100) =>
            version.Major * baseSize * baseSize + version.Minor * baseSize + Math.Max(version.Build, 0);
    }
}

// ReSharper disable InconsistentNaming
namespace Draberel.Common
{
    /// <summary>
    /// All three constants are null, so code reading them must handle null.
    /// </summary>
    public static class SourceBranche
    {
        public const string BrancheName = null;
        public const string IssueKey = null;
        public const string IssueSummary = null;
    }
}

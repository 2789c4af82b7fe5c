/*
 * Regex pattern strings; Name matches text with at least one non-whitespace character, e.g. "a"
 * but not "  ".
 */
namespace Draberel.Common
{
    public static class Validation
    {
        public static class Patterns
        {
            public const string Email = @"^[-+'_!a-zA-Z0-9]([.]?[-+'_!a-zA-Z0-9])*@([a-zA-Z0-9][-a-zA-Z0-9]*[.])+[a-zA-Z]{2,63}$";
            public const string Name = @"^.*[\S].*$";
        }
    }
}

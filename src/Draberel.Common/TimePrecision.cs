/*
 * Time granularity stored as a short: seconds 0, minutes 1, hours 2.
 */
namespace Draberel.Common
{
    // ReSharper disable InconsistentNaming
    public enum TimePrecision : short
    {
        Seconds = 0,
        Minutes = 1,
        Hours = 2
    }
}

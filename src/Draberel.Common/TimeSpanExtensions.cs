/*
 * Formats and rounds TimeSpan values. FormatTimeSpan adds tokens the built-in custom format lacks:
 * H or HHH for total hours, HHH with group separators, and [-] for a sign, then formats the span
 * rounded to whole minutes; Strip truncates downward to a unit and RoundTo rounds to the nearest
 * one.
 */
using System;
using System.Text;

namespace Draberel.Common
{
    public static class TimeSpanExtensions
    {
        public enum TimeSpanRounding { Seconds, Minutes, Hours, Days }

        public static string FormatTimeSpan(this TimeSpan timeSpan, string format = null, IFormatProvider formatProvider = null)
        {
            // The span is rounded to whole minutes, midpoint away from zero, and formatted from
            // that, so 1:59:30 gives 2:00.
            var temp = TimeSpan.FromMinutes(Math.Round(timeSpan.TotalMinutes, 0, MidpointRounding.AwayFromZero));
            // Total hours may exceed 23, so they are inserted as escaped literal digits before
            // formatting; with the format [-]H\:mm, minus 90 minutes gives -1:30.
            int hrs = Math.Abs((int)temp.TotalHours);
            // HHH is checked first so its letters are not replaced one by one; with HHH, 1234
            // hours in an English culture yield 1,234.
            if (format != null && format.Contains("HHH"))
            {
                string hour = hrs.ToString("#,#0", formatProvider);
                var escapedHourBuilder = new StringBuilder(hour.Length * 2);
                for (var i = 0; i < hour.Length; i++)
                    escapedHourBuilder.Append("\\").Append(hour[i]);
                format = format.Replace("HHH", escapedHourBuilder.ToString());
            }
            else if (format != null && format.Contains("H"))
            {
                string hour = hrs.ToString(formatProvider);
                var escapedHourBuilder = new StringBuilder(hour.Length * 2);
                for (var i = 0; i < hour.Length; i++)
                    escapedHourBuilder.Append("\\").Append(hour[i]);
                format = format.Replace("H", escapedHourBuilder.ToString());
            }
            // The sign comes from the unrounded span, so minus 20 seconds, which rounds to zero
            // minutes, still shows a minus.
            if (format != null && format.Contains("[-]"))
                format = timeSpan < TimeSpan.Zero ? format.Replace("[-]", "\\-") : format.Replace("[-]", "");
            return temp.ToString(format, formatProvider);
        }

        public static TimeSpan Strip(this TimeSpan timeSpan, TimeSpanRounding stripTo)
        {
            // Math.Floor moves negative values away from zero: 1 hour 59 minutes strips to 1 hour,
            // but minus 1.5 hours strips to minus 2 hours.
            if (stripTo == TimeSpanRounding.Days)
                timeSpan = TimeSpan.FromDays(Math.Floor(timeSpan.TotalDays));
            else if (stripTo == TimeSpanRounding.Hours)
                timeSpan = TimeSpan.FromHours(Math.Floor(timeSpan.TotalHours));
            else if (stripTo == TimeSpanRounding.Minutes)
                timeSpan = TimeSpan.FromMinutes(Math.Floor(timeSpan.TotalMinutes));
            else if (stripTo == TimeSpanRounding.Seconds)
                timeSpan = TimeSpan.FromSeconds(Math.Floor(timeSpan.TotalSeconds));
            return timeSpan;
        }

        public static TimeSpan RoundTo(this TimeSpan timeSpan, TimeSpanRounding roundTo)
        {
            // Math.Round uses banker's rounding here, unlike FormatTimeSpan: 2.5 days rounds to 2
            // days and 3.5 days to 4.
            switch (roundTo)
            {
                case TimeSpanRounding.Days:
                    timeSpan = TimeSpan.FromDays(Math.Round(timeSpan.TotalDays));
                    break;

                case TimeSpanRounding.Hours:
                    timeSpan = TimeSpan.FromHours(Math.Round(timeSpan.TotalHours));
                    break;

                case TimeSpanRounding.Minutes:
                    timeSpan = TimeSpan.FromMinutes(Math.Round(timeSpan.TotalMinutes));
                    break;

                case TimeSpanRounding.Seconds:
                    timeSpan = TimeSpan.FromSeconds(Math.Round(timeSpan.TotalSeconds));
                    break;
            }
            return timeSpan;
        }

        /// <summary>
        /// Shorthands for RoundTo with a fixed unit.
        /// </summary>
        public static TimeSpan RoundDays(this TimeSpan time)
        {
            return RoundTo(time, TimeSpanRounding.Days);
        }

        public static TimeSpan RoundMinutes(this TimeSpan time)
        {
            return RoundTo(time, TimeSpanRounding.Minutes);
        }

        public static TimeSpan RoundHours(this TimeSpan time)
        {
            return RoundTo(time, TimeSpanRounding.Hours);
        }

        public static TimeSpan RoundSeconds(this TimeSpan time)
        {
            return RoundTo(time, TimeSpanRounding.Seconds);
        }
    }
}

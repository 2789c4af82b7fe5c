/*
 * Replaceable clock: code reads DateTimeProvider.Current.Now or UtcNow, a substitute can be
 * assigned to Current, and ResetToDefault puts back a system-clock provider. Current is one static
 * field shared by every thread, the setter rejects null, and the default provider reads the system
 * clock on each access.
 */
using System;

namespace Draberel.Common.CommonUtilities
{
    public abstract class DateTimeProvider
    {
        public abstract DateTime Now { get; }

        public abstract DateTime UtcNow { get; }

        private static DateTimeProvider current = new DefaultDateTimeProvider();

        public static DateTimeProvider Current
        {
            get { return current; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                current = value;
            }
        }

        public static void ResetToDefault()
        {
            current = new DefaultDateTimeProvider();
        }
    }

    public class DefaultDateTimeProvider : DateTimeProvider
    {
        public override DateTime Now
        {
            get { return DateTime.Now; }
        }

        public override DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}

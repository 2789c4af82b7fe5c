/*
 * Carries the fields of one log entry. A thread-static type chooses which LogContext subclass
 * CreateNew builds on each thread, so Clone also produces the calling thread's chosen type rather
 * than the source object's type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Draberel.Common.Logging
{
    public class LogContext : ICloneable
    {
        /// <summary>
        /// Thread-static, so SetContextType on one thread leaves CreateNew on other threads
        /// unchanged. A new thread starts with null and gets plain LogContext objects.
        /// </summary>
        [ThreadStatic]
        private static Type currentContextType;

        public static Type CurrentContextType => currentContextType;

        public LogType LogType { get; set; }
        public LogObject LogObject { get; set; }

        public string Message { get; set; }
        public string Class { get; set; }
        public string Method { get; set; }
        public string Assembly { get; set; }
        public string StackTrace { get; set; }

        public Exception Exception { get; set; }
        public DateTime TimeStamp { get; set; }

        public bool Ignore { get; set; }

        public static LogContext CreateNew()
        {
            // Activator needs the registered type to have a public parameterless constructor.
            return currentContextType != null ? (LogContext) Activator.CreateInstance(currentContextType) : new LogContext();
        }

        public static void SetContextType<T>() where T : LogContext
        {
            currentContextType = typeof(T);
        }

        public static void ClearContext()
        {
            currentContextType = null;
        }

        public LogContext Clone(bool withoutContent)
        {
            var clone = CreateNew();

            clone.LogType = LogType;
            clone.Message = Message;
            clone.Class = Class;
            clone.Method = Method;
            clone.Assembly = Assembly;
            clone.StackTrace = StackTrace;
            clone.Exception = Exception;
            clone.TimeStamp = TimeStamp;
            clone.Ignore = Ignore;
            // Exception and the strings are copied by reference. Only LogObject gets its own
            // Clone, so it must be non-null at this point.
            clone.LogObject = LogObject.Clone(withoutContent);

            return clone;
        }

        object ICloneable.Clone()
        {
            return Clone(false);
        }
    }
}

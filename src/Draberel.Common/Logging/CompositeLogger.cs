/*
 * Fans every logging call out to two inner loggers, the primary one first and then the secondary
 * one, so one message reaches two outputs. Each inner logger is created lazily on first use
 * through Logger.CreateLogger, which receives the backing field by reference, a lock and the
 * logger type to build. Verbosity settings are written to both inner loggers and read back as
 * their combination, and flushing waits on each in turn. Calls run synchronously in that order, so
 * an exception from the primary logger keeps the secondary one from receiving the call.
 */
using System;
using System.Threading.Tasks;
using static Draberel.Common.Logging.Logger;

namespace Draberel.Common.Logging
{
    public class CompositeLogger<T1, T2> : ILogger where T1 : ILogger where T2 : ILogger
    {
        /// <summary>
        /// Both fields start null; while a field stays null, each read of its property calls
        /// CreateLogger again.
        /// </summary>
        private ILogger primaryLogger;
        private ILogger secondaryLogger;
        /// <summary>
        /// Static, so one lock is shared by every instance of the same closed
        /// CompositeLogger&lt;T1, T2&gt; type, not by all composite loggers.
        /// </summary>
        private static object loggerCreateLock = new object();

        /// <summary>
        /// The field is passed by reference so CreateLogger can store the new logger in it; the
        /// result is cast to T1, which throws if CreateLogger returns an object of another type.
        /// </summary>
        public T1 PrimaryLogger => (T1)(primaryLogger ?? CreateLogger(ref primaryLogger, loggerCreateLock, typeof(T1)));

        public T2 SecondaryLogger => (T2)(secondaryLogger ?? CreateLogger(ref secondaryLogger, loggerCreateLock, typeof(T2)));
        /// <summary>
        /// The composite keeps no queue of its own, so these counters always report zero whatever
        /// the inner loggers hold.
        /// </summary>
        public int QueueSize => 0;

        public int SubmittedMessages => 0;

        public int LoggedMessages => 0;

        public LogVerbosity LogVerbosity
        {
            // Bitwise OR of both values, so a bit set on either inner logger shows here.
            get => PrimaryLogger.LogVerbosity | SecondaryLogger.LogVerbosity;
            set
            {
                // The copy into a local is needed because T1 and T2 may be value types, and the
                // language forbids assigning a property on a value returned straight from a
                // property.
                T1 primary = PrimaryLogger;
                primary.LogVerbosity = value;
                T2 secondary = SecondaryLogger;
                secondary.LogVerbosity = value;
            }
        }

        public DebugVerbosity DebugVerbosity
        {
            get => PrimaryLogger.DebugVerbosity | SecondaryLogger.DebugVerbosity;
            set
            {
                T1 primary = PrimaryLogger;
                primary.DebugVerbosity = value;
                T2 secondary = SecondaryLogger;
                secondary.DebugVerbosity = value;
            }
        }

        /// <summary>
        /// The primary's child logger is used unless the primary or its result is null, then the
        /// secondary's; the result is not wrapped in a composite, so it is not fanned out to both.
        /// </summary>
        public ILogger GetLogger<T>() => PrimaryLogger?.GetLogger<T>() ?? SecondaryLogger.GetLogger<T>();

        /// <summary>
        /// The same callback is handed to both loggers, so any side effect inside it can run once
        /// per inner logger that invokes it.
        /// </summary>
        public void Debug(Action<LogMessage> messageFunc)
        {
            PrimaryLogger.Debug(messageFunc);
            SecondaryLogger.Debug(messageFunc);
        }

        public void Debug(Action<LogMessageEx> messageFunc)
        {
            PrimaryLogger.Debug(messageFunc);
            SecondaryLogger.Debug(messageFunc);
        }

        /// <summary>
        /// The composite makes no level check of its own; the verbosity argument is passed on
        /// unchanged and any filtering is left to each inner logger.
        /// </summary>
        public void Debug(DebugVerbosity debugVerbosity, Action<LogMessage> messageFunc)
        {
            PrimaryLogger.Debug(debugVerbosity, messageFunc);
            SecondaryLogger.Debug(debugVerbosity, messageFunc);
        }

        public void Debug(DebugVerbosity debugVerbosity, Action<LogMessageEx> messageFunc)
        {
            PrimaryLogger.Debug(debugVerbosity, messageFunc);
            SecondaryLogger.Debug(debugVerbosity, messageFunc);
        }

        public void Debug(Action<LogMessageObj> messageFunc)
        {
            PrimaryLogger.Debug(messageFunc);
            SecondaryLogger.Debug(messageFunc);
        }

        public void Debug(Exception ex, string message)
        {
            PrimaryLogger.Debug(ex, message);
            SecondaryLogger.Debug(ex, message);
        }

        public void Debug(string message, bool stackTrace)
        {
            PrimaryLogger.Debug(message, stackTrace);
            SecondaryLogger.Debug(message, stackTrace);
        }

        public void Debug(string message)
        {
            PrimaryLogger.Debug(message);
            SecondaryLogger.Debug(message);
        }

        public void Debug(DebugVerbosity debugVerbosity, Exception ex, string message)
        {
            PrimaryLogger.Debug(debugVerbosity, ex, message);
            SecondaryLogger.Debug(debugVerbosity, ex, message);
        }


        public void Debug(DebugVerbosity debugVerbosity, string message)
        {
            PrimaryLogger.Debug(debugVerbosity, message);
            SecondaryLogger.Debug(debugVerbosity, message);
        }

        public void Debug(LogObject obj)
        {
            PrimaryLogger.Debug(obj);
            SecondaryLogger.Debug(obj);
        }

        /// <summary>
        /// The Error, Fatal, Info, Trace and Warn overloads below follow the same
        /// primary-then-secondary pattern, passing identical arguments to each logger.
        /// </summary>
        public void Error(Action<LogMessageEx> messageFunc)
        {
            PrimaryLogger.Error(messageFunc);
            SecondaryLogger.Error(messageFunc);
        }

        public void Error(Action<LogMessage> messageFunc)
        {
            PrimaryLogger.Error(messageFunc);
            SecondaryLogger.Error(messageFunc);
        }

        public void Error(Action<LogMessageObj> messageFunc)
        {
            PrimaryLogger.Error(messageFunc);
            SecondaryLogger.Error(messageFunc);
        }

        public void Error(string message, bool stackTrace)
        {
            PrimaryLogger.Error(message, stackTrace);
            SecondaryLogger.Error(message, stackTrace);
        }

        public void Error(string message)
        {
            PrimaryLogger.Error(message);
            SecondaryLogger.Error(message);
        }

        public void Error(Exception ex, string message)
        {
            PrimaryLogger.Error(ex, message);
            SecondaryLogger.Error(ex, message);
        }

        public void Error(LogObject obj)
        {
            PrimaryLogger.Error(obj);
            SecondaryLogger.Error(obj);
        }

        public void Fatal(Action<LogMessageEx> messageFunc)
        {
            PrimaryLogger.Fatal(messageFunc);
            SecondaryLogger.Fatal(messageFunc);
        }

        public void Fatal(Action<LogMessage> messageFunc)
        {
            PrimaryLogger.Fatal(messageFunc);
            SecondaryLogger.Fatal(messageFunc);
        }

        public void Fatal(Action<LogMessageObj> messageFunc)
        {
            PrimaryLogger.Fatal(messageFunc);
            SecondaryLogger.Fatal(messageFunc);
        }

        public void Fatal(string message, bool stackTrace)
        {
            PrimaryLogger.Fatal(message, stackTrace);
            SecondaryLogger.Fatal(message, stackTrace);
        }

        public void Fatal(string message)
        {
            PrimaryLogger.Fatal(message);
            SecondaryLogger.Fatal(message);
        }

        public void Fatal(Exception ex, string message)
        {
            PrimaryLogger.Fatal(ex, message);
            SecondaryLogger.Fatal(ex, message);
        }

        public void Fatal(LogObject obj)
        {
            PrimaryLogger.Fatal(obj);
            SecondaryLogger.Fatal(obj);
        }

        public void Info(Action<LogMessage> messageFunc)
        {
            PrimaryLogger.Info(messageFunc);
            SecondaryLogger.Info(messageFunc);
        }

        public void Info(Action<LogMessageEx> messageFunc)
        {
            PrimaryLogger.Info(messageFunc);
            SecondaryLogger.Info(messageFunc);
        }

        public void Info(Action<LogMessageObj> messageFunc)
        {
            PrimaryLogger.Info(messageFunc);
            SecondaryLogger.Info(messageFunc);
        }

        public void Info(string message, bool stackTrace)
        {
            PrimaryLogger.Info(message, stackTrace);
            SecondaryLogger.Info(message, stackTrace);
        }

        public void Info(string message)
        {
            PrimaryLogger.Info(message);
            SecondaryLogger.Info(message);
        }

        public void Info(Exception ex, string message)
        {
            PrimaryLogger.Info(ex, message);
            SecondaryLogger.Info(ex, message);
        }

        public void Info(LogObject obj)
        {
            PrimaryLogger.Info(obj);
            SecondaryLogger.Info(obj);
        }

        /// <summary>
        /// Trace has only the string, LogMessage callback and LogObject forms; there are no
        /// LogMessageEx or LogMessageObj overloads.
        /// </summary>
        public void Trace(string message, bool stackTrace)
        {
            PrimaryLogger.Trace(message, stackTrace);
            SecondaryLogger.Trace(message, stackTrace);
        }

        public void Trace(string message)
        {
            PrimaryLogger.Trace(message);
            SecondaryLogger.Trace(message);
        }

        public void Trace(Action<LogMessage> messageFunc)
        {
            PrimaryLogger.Trace(messageFunc);
            SecondaryLogger.Trace(messageFunc);
        }

        public void Trace(LogObject obj)
        {
            PrimaryLogger.Trace(obj);
            SecondaryLogger.Trace(obj);
        }

        public void Warn(Action<LogMessageEx> messageFunc)
        {
            PrimaryLogger.Warn(messageFunc);
            SecondaryLogger.Warn(messageFunc);
        }

        public void Warn(Action<LogMessage> messageFunc)
        {
            PrimaryLogger.Warn(messageFunc);
            SecondaryLogger.Warn(messageFunc);
        }

        public void Warn(Action<LogMessageObj> messageFunc)
        {
            PrimaryLogger.Warn(messageFunc);
            SecondaryLogger.Warn(messageFunc);
        }

        public void Warn(string message, bool stackTrace)
        {
            PrimaryLogger.Warn(message, stackTrace);
            SecondaryLogger.Warn(message, stackTrace);
        }

        public void Warn(string message)
        {
            PrimaryLogger.Warn(message);
            SecondaryLogger.Warn(message);
        }

        public void Warn(Exception ex, string message)
        {
            PrimaryLogger.Warn(ex, message);
            SecondaryLogger.Warn(ex, message);
        }

        public void Warn(LogObject obj)
        {
            PrimaryLogger.Warn(obj);
            SecondaryLogger.Warn(obj);
        }

        /// <summary>
        /// The optional message defaults to null and is passed to both loggers as is.
        /// </summary>
        public void SendReport(Exception ex, string message = null)
        {
            PrimaryLogger.SendReport(ex, message);
            SecondaryLogger.SendReport(ex, message);
        }

        public void SendReport(string message, bool stackTrace)
        {
            PrimaryLogger.SendReport(message, stackTrace);
            SecondaryLogger.SendReport(message, stackTrace);
        }

        public void SendReport(string message)
        {
            PrimaryLogger.SendReport(message);
            SecondaryLogger.SendReport(message);
        }

        public void SendReport(LogObject obj)
        {
            PrimaryLogger.SendReport(obj);
            SecondaryLogger.SendReport(obj);
        }
        /// <summary>
        /// Both loggers are always flushed, even when the first reports failure, and the result is
        /// true only if both succeed. The timeout is given to each in turn, so with 500 the whole
        /// call can wait about 1000 milliseconds.
        /// </summary>
        public bool Flush(int millisecondsTimeout = -1)
        {
            bool primaryLoggerFlushState = PrimaryLogger.Flush(millisecondsTimeout);
            bool secondaryLoggerFlushState = SecondaryLogger.Flush(millisecondsTimeout);
            return primaryLoggerFlushState & secondaryLoggerFlushState;
        }

        /// <summary>
        /// The flushes are awaited one after the other, not concurrently, so the waits add up as in
        /// Flush.
        /// </summary>
        public async Task<bool> FlushAsync(int millisecondsTimeout = -1)
        {
            bool primaryLoggerFlushState = await PrimaryLogger.FlushAsync(millisecondsTimeout);
            bool secondaryLoggerFlushState = await SecondaryLogger.FlushAsync(millisecondsTimeout);
            return primaryLoggerFlushState & secondaryLoggerFlushState;
        }

    }
}

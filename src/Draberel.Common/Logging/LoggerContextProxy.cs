/*
 * Implements ILogger by forwarding every logging, flushing and reporting call to a wrapped
 * ILogger, while marking the call with the log context type TLogContext. Each method calls
 * LogContext.SetContextType<TLogContext>() before forwarding and LogContext.ClearContext() in a
 * finally block, so the marker is reset whether the inner call returns or throws. The counters and
 * verbosity properties pass straight through without setting the context. Because the proxy and
 * the inner logger share one LogVerbosity and DebugVerbosity, setting either on the proxy changes
 * the wrapped logger too.
 */
using System;
using System.Threading.Tasks;

namespace Draberel.Common.Logging
{
  /// <summary>
  /// Holds no state besides the wrapped logger; TLogContext is used only as the type argument given
  /// to LogContext.SetContextType in each method.
  /// </summary>
  public  class LoggerContextProxy<TLogContext> : ILogger where TLogContext : LogContext
    {
        /// <summary>
        /// Assigned once in the constructor with no null check, so a null logger surfaces as a
        /// NullReferenceException on the first forwarded call or property read.
        /// </summary>
        ILogger logger;
        /// <summary>
        /// The three counters read the wrapped logger's values directly, with no context set around
        /// the read.
        /// </summary>
        public int QueueSize => logger.QueueSize;

        public int SubmittedMessages => logger.SubmittedMessages;

        public int LoggedMessages => logger.LoggedMessages;

        /// <summary>
        /// Both verbosity setters write through to the wrapped logger, so a level changed via the
        /// proxy also applies to every other caller of that logger.
        /// </summary>
        public LogVerbosity LogVerbosity { get => logger.LogVerbosity; set => logger.LogVerbosity = value; }
        public DebugVerbosity DebugVerbosity { get => logger.DebugVerbosity; set => logger.DebugVerbosity = value; }


        public LoggerContextProxy(ILogger logger)
        {
            this.logger = logger;
        }



        #region Interface ILogger impl

        /// <summary>
        /// The delegate is handed on unchanged; when it runs is up to the wrapped logger, and any
        /// part of it that runs after this method returns does so after ClearContext.
        /// </summary>
        public void Debug(Action<LogMessage> messageFunc)
        {
            // Called before the try so the context is set for the whole forwarded call; the
            // finally block then clears it whether the inner logger returns or throws.
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }
            
        }

        /// <summary>
        /// Same as the LogMessage overload; only the delegate's parameter type differs, which
        /// decides which of the wrapped logger's overloads is called.
        /// </summary>
        public void Debug(Action<LogMessageEx> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// The debugVerbosity argument is passed on as given; this proxy does not compare it with
        /// its own DebugVerbosity, leaving any filtering to the wrapped logger.
        /// </summary>
        public void Debug(DebugVerbosity debugVerbosity, Action<LogMessage> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(debugVerbosity, messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Debug(DebugVerbosity debugVerbosity, Action<LogMessageEx> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(debugVerbosity, messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// Debug has LogMessage, LogMessageEx and LogMessageObj delegate forms, but only the first
        /// two also take a DebugVerbosity.
        /// </summary>
        public void Debug(Action<LogMessageObj> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// The exception comes first and the message second, matching the wrapped logger's
        /// overload; both are passed without null checks.
        /// </summary>
        public void Debug(Exception ex, string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(ex, message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// The stackTrace flag is forwarded unchanged and acted on, if at all, by the wrapped
        /// logger.
        /// </summary>
        public void Debug(string message, bool stackTrace)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(message, stackTrace);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// With a plain message no stackTrace flag is passed; the wrapped logger's single-argument
        /// overload applies its own default.
        /// </summary>
        public void Debug(string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// Combines an explicit DebugVerbosity with an exception and a message; the three arguments
        /// reach the wrapped logger in the same order.
        /// </summary>
        public void Debug(DebugVerbosity debugVerbosity, Exception ex, string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(debugVerbosity, ex, message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Debug(DebugVerbosity debugVerbosity, string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(debugVerbosity, message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// The LogObject reference is forwarded as is, so the wrapped logger receives the caller's
        /// instance rather than a clone.
        /// </summary>
        public void Debug(LogObject obj)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Debug(obj);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// Error, Fatal, Info and Warn each forward the same seven forms: three delegate types, a
        /// message with or without a stackTrace flag, an exception plus message, and a LogObject;
        /// none of them takes a DebugVerbosity.
        /// </summary>
        public void Error(Action<LogMessageEx> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Error(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Error(Action<LogMessage> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Error(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Error(Action<LogMessageObj> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Error(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Error(string message, bool stackTrace)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Error(message, stackTrace);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Error(string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Error(message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Error(Exception ex, string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Error(ex, message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Error(LogObject obj)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Error(obj);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// Fatal calls are forwarded the same way as Error; any extra handling for this level
        /// belongs to the wrapped logger.
        /// </summary>
        public void Fatal(Action<LogMessageEx> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Fatal(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Fatal(Action<LogMessage> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Fatal(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Fatal(Action<LogMessageObj> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Fatal(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Fatal(string message, bool stackTrace)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Fatal(message,stackTrace);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Fatal(string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Fatal(message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// Exceptions thrown by the wrapped logger are not caught here; they propagate to the
        /// caller after the context has been cleared.
        /// </summary>
        public void Fatal(Exception ex, string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Fatal(ex, message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Fatal(LogObject obj)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Fatal(obj);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// Returns the wrapped logger's result unchanged; the default of -1 is passed through, and
        /// the context stays set for the whole time the call blocks.
        /// </summary>
        public bool Flush(int millisecondsTimeout = -1)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                return logger.Flush(millisecondsTimeout);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// The finally block runs as soon as the wrapped FlushAsync returns its task, which can be
        /// before the flush has finished, so the context is cleared while the flush may still be in
        /// progress.
        /// </summary>
        public Task<bool> FlushAsync(int millisecondsTimeout = -1)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                return logger.FlushAsync(millisecondsTimeout);
            }
            finally
            {
                LogContext.ClearContext();
            }
        }

        /// <summary>
        /// The returned logger comes straight from the wrapped logger and is not wrapped in a new
        /// proxy, so calls made on it are not marked with TLogContext by this class.
        /// </summary>
        public ILogger GetLogger<T>()
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                return logger.GetLogger<T>();
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Info(Action<LogMessage> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Info(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Info(Action<LogMessageEx> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Info(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Info(Action<LogMessageObj> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Info(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// The message-only call and the message plus stackTrace call map to distinct wrapped
        /// overloads; this proxy does not fold one into the other.
        /// </summary>
        public void Info(string message, bool stackTrace)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Info(message, stackTrace);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Info(string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Info(message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Info(Exception ex, string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Info(ex, message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

 
        public void Info(LogObject obj)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Info(obj);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// The message parameter keeps its default of null, so SendReport(ex) forwards a null
        /// message alongside the exception.
        /// </summary>
        public void SendReport(Exception ex, string message = null)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.SendReport(ex,message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// SendReport has four forms: exception with optional message, message with a stackTrace
        /// flag, message alone, and LogObject.
        /// </summary>
        public void SendReport(string message, bool stackTrace)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.SendReport(message,stackTrace);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void SendReport(string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.SendReport(message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

 
        /// <summary>
        /// As with the level methods, the caller's LogObject instance is forwarded, not copied.
        /// </summary>
        public void SendReport(LogObject obj)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.SendReport(obj);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

 

        /// <summary>
        /// Trace offers only four forms: message with a stackTrace flag, message alone, a
        /// LogMessage delegate, and LogObject; it has no exception, LogMessageEx or LogMessageObj
        /// forms.
        /// </summary>
        public void Trace(string message, bool stackTrace)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Trace(message, stackTrace);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Trace(string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Trace(message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Trace(Action<LogMessage> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Trace(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

 
        public void Trace(LogObject obj)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Trace(obj);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// Warn mirrors Error overload for overload, differing only in the wrapped method it calls.
        /// </summary>
        public void Warn(Action<LogMessageEx> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Warn(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Warn(Action<LogMessage> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Warn(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Warn(Action<LogMessageObj> messageFunc)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Warn(messageFunc);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Warn(string message, bool stackTrace)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Warn(message, stackTrace);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Warn(string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Warn(message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        public void Warn(Exception ex, string message)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Warn(ex, message);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        /// <summary>
        /// Any ILogger member added to this class should follow the same set, try, forward and
        /// finally-clear steps so that the context never stays set after the call.
        /// </summary>
        public void Warn(LogObject obj)
        {
            LogContext.SetContextType<TLogContext>();
            try
            {
                logger.Warn(obj);
            }
            finally
            {
                LogContext.ClearContext();
            }

        }

        #endregion

    }
}

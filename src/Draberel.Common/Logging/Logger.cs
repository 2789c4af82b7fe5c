/*
 * Base class for loggers. Each public level method first checks this instance's LogVerbosity
 * flags, and Debug overloads with a category also check DebugVerbosity. A private Internal
 * overload then builds a LogContext through PrepareContext and passes it to the virtual
 * SaveLogMessage. PrepareContext stamps the time, fills the message, exception and optional stack
 * trace, and raises LogContextFilter before the context is saved. Subclasses override
 * SaveLogMessage, Flush, FlushAsync and the counters to store and output entries, using
 * GetFormattedMessage with a per-instance cached formatter. A static Instance is built lazily from
 * the type given to RegisterInstance, or as a DummyLogger when none is registered.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Draberel.Common.Logging.Formatters;

namespace Draberel.Common.Logging
{
    public abstract class Logger : ILogger
    {
        /// <summary>
        /// Copied into LogVerbosity when each logger is constructed, so changing this static
        /// affects only loggers created afterwards. Debug is not among these flags, so Debug calls
        /// are dropped until a caller adds LogVerbosity.Debug.
        /// </summary>
        public static LogVerbosity DefaultLogVerbosity = 
            LogVerbosity.Warn | LogVerbosity.Error | LogVerbosity.Fatal | LogVerbosity.Info | LogVerbosity.Trace | LogVerbosity.Report;

        /// <summary>
        /// Follows the same copy-at-construction rule. It is the category mask that the Debug
        /// overloads taking a DebugVerbosity argument test against.
        /// </summary>
        public static DebugVerbosity DefaultDebugVerbosity = DebugVerbosity.Common | DebugVerbosity.Diagnostic;

        /// <summary>
        /// Setting this to None turns every level of this instance off.
        /// </summary>
        public LogVerbosity LogVerbosity { get; set; } = DefaultLogVerbosity;
        
        public DebugVerbosity DebugVerbosity { get; set; } = DefaultDebugVerbosity;

        /// <summary>
        /// Raised synchronously on the logging thread for each prepared context, with the logger as
        /// sender. Since the same object goes on to SaveLogMessage, changes a handler makes to its
        /// fields are what gets saved.
        /// </summary>
        public event LogContextFilterEventHandler LogContextFilter;

        /// <summary>
        /// Incremented with Interlocked in the base SaveLogMessage, so the count stays consistent
        /// across threads as long as overrides call base.
        /// </summary>
        private int _submittedMessages;
        /// <summary>
        /// Never changed in this class. Subclasses update it, and LoggedMessages reports it unless
        /// overridden.
        /// </summary>
        protected int _loggedMessages;

        /// <summary>
        /// Filled by CreateFormatter after the first successful creation from LogFormatterType.
        /// </summary>
        private ILogFormatter logFormatterInstance;

        /// <summary>
        /// Runs on the finalizer thread when the logger is collected, so a Flush override executes
        /// there with -1, the same timeout Flush takes by default. The base Flush does nothing.
        /// </summary>
        ~Logger()
        {
            Flush(-1);
        }

        /// <summary>
        /// The private Internal overloads differ only in the LogType and arguments they forward to
        /// PrepareContext. None of them check verbosity; the public level methods do that before
        /// calling them.
        /// </summary>
        private void DebugInternal(LogObject obj)
        {
            SaveLogMessage(PrepareContext(LogType.Debug, obj));
        }

        private void TraceInternal(LogObject obj)
        {
            SaveLogMessage(PrepareContext(LogType.Trace, obj));
        }

        /// <summary>
        /// Unlike its siblings this one is public, so calling it directly logs at Debug level
        /// without the LogVerbosity check.
        /// </summary>
        public void DebugInternal(string message, bool stackTrace)
        {
            SaveLogMessage(PrepareContext(LogType.Debug, null, stackTrace, message));
        }

        private void DebugInternal(string message)
        {
            SaveLogMessage(PrepareContext(LogType.Debug, null, false, message));
        }

        private void DebugInternal(Exception ex, string message)
        {
            SaveLogMessage(PrepareContext(LogType.Debug, ex, false, message));
        }

        private void InfoInternal(LogObject obj)
        {
            SaveLogMessage(PrepareContext(LogType.Info, obj));
        }

        private void InfoInternal(string message, bool stackTrace)
        {
            SaveLogMessage(PrepareContext(LogType.Info, null, stackTrace, message));
        }

        private void InfoInternal(string message)
        {
            SaveLogMessage(PrepareContext(LogType.Info, null, false, message));
        }

        private void InfoInternal(Exception ex, string message)
        {
            SaveLogMessage(PrepareContext(LogType.Info, ex, false, message));
        }

        /// <summary>
        /// Calls PrepareContext directly, since no TraceInternal overload takes a stack-trace flag.
        /// </summary>
        public void Trace(string message, bool stackTrace)
        {
            // None switches every level off. Otherwise only the level's own flag decides, and the
            // public methods below repeat this same two-step check.
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Trace))
                {
                    SaveLogMessage(PrepareContext(LogType.Trace, null, stackTrace, message));
                }
            }
        }

        private void TraceInternal(string message)
        {
            SaveLogMessage(PrepareContext(LogType.Trace, null, false, message));
        }

        private void WarnInternal(LogObject obj)
        {
            SaveLogMessage(PrepareContext(LogType.Warn, obj));
        }

        private void WarnInternal(string message, bool stackTrace)
        {
            SaveLogMessage(PrepareContext(LogType.Warn, null, stackTrace, message));
        }

        private void WarnInternal(string message)
        {
            SaveLogMessage(PrepareContext(LogType.Warn, null, false, message));
        }

        private void WarnInternal(Exception ex, string message)
        {
            SaveLogMessage(PrepareContext(LogType.Warn, ex, false, message));
        }


        private void ErrorInternal(LogObject obj)
        {
            SaveLogMessage(PrepareContext(LogType.Error, obj));
        }

        private void ErrorInternal(string message, bool stackTrace)
        {
            SaveLogMessage(PrepareContext(LogType.Error, null, stackTrace, message));
        }

        private void ErrorInternal(string message)
        {
            SaveLogMessage(PrepareContext(LogType.Error, null, false, message));
        }

        private void ErrorInternal(Exception ex, string message)
        {
            SaveLogMessage(PrepareContext(LogType.Error, ex, false, message));
        }

        private void FatalInternal(LogObject obj)
        {
            SaveLogMessage(PrepareContext(LogType.Fatal, obj));
        }

        private void FatalInternal(string message, bool stackTrace)
        {
            SaveLogMessage(PrepareContext(LogType.Fatal, null, stackTrace, message));
        }

        private void FatalInternal(string message)
        {
            SaveLogMessage(PrepareContext(LogType.Fatal, null, false, message));
        }

        private void FatalInternal(Exception ex, string message)
        {
            SaveLogMessage(PrepareContext(LogType.Fatal, ex, false, message));
        }

        private void SendReportInternal(LogObject obj)
        {
            SaveLogMessage(PrepareContext(LogType.Report, obj));
        }

        private void SendReportInternal(string message, bool stackTrace)
        {
            SaveLogMessage(PrepareContext(LogType.Report, null, stackTrace, message));
        }

        private void SendReportInternal(string message)
        {
            SaveLogMessage(PrepareContext(LogType.Report, null, false, message));
        }

        private void SendReportInternal(Exception ex, string message = null)
        {
            SaveLogMessage(PrepareContext(LogType.Report, ex, false, message));
        }

        /// <summary>
        /// The base version only counts the submission. Overrides store or write the context and
        /// should call base so SubmittedMessages stays in step.
        /// </summary>
        protected virtual void SaveLogMessage(LogContext context)
        {
            Interlocked.Increment(ref _submittedMessages);
        }

        /// <summary>
        /// The base has nothing to write and returns false whatever the timeout.
        /// </summary>
        public virtual bool Flush(int millisecondsTimeout = -1)
        {
            return false;
        }

        /// <summary>
        /// Returns an already completed task holding false, matching Flush.
        /// </summary>
        public virtual async Task<bool> FlushAsync(int millisecondsTimeout = -1)
        {
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Chooses the formatter method by LogType, so a Warn context goes to WarnMessage. A
        /// LogType outside these seven cases leaves the result null.
        /// </summary>
        protected string GetFormattedMessage(LogContext context)
        {
            // Fetched on each call. CreateFormatter returns the cached instance or the default
            // formatter.
            var logFormatter = CreateFormatter();

            string message = null;

            switch (context.LogType)
            {
                case LogType.Trace:
                {
                    message = logFormatter.TraceMessage(context);
                    break;
                }
                case LogType.Debug:
                {
                    message = logFormatter.DebugMessage(context);
                    break;
                }
                case LogType.Info:
                {
                    message = logFormatter.InfoMessage(context);
                    break;
                }
                case LogType.Error:
                {
                    message = logFormatter.ErrorMessage(context);
                    break;
                }
                case LogType.Warn:
                {
                    message = logFormatter.WarnMessage(context);
                    break;
                }
                case LogType.Fatal:
                {
                    message = logFormatter.FatalMessage(context);
                    break;
                }
                case LogType.Report:
                {
                    message = logFormatter.ReportMessage(context);
                    break;
                }
            }
            return message;
        }
        
        /// <summary>
        /// obj must be non-null: besides storing the object, its Exception and Message are copied
        /// onto the context so formatters can read them the same way as for string calls.
        /// </summary>
        private LogContext PrepareContext(LogType logType, LogObject obj)
        {
            // Uses the calling thread's context type, so a thread that called
            // LogContext.SetContextType gets its subclass here.
            var context = LogContext.CreateNew();

            context.LogType = logType;
            // Local time, taken when the entry is prepared rather than when a subclass later
            // writes it.
            context.TimeStamp = DateTime.Now;

            context.LogObject = obj;
            context.Exception = obj.Exception;
            context.Message = obj.Message;

            // Runs after every field is filled, so handlers see the final message, exception and
            // timestamp.
            LogContextFilter?.Invoke(this, context);

            return context;
        }

        private LogContext PrepareContext(LogType logType, Exception ex, bool stackTrace, string message)
        {
            var context = LogContext.CreateNew();

            context.LogType = logType;
            context.TimeStamp = DateTime.Now;

            // ex may be null and is stored as given.
            context.Exception = ex;
            context.Message = message;

            if (stackTrace)
            {
                // Captured inside the logger, so the trace also lists the logger's own frames
                // above the caller's.
                context.StackTrace = Environment.StackTrace;
            }

            LogContextFilter?.Invoke(this, context);

            return context;
        }

        /// <summary>
        /// Counts contexts that reached the base SaveLogMessage, whether or not a subclass then
        /// wrote them.
        /// </summary>
        public int SubmittedMessages => _submittedMessages;

        public virtual int LoggedMessages => _loggedMessages;

        /// <summary>
        /// The base keeps no queue, so it reports 0.
        /// </summary>
        public virtual int QueueSize => 0;

        /// <summary>
        /// Trace overloads check only the Trace flag and have no category gate like Debug's.
        /// </summary>
        public void Trace(string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Trace))
                {
                    TraceInternal(message);
                }
            }
        }

        /// <summary>
        /// The callback runs only when Trace is enabled, so building the message costs nothing when
        /// the level is off. It receives TraceInternal and calls it to log; a null callback logs
        /// nothing.
        /// </summary>
        public void Trace(Action<LogMessage> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Trace) && messageFunc != null)
                {
                    // The compiler picks the TraceInternal overload whose parameters match the
                    // LogMessage delegate.
                    messageFunc(TraceInternal);
                }
            }
        }

        public void Trace(LogObject obj)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Trace))
                {
                    TraceInternal(obj);
                }
            }
        }

        /// <summary>
        /// obj is passed on unchecked; PrepareContext reads its Exception and Message.
        /// </summary>
        public void Debug(LogObject obj)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug))
                {
                    DebugInternal(obj);
                }
            }
        }

        /// <summary>
        /// With stackTrace true, PrepareContext records Environment.StackTrace, which costs more
        /// than a plain message.
        /// </summary>
        public void Debug(string message, bool stackTrace)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug))
                {
                    DebugInternal(message, stackTrace);
                }
            }
        }

        public void Debug(string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug))
                {
                    DebugInternal(message);
                }
            }

        }

        /// <summary>
        /// Two gates: the Debug level flag, then the category. The explicit None checks matter
        /// because HasFlag(None) is always true. With DebugVerbosity Common|Diagnostic, Common
        /// passes, None is skipped, and any category outside the mask is skipped.
        /// </summary>
        public void Debug(DebugVerbosity debugVerbosity, string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug))
                {
                    if (!DebugVerbosity.Equals(DebugVerbosity.None) && !debugVerbosity.Equals(DebugVerbosity.None) &&
                        DebugVerbosity.HasFlag(debugVerbosity))
                    {
                        DebugInternal(message);
                    }
                }
            }
        }

        /// <summary>
        /// Logs at Debug with the exception attached. There is no category check in this overload.
        /// </summary>
        public void Debug(Exception ex, string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug))
                {
                    DebugInternal(ex, message);
                }
            }
        }

        /// <summary>
        /// Same category gate as the string overload, applied to a message that carries an
        /// exception.
        /// </summary>
        public void Debug(DebugVerbosity debugVerbosity, Exception ex, string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug))
                {
                    if (!DebugVerbosity.Equals(DebugVerbosity.None) && !debugVerbosity.Equals(DebugVerbosity.None) &&
                        DebugVerbosity.HasFlag(debugVerbosity))
                    {
                        DebugInternal(ex, message);
                    }
                }
            }
        }

        /// <summary>
        /// The Action overloads hand over the Internal overload that matches their delegate type,
        /// so callers choose the form of the entry by which delegate they accept.
        /// </summary>
        public void Debug(Action<LogMessage> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug) && messageFunc != null)
                {
                    messageFunc(DebugInternal);
                }
            }
        }

        /// <summary>
        /// The null check on the callback comes last, after the category test; either failing means
        /// nothing is logged.
        /// </summary>
        public void Debug(DebugVerbosity debugVerbosity, Action<LogMessage> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug))
                {
                    if (!DebugVerbosity.Equals(DebugVerbosity.None) && !debugVerbosity.Equals(DebugVerbosity.None) &&
                        DebugVerbosity.HasFlag(debugVerbosity) && messageFunc != null)
                    {
                        messageFunc(DebugInternal);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the LogMessage version, but DebugInternal is converted to LogMessageEx, so the
        /// overload matching that delegate is passed.
        /// </summary>
        public void Debug(Action<LogMessageEx> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug) && messageFunc != null)
                {
                    messageFunc(DebugInternal);
                }
            }
        }

        /// <summary>
        /// Category-gated form of the LogMessageEx callback, with the same None rules as the string
        /// overload.
        /// </summary>
        public void Debug(DebugVerbosity debugVerbosity, Action<LogMessageEx> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug))
                {
                    if (!DebugVerbosity.Equals(DebugVerbosity.None) && !debugVerbosity.Equals(DebugVerbosity.None) &&
                        DebugVerbosity.HasFlag(debugVerbosity) && messageFunc != null)
                    {
                        messageFunc(DebugInternal);
                    }
                }
            }
        }

        /// <summary>
        /// Hands over DebugInternal converted to LogMessageObj. This form checks only the Debug
        /// level flag.
        /// </summary>
        public void Debug(Action<LogMessageObj> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Debug) && messageFunc != null)
                {
                    messageFunc(DebugInternal);
                }
            }
        }

        /// <summary>
        /// Info, Warn, Error, Fatal and SendReport repeat the Debug pattern, each with its own flag
        /// and LogType and without a category gate.
        /// </summary>
        public void Info(LogObject obj)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Info))
                {
                    InfoInternal(obj);
                }
            }
        }

        public void Info(string message, bool stackTrace)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Info))
                {
                    InfoInternal(message, stackTrace);
                }
            }
        }

        public void Info(string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Info))
                {
                    InfoInternal(message);
                }
            }
        }

        public void Info(Exception ex, string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Info))
                {
                    InfoInternal(ex, message);
                }
            }
        }

        /// <summary>
        /// The three callback forms for Info differ only in which InfoInternal overload the
        /// delegate binds to.
        /// </summary>
        public void Info(Action<LogMessage> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Info) && messageFunc != null)
                {
                    messageFunc(InfoInternal);
                }
            }
        }

        public void Info(Action<LogMessageEx> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Info) && messageFunc != null)
                {
                    messageFunc(InfoInternal);
                }
            }
        }

        public void Info(Action<LogMessageObj> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Info) && messageFunc != null)
                {
                    messageFunc(InfoInternal);
                }
            }
        }

        /// <summary>
        /// Gated by LogVerbosity.Warn; the context gets LogType.Warn and is later rendered by
        /// WarnMessage.
        /// </summary>
        public void Warn(LogObject obj)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Warn))
                {
                    WarnInternal(obj);
                }
            }
        }

        public void Warn(string message, bool stackTrace)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Warn))
                {
                    WarnInternal(message, stackTrace);
                }
            }
        }

        public void Warn(string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Warn))
                {
                    WarnInternal(message);
                }
            }
        }

        public void Warn(Exception ex, string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Warn))
                {
                    WarnInternal(ex, message);
                }
            }
        }

        public void Warn(Action<LogMessage> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Warn) && messageFunc != null)
                {
                    messageFunc(WarnInternal);
                }
            }
        }

        public void Warn(Action<LogMessageEx> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Warn) && messageFunc != null)
                {
                    messageFunc(WarnInternal);
                }
            }
        }

        public void Warn(Action<LogMessageObj> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Warn) && messageFunc != null)
                {
                    messageFunc(WarnInternal);
                }
            }
        }

        /// <summary>
        /// Gated by LogVerbosity.Error and rendered by ErrorMessage.
        /// </summary>
        public void Error(LogObject obj)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Error))
                {
                    ErrorInternal(obj);
                }
            }
        }

        public void Error(string message, bool stackTrace)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Error))
                {
                    ErrorInternal(message, stackTrace);
                }
            }
        }

        public void Error(string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Error))
                {
                    ErrorInternal(message);
                }
            }
        }

        public void Error(Exception ex, string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Error))
                {
                    ErrorInternal(ex, message);
                }
            }
        }

        public void Error(Action<LogMessage> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Error) && messageFunc != null)
                {
                    messageFunc(ErrorInternal);
                }
            }
        }

        public void Error(Action<LogMessageEx> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Error) && messageFunc != null)
                {
                    messageFunc(ErrorInternal);
                }
            }
        }

        public void Error(Action<LogMessageObj> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Error) && messageFunc != null)
                {
                    messageFunc(ErrorInternal);
                }
            }
        }

        /// <summary>
        /// Gated by LogVerbosity.Fatal and rendered by FatalMessage.
        /// </summary>
        public void Fatal(LogObject obj)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Fatal))
                {
                    FatalInternal(obj);
                }
            }
        }

        public void Fatal(string message, bool stackTrace)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Fatal))
                {
                    FatalInternal(message, stackTrace);
                }
            }
        }

        public void Fatal(string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Fatal))
                {
                    FatalInternal(message);
                }
            }
        }

        public void Fatal(Exception ex, string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Fatal))
                {
                    FatalInternal(ex, message);
                }
            }
        }

        public void Fatal(Action<LogMessage> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Fatal) && messageFunc != null)
                {
                    messageFunc(FatalInternal);
                }
            }
        }

        public void Fatal(Action<LogMessageEx> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Fatal) && messageFunc != null)
                {
                    messageFunc(FatalInternal);
                }
            }
        }

        public void Fatal(Action<LogMessageObj> messageFunc)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Fatal) && messageFunc != null)
                {
                    messageFunc(FatalInternal);
                }
            }
        }

        /// <summary>
        /// Report entries use LogVerbosity.Report and LogType.Report, and the formatter's
        /// ReportMessage renders them.
        /// </summary>
        public void SendReport(LogObject obj)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Report))
                {
                    SendReportInternal(obj);
                }
            }
        }

        public void SendReport(string message, bool stackTrace)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Report))
                {
                    SendReportInternal(message, stackTrace);
                }
            }
        }

        public void SendReport(string message)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Report))
                {
                    SendReportInternal(message);
                }
            }
        }

        /// <summary>
        /// message defaults to null, so a report can carry only an exception.
        /// </summary>
        public void SendReport(Exception ex, string message = null)
        {
            if (!LogVerbosity.Equals(LogVerbosity.None))
            {
                if (LogVerbosity.HasFlag(LogVerbosity.Report))
                {
                    SendReportInternal(ex, message);
                }
            }
        }

        /// <summary>
        /// Returns this logger when it is a T, and null otherwise.
        /// </summary>
        public ILogger GetLogger<T>()
        {
            return this is T ? this : null;
        }

        /// <summary>
        /// Static fields on the base class, so one Instance and one registered type serve every
        /// subclass.
        /// </summary>
        private static object loggerCreateLock = new object();
        private static ILogger instance = null;

        private static Type loggerType = null;

        /// <summary>
        /// The fast path returns the existing instance without locking. Only the first read, or the
        /// first after RegisterInstance, goes on to CreateLogger.
        /// </summary>
        public static ILogger Instance => instance?? CreateLogger(ref instance, loggerCreateLock, loggerType);

        /// <summary>
        /// Double-checked creation that writes through the ref parameter into the caller's field.
        /// The second null check inside the lock stops two threads that both saw null from each
        /// building a logger.
        /// </summary>
        internal static ILogger CreateLogger(ref ILogger instance, object createLock, Type loggerType)
        {
            if (instance == null)
            {
                lock (createLock)
                {
                    if (instance == null)
                    {
                        if (loggerType == null)
                        {
                            // With nothing registered, Instance falls back to a DummyLogger.
                            instance = new Implementations.DummyLogger();
                        }
                        else
                        {
                            // The registered type needs a public parameterless constructor. The
                            // cast throws InvalidCastException if the type does not implement
                            // ILogger.
                            instance = (ILogger)Activator.CreateInstance(loggerType);
                            if (instance == null)
                            {
                                throw new InvalidOperationException("Logger could not be instantiated properly");
                            }
                        }
                    }
                }
            }

            return instance;
        }

        private ILogFormatter CreateFormatter()
        {
            // Once an instance is cached it is kept, so a RegisterFormatter call after the first
            // formatted message does not change this logger's formatter.
            if (logFormatterInstance != null)
            {
                return logFormatterInstance;
            }

            if (LogFormatterType != null)
            {
                // Any failure here, from an unsuitable type, a throwing constructor or a failed
                // cast, is swallowed. Nothing is cached in that case, so the next call tries
                // again.
                try
                {
                    var logFormatter = Activator.CreateInstance(LogFormatterType);

                    if (logFormatter == null)
                    {
                        throw new InvalidOperationException("LogFormatter could not be instantiated properly");
                    }

                    // The cast fails when the type does not implement ILogFormatter, which the
                    // catch below turns into the default formatter.
                    logFormatterInstance = (ILogFormatter)logFormatter;

                    return logFormatterInstance;
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            // The shared default, used when no formatter type is set or creating one failed.
            return DefaultLogFormatter.Instance;
        }

        /// <summary>
        /// Shorthand for the Type overload.
        /// </summary>
        public static void RegisterInstance<T>() where T : ILogger
        {
            RegisterInstance(typeof(T));
        }

        /// <summary>
        /// Clearing instance makes the next Instance read build the new type. The previous logger
        /// is not flushed here.
        /// </summary>
        public static void RegisterInstance(Type loggerType)
        {
            Logger.loggerType = loggerType;
            // Later Instance reads see null and build the new type through CreateLogger.
            instance = null;
        }

        /// <summary>
        /// Per-instance, and read only while no formatter is cached.
        /// </summary>
        private Type LogFormatterType;

        public void RegisterFormatter<T>() where T : ILogFormatter
        {
            RegisterFormatter(typeof(T));
        }

        /// <summary>
        /// The type is not checked here. An unsuitable type shows up later, when CreateFormatter
        /// falls back to the default formatter.
        /// </summary>
        public void RegisterFormatter(Type logFormatterType)
        {
            LogFormatterType = logFormatterType;
        }
    }
}

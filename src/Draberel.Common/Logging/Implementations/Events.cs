using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Draberel.Common.Logging.Implementations;

/// <summary>
/// Event raised when the logger is about to send report information.
/// </summary>
/// <param name="logger">The logger instance raising the event.</param>
/// <param name="ctx">The associated log context.</param>
public delegate void SendingReportEventHandler(FileLoggerBase logger, LogContext ctx);

/// <summary>
/// Event raised when the logger handles a trace log message.
/// </summary>
/// <param name="logger">The logger instance raising the event.</param>
/// <param name="ctx">The associated log context.</param>
public delegate void TraceLogMessageEventHandler(FileLoggerBase logger, LogContext ctx);

/*
 * Turns a LogContext into message text, one method per level: trace, debug, warn, info, error,
 * fatal and report.
 */
namespace Draberel.Common.Logging.Formatters
{
    public interface ILogFormatter
    {
        string TraceMessage(LogContext context);
		string DebugMessage(LogContext context);
		string WarnMessage(LogContext context);
        string InfoMessage(LogContext context);
		string ErrorMessage(LogContext context);
		string FatalMessage(LogContext context);
        string ReportMessage(LogContext context);
    }
}

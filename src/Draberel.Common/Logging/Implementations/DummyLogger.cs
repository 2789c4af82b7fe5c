/*
 * Logger subclass whose SaveLogMessage override only defers to the base implementation.
 */
namespace Draberel.Common.Logging.Implementations
{
    public class DummyLogger : Logger
    {
        protected override void SaveLogMessage(LogContext ctx)
        {
            base.SaveLogMessage(ctx);
        }
    }
}

using Draberel.Common.Logging;

namespace Draberel.Common.Logging.Implementations
{
    public class EventHubLogContext : LogContext
    {
        /// <summary>
        /// These getter-only properties return null here, so derived contexts override them to
        /// supply values.
        /// </summary>
        public virtual string SourceName { get; }

        /// <summary>
        /// should logged object be splitted to JSON and other attached files
        /// </summary>
        public virtual bool? SplitJsonContent { get; }

        /// <summary>
        /// prefix of blob containing json context
        /// </summary>
        public virtual string SplittedContentPrefix { get; }
    }
}

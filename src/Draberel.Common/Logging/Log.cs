/*
 * LogVerbosity gives each level its own bit so levels combine, Warn | Error being 6, while LogType
 * numbers levels 0 to 6 in another order, so a numeric cast does not map level to level:
 * LogType.Error is 3, LogVerbosity.Error 4.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Draberel.Common.Logging.Formatters;
using Draberel.Common.Logging.Implementations;

namespace Draberel.Common.Logging
{
    [Flags]
    public enum LogVerbosity
    {
        None = 0,
        Debug = 1,
        Warn = 2,
        Error = 4,
        Fatal = 8,
        Info = 16,
        Trace = 32,
        Report = 64,
    }
    public enum LogType : int
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Error = 3,
        Warn = 4,
        Fatal = 5,
        Report = 6
    }

    public delegate void LogContextFilterEventHandler(ILogger logger, LogContext ctx);
}

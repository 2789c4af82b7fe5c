using System;
using System.IO;
using Draberel.Common.Logging;
using Draberel.Common.Logging.Implementations;

// Registers FileLogger as the process-wide logger, writes a few entries and prints the log file.
Logger.RegisterInstance<FileLogger>();
var logger = (FileLogger)Logger.Instance;
logger.LogPath = Path.Combine(Path.GetTempPath(), "FileLoggerExample");
logger.LogFileName = "example.log";
// Debug is ORed into the current flags, so the levels already enabled stay on.
logger.LogVerbosity |= LogVerbosity.Debug;
// A file left from an earlier run is removed, so the printout below holds only this run's entries.
if (File.Exists(logger.LogFullName))
    File.Delete(logger.LogFullName);

Logger.Instance.Debug("Starting the example");
Logger.Instance.Info("Hello from Draberel.Common");
Logger.Instance.Warn("Disk space is low");
try
{
    throw new InvalidOperationException("Something went wrong", new ArgumentException("Bad argument"));
}
catch (Exception ex)
{
    ex.Data["Order"] = 42;
    Logger.Instance.Error(ex, "The operation failed");
}

if (!Logger.Instance.Flush())
    Console.Error.WriteLine("Not every entry was written");

Console.WriteLine($"--- {logger.LogFullName} ---");
Console.Write(File.ReadAllText(logger.LogFullName));

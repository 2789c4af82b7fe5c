using System;
using System.IO;
using Draberel.Common.Logging;
using Draberel.Common.Logging.Implementations;
using Xunit;

namespace Draberel.Common.Tests
{
    public class OrderLogContext : LogContext
    {
    }

    public class CompositeLoggerTests : IDisposable
    {
        private readonly TempDir dir = new TempDir();

        public void Dispose() => dir.Dispose();

        [Fact]
        public void CompositeSendsEachCallToBothLoggers()
        {
            Logger.RegisterInstance(null);
            var composite = new CompositeLogger<FileLogger, DummyLogger>();
            composite.PrimaryLogger.LogPath = dir.Path;
            composite.PrimaryLogger.LogFileName = "composite.log";

            composite.Info("x");
            composite.Error(new Exception("boom"), "y");

            Assert.True(composite.PrimaryLogger.Flush());
            var text = File.ReadAllText(composite.PrimaryLogger.LogFullName);
            Assert.Contains("INFO x", text);
            Assert.Contains("ERROR y", text);
            Assert.Equal(2, composite.PrimaryLogger.SubmittedMessages);
            Assert.Equal(2, composite.SecondaryLogger.SubmittedMessages);
        }

        [Fact]
        public void CompositeCombinesVerbosityAndFindsLoggersByType()
        {
            var composite = new CompositeLogger<FileLogger, DummyLogger>();
            composite.PrimaryLogger.LogVerbosity = LogVerbosity.Error;
            composite.SecondaryLogger.LogVerbosity = LogVerbosity.Info;
            composite.PrimaryLogger.DebugVerbosity = DebugVerbosity.Common;
            composite.SecondaryLogger.DebugVerbosity = DebugVerbosity.None;

            Assert.Equal(LogVerbosity.Error | LogVerbosity.Info, composite.LogVerbosity);
            Assert.Equal(DebugVerbosity.Common, composite.DebugVerbosity);
            Assert.Same(composite.PrimaryLogger, composite.GetLogger<FileLoggerBase>());
            Assert.Same(composite.SecondaryLogger, composite.GetLogger<DummyLogger>());
            Assert.Null(composite.GetLogger<EventHubLogger>());

            composite.LogVerbosity = LogVerbosity.Warn;
            Assert.Equal(LogVerbosity.Warn, composite.PrimaryLogger.LogVerbosity);
            Assert.Equal(LogVerbosity.Warn, composite.SecondaryLogger.LogVerbosity);
        }

        [Fact]
        public void ProxyMakesTheEntriesOfItsCallsItsContextType()
        {
            var logger = new FileLogger(dir.Path, "proxy.log");
            LogContext seen = null;
            logger.LogContextFilter += (l, ctx) => seen = ctx;
            var proxy = new LoggerContextProxy<OrderLogContext>(logger);

            proxy.Warn("through proxy");
            Assert.IsType<OrderLogContext>(seen);
            Assert.Null(LogContext.CurrentContextType);

            logger.Warn("direct");
            Assert.IsType<LogContext>(seen);
            Assert.True(proxy.Flush());
            Assert.Contains("WARN through proxy", File.ReadAllText(logger.LogFullName));
        }
    }
}

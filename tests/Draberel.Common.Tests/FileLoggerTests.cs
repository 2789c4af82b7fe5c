/*
 * Tests the file logger against a fresh temporary directory per test, reading the log file back
 * after Flush to check what was written. The assembly attribute runs every test serially, because
 * these tests share the process-wide Logger.Instance and the Event Hub tests set an environment
 * variable. Dispose clears the registered instance and removes the directory. The cases cover
 * registration, verbosity filtering, the default text layout for exceptions, the JSON formatter
 * with a custom separator, filters, stream side files, archiving of a full log, retrying while the
 * directory is missing, and a logger with no file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Draberel.Common.Logging;
using Draberel.Common.Logging.Formatters;
using Draberel.Common.Logging.Implementations;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Draberel.Common.Tests
{
    /// <summary>
    /// Builds a unique path under the system temp folder for each instance; the directory itself is
    /// not created here.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "draberel-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Guarded because a test may never write to the directory or may delete it itself.
            if (Directory.Exists(Path))
                Directory.Delete(Path, true);
        }
    }

    public class StreamedLogObject : LogObject
    {
        /// <summary>
        /// Stream properties are written apart from the main entry; the entry records only a
        /// generated name ending in _&lt;property&gt;.&lt;extension&gt;.
        /// </summary>
        [LogObjectStreamProperty(Extension = "txt")]
        public string Body { get; set; }

        /// <summary>
        /// Compress adds .gz to the name and gzips the content; FolderName places the file in a
        /// subfolder of the streams folder.
        /// </summary>
        [LogObjectStreamProperty(Extension = "json", Compress = true, FolderName = "packed")]
        public byte[] Packed { get; set; }

        /// <summary>
        /// Becomes the content line written under the entry's message.
        /// </summary>
        public override string ToString() => "streamed";
    }

    public class FileLoggerTests : IDisposable
    {
        private readonly TempDir dir = new TempDir();

        public void Dispose()
        {
            // Clears the process-wide instance so that one test's registration cannot leak into
            // the next.
            Logger.RegisterInstance(null);
            dir.Dispose();
        }

        private FileLogger NewLogger() => new FileLogger(dir.Path, "app.log");

        /// <summary>
        /// Flushes first so queued entries reach the disk; a missing file reads as empty text, for
        /// example when every entry was filtered out.
        /// </summary>
        private string LogText(FileLogger logger)
        {
            Assert.True(logger.Flush());
            return File.Exists(logger.LogFullName) ? File.ReadAllText(logger.LogFullName) : string.Empty;
        }

        [Fact]
        public void RegisteredInstanceWritesEntriesToItsFile()
        {
            // Generic registration creates the instance, and Instance then returns that same
            // object on every read.
            Logger.RegisterInstance<FileLogger>();
            var logger = Assert.IsType<FileLogger>(Logger.Instance);
            Assert.Same(logger, Logger.Instance);
            logger.LogPath = dir.Path;
            logger.LogFileName = "app.log";

            Logger.Instance.Info("first");
            Logger.Instance.Warn("second");

            var lines = LogText(logger).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            // Default line layout: timestamp to the second, upper-case level, then the message.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d INFO first$", lines[0]);
            Assert.EndsWith(" WARN second", lines[1]);
            Assert.Equal(2, logger.SubmittedMessages);
        }

        [Fact]
        public void UnregisteredInstanceIsADummyLogger()
        {
            Logger.RegisterInstance(null);
            Assert.IsType<DummyLogger>(Logger.Instance);
        }

        [Fact]
        public void LevelsAreFilteredByVerbosity()
        {
            var logger = NewLogger();
            // Debug is outside the default verbosity, so this entry is dropped.
            logger.Debug("hidden debug");
            logger.LogVerbosity |= LogVerbosity.Debug;
            logger.DebugVerbosity = DebugVerbosity.Common;
            logger.Debug("plain debug");
            // With DebugVerbosity set to Common, a Common entry passes, while Diagnostic and None
            // entries are dropped.
            logger.Debug(DebugVerbosity.Common, "common debug");
            logger.Debug(DebugVerbosity.Diagnostic, "diagnostic debug");
            logger.Debug(DebugVerbosity.None, "no category");
            // The callback receives a log function, and the message passed to it is written at
            // Info level.
            logger.Info(log => log("callback info"));
            logger.LogVerbosity = LogVerbosity.Error;
            logger.Info("hidden info");
            logger.Trace("hidden trace", true);
            logger.Error("an error");
            // None turns off every level, Fatal included.
            logger.LogVerbosity = LogVerbosity.None;
            logger.Fatal("dropped fatal");

            var text = LogText(logger);
            Assert.Contains("DEBUG plain debug", text);
            Assert.Contains("DEBUG common debug", text);
            Assert.Contains("INFO callback info", text);
            Assert.Contains("ERROR an error", text);
            Assert.DoesNotContain("hidden", text);
            Assert.DoesNotContain("diagnostic debug", text);
            Assert.DoesNotContain("no category", text);
            Assert.DoesNotContain("dropped", text);
        }

        [Fact]
        public void DefaultFormatWritesTheExceptionChainDataAndStackTrace()
        {
            var logger = NewLogger();
            Exception caught;
            try
            {
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            catch (Exception ex)
            {
                caught = ex;
            }
            // Data entries are written as "key = value", and a null value as "null".
            caught.Data["Order"] = 42;
            caught.Data["Empty"] = null;
            logger.Error(caught, "failed");
            logger.Info(new Exception("plain"), "no hresult");

            var text = LogText(logger);
            // Each exception in the inner-exception chain gets its own line with type, message and
            // hex HResult, outermost first.
            Assert.Contains("ERROR failed" + Environment.NewLine +
                            "System.InvalidOperationException: outer (HResult: 0x80131509)" + Environment.NewLine +
                            "System.ArgumentException: inner (HResult: 0x80070057)", text);
            // The stack trace is written, so the throwing test method's name appears in it.
            Assert.Contains(nameof(DefaultFormatWritesTheExceptionChainDataAndStackTrace), text);
            Assert.Contains("Order = 42", text);
            Assert.Contains("Empty = null", text);
            // A plain System.Exception is expected to end its line right after the message, with
            // no HResult suffix.
            Assert.Contains("System.Exception: plain" + Environment.NewLine, text);
        }

        [Fact]
        public void JsonFormatterEntriesAreSeparated()
        {
            var logger = NewLogger();
            // Replaces the default text layout, so each entry becomes one JSON object with Type,
            // Message and Content.
            logger.RegisterFormatter<JsonLogFormatter>();
            // The separator goes between entries, so splitting on it yields exactly the two
            // objects.
            logger.MessageSeparator = "\n---\n";
            logger.Info("one");
            logger.Warn(new JsonLogObject(new { Id = 7 }) { Message = "two" });

            var entries = LogText(logger).Split("\n---\n").Select(JObject.Parse).ToArray();
            Assert.Equal(2, entries.Length);
            Assert.Equal("Info", (string)entries[0]["Type"]);
            Assert.Equal("one", (string)entries[0]["Message"]);
            Assert.Equal("Warn", (string)entries[1]["Type"]);
            Assert.Equal(7, (int)entries[1]["Content"]["Id"]);
        }

        [Fact]
        public void FilterCanIgnoreEntries()
        {
            var logger = NewLogger();
            LogContext seen = null;
            // The filter sees every entry before it is written; setting Ignore drops only that
            // entry.
            logger.LogContextFilter += (l, ctx) =>
            {
                seen = ctx;
                ctx.Ignore = ctx.Message.Contains("secret");
            };
            logger.Info("secret token");
            logger.Info("public");

            var text = LogText(logger);
            Assert.DoesNotContain("secret", text);
            Assert.Contains("INFO public", text);
            Assert.Equal(LogType.Info, seen.LogType);
        }

        [Fact]
        public void StreamPropertiesAreWrittenAsSideFiles()
        {
            var logger = NewLogger();
            var obj = new StreamedLogObject { Body = "plain body", Packed = Encoding.UTF8.GetBytes("{\"a\":1}"), Message = "with streams" };
            logger.Info(obj);

            var text = LogText(logger);
            // The content line comes from ToString, followed by lines naming each stream file.
            Assert.Contains("INFO with streams" + Environment.NewLine + "streamed", text);
            // Logging fills StreamInfo on the object with the generated file names.
            var bodyName = obj.StreamInfo["Body"];
            var packedName = obj.StreamInfo["Packed"];
            Assert.EndsWith("_Body.txt", bodyName);
            Assert.EndsWith("_Packed.json.gz", packedName);
            Assert.Contains("Body = " + bodyName, text);
            Assert.Contains("Packed = " + packedName, text);

            // Side files go under LogStreams beside the log, with compressed ones in their
            // FolderName subdirectory.
            var streams = Path.Combine(dir.Path, "LogStreams");
            Assert.Equal("plain body", File.ReadAllText(Path.Combine(streams, bodyName)));
            using var gzip = new GZipStream(File.OpenRead(Path.Combine(streams, "packed", packedName)), CompressionMode.Decompress);
            Assert.Equal("{\"a\":1}", new StreamReader(gzip).ReadToEnd());
        }

        [Fact]
        public void FullLogIsArchivedAndRestarted()
        {
            var logger = NewLogger();
            // The 200-byte limit lets one 250-character entry overfill the file.
            logger.MaxLogFileSize = 200;
            logger.Info(new string('a', 250));
            Assert.True(logger.Flush());

            string archive = null;
            // Archiving is not finished when Flush returns, so the loop polls up to 100 times,
            // about 5 seconds with the 50 ms waits, for an app_*.gz archive.
            for (int i = 0; i < 100 && archive == null; i++)
            {
                logger.Info("after " + i);
                Assert.True(logger.Flush());
                archive = Directory.GetFiles(dir.Path, "app_*.gz").FirstOrDefault();
                if (archive == null)
                    Thread.Sleep(50);
            }

            Assert.NotNull(archive);
            // The archiving holds the file lock, so this write waits until the archive is complete.
            logger.Info("restarted");
            // The restarted file no longer holds the large entry, which now lives only in the
            // archive.
            Assert.DoesNotContain(new string('a', 250), LogText(logger));
            using var gzip = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
            Assert.Contains(new string('a', 250), new StreamReader(gzip).ReadToEnd());
        }

        [Fact]
        public void EntriesStayQueuedWhileTheLogDirectoryIsMissing()
        {
            var logger = NewLogger();
            logger.Info("first");
            Assert.True(logger.Flush());
            // Removing the directory makes the next write fail.
            Directory.Delete(dir.Path, true);

            logger.Info("second");
            // Flush reports failure but keeps the entry queued; once the directory exists again,
            // the next Flush writes it.
            Assert.False(logger.Flush());
            Directory.CreateDirectory(dir.Path);
            Assert.Contains("INFO second", LogText(logger));
        }

        [Fact]
        public void LoggerWithoutFileNameWritesNothingButRaisesEvents()
        {
            // Without a path or file name, LogFullName stays null and nothing is written, yet
            // events still fire: TraceLogMessage for each entry, SendingReport only for
            // SendReport.
            var logger = new FileLogger();
            LogContext traced = null, reported = null;
            logger.TraceLogMessage += (l, ctx) => traced = ctx;
            logger.SendingReport += (l, ctx) => reported = ctx;
            logger.Info("info");
            Assert.Equal("info", traced.Message);
            Assert.Null(reported);
            logger.SendReport("report");
            Assert.Equal("report", reported.Message);
            Assert.Null(logger.LogFullName);
            Assert.True(logger.Flush());
        }
    }
}

/*
 * Buffers log entries in memory and writes them to one file from a single background task at a
 * time. SaveLogMessage queues each entry and calls ProcessBuffer, which starts ProcessBufferTask
 * unless one is running. That task drains the buffer in batches through WriteLogEntries under
 * fileLock and puts failed batches back at the front. A running byte count triggers TestLogSize,
 * which gzips the file to a timestamped archive and deletes it. Subclasses supply existence, size,
 * delete and archive-stream operations, while batch appends and attachment files go through
 * FileStream and File directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Draberel.Common.CommonUtilities;

namespace Draberel.Common.Logging.Implementations
{
    public abstract class FileLoggerBase : Logger
    {
        /// <summary>
        /// Cleared by the LogPath and LogFileName setters so the full path and size are recomputed
        /// on next use.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Limits directory auto-creation to one attempt per Initialize, so a failing create is not
        /// retried on every batch.
        /// </summary>
        private bool directoryCreateTried;

        protected abstract bool FileExists(string path);
        protected abstract long FileSize(string path);
        protected abstract void FileDelete(string path);
        protected abstract void FileAppendAllText(string path, string contents);
        protected abstract Stream OpenStreamForRead(string path);
        protected abstract Stream OpenStreamForWrite(string path);

        /// <summary>
        /// Consecutive failed batch writes allowed before the task stops. It drops to 1 after too
        /// many failures without a success and is restored on the next success.
        /// </summary>
        private int maxRetries = defaultMaxRetries;

        private const int defaultMaxRetries = 5;
        private const int defaultMaxStreamRetries = 3;
        /// <summary>
        /// Once more than 50 batch failures occur without a success, each task run stops after its
        /// first failure.
        /// </summary>
        private const int maxTotalRetries = 50;
        
        /// <summary>
        /// Default of 5 MiB, which is 5,242,880 bytes. The comparison uses logFileSize, which
        /// counts bytes this instance has appended plus the size found at Initialize.
        /// </summary>
        public int MaxLogFileSize { get; set; } = 1024 * 1024 * 5;
        
        private long logFileSize;
        
        /// <summary>
        /// If a failed batch pushes the buffer past this count, the whole buffer is discarded. For
        /// example, 19,990 re-queued entries plus 15 new ones give 20,005 entries, and all are
        /// dropped.
        /// </summary>
        public int MaxBufferLength { get; set; } = 20_000;

        private bool running;
        private Task runningTask;
        private SafeCancellationTokenSource cancellationTokenSource;
        private long totalRetries;
        /// <summary>
        /// Pending entries in arrival order. The list also serves as the lock for every access to
        /// itself.
        /// </summary>
        private List<LogContext> buffer = new List<LogContext>();
        private string logPath;
        public string LogPath
        {
            get
            {
                return logPath;
            }
            set
            {
                logPath = value;
                initialized = false;
            }
        }

        private string logFileName;
        public string LogFileName
        {
            get
            {
                return logFileName;
            }
            set
            {
                logFileName = value;
                initialized = false;
            }
        }

        public bool AutoCreateLogPath { get; set; } = true;

        public string LogStreamsDir { get; set; } = "LogStreams";

        private string logFullName;
        /// <summary>
        /// Reading this lazily runs Initialize. The result is null when either the path or the file
        /// name is empty.
        /// </summary>
        public string LogFullName
        {
            get
            {
                if(!initialized)
                {
                    Initialize();
                }
                return logFullName;
            }
        }

        public override int QueueSize
        {
            get
            {
                lock(buffer)
                {
                    return buffer.Count;
                }
            }
        }

        // Constructors
        public FileLoggerBase()
        {
        }

        public FileLoggerBase(string logPath, string logFileName)
        {
            this.logPath = logPath;
            this.logFileName = logFileName;
        }

        // Virtual Functions

        // Function for getting the LogPath
        protected virtual string GetLogPath()
        {
            return logPath;
        }

        // Function for getting the LogFileName
        protected virtual string GetLogFileName()
        {
            return logFileName;
        }
        
        private void ArchiveLog()
        {
            Stream outputStream = null;

            using (Stream inputStream = OpenStreamForRead(logFullName))
            {
                // The archive sits beside the log and is named with the log's base name plus local
                // time to the tick, FFFFFFF dropping trailing zeros. For example, app.log becomes
                // app_yyyy-MM-dd_HH-mm-ss_F….gz.
                outputStream = OpenStreamForWrite(Path.Combine(Path.GetDirectoryName(logFullName), Path.GetFileNameWithoutExtension(logFullName) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_FFFFFFF") + ".gz"));

                try
                {
                    using (GZipStream compressionStream = new GZipStream(outputStream, CompressionMode.Compress))
                    {
                        inputStream.CopyTo(compressionStream);
                        return;
                    }
                }
                finally
                {
                    if (outputStream != null)
                    {
                        outputStream.Dispose();
                    }
                }
            }
        }

        public event SendingReportEventHandler SendingReport;
        public event TraceLogMessageEventHandler TraceLogMessage;

        private object fileLock = new object();
        private object runningLock = new object();

        /// <summary>
        /// Resolves the full name from the virtual getters and picks up an existing file's size,
        /// possibly queuing an archive. It runs under fileLock so it does not race a batch write or
        /// an archive.
        /// </summary>
        private void Initialize()
        {
            lock(fileLock)
            {
                if(!String.IsNullOrEmpty(GetLogPath()) && !String.IsNullOrEmpty(GetLogFileName()))
                {
                    logFullName = Path.Combine(GetLogPath(), GetLogFileName());
                    if (FileExists(logFullName))
                    {
                        logFileSize = FileSize(logFullName);
                        TestLogSize();
                    }
                }
                else
                {
                    logFullName = null;
                }

                directoryCreateTried = false;

                initialized = true;
            }
        }

        /// <summary>
        /// Cheap unlocked check first. The background task repeats the check under fileLock because
        /// another run may already have archived the file. If the archive or delete fails, the size
        /// is left unchanged, so a later call tries again.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void TestLogSize()
        {
            if (logFileSize >= MaxLogFileSize)
            {
                Task.Run(() =>
                {
                    lock (fileLock)
                    {
                        if (logFileSize >= MaxLogFileSize)
                        {
                            try
                            {
                                ArchiveLog();
                                FileDelete(logFullName);
                                logFileSize = 0;
                            }
                            catch
                            {
                                return;
                            }
                        }
                    }
                });
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void WriteLogEntries(List<LogContext> content, CancellationToken cancellationToken)
        {
            lock (fileLock)
            {
                StringBuilder allMessages = new StringBuilder();

                foreach (LogContext item in content)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The separator goes before every entry except the first in an empty file.
                    // With logFileSize 0 and entries A, B, C, this gives "A sep B sep C". A later
                    // batch starts with a separator.
                    if (MessageSeparator != null && (logFileSize > 0 || allMessages.Length > 0))
                    {
                        allMessages.Append(MessageSeparator);
                    }

                    if (item.LogObject != null)
                    {
                        // One GUID per log entry is shared by all of its stream properties, so
                        // their file names can be tied together.
                        Guid streamGuid = Guid.NewGuid();

                        // Cuando el paso de LogObject a JSON haya terminado, aqui se podran grabar  
                        // los parámetros de tipo stream cambiando la propiedad de cada parámetro a un nombre 
                        // de archivo, ya que de la otra forma explota por intentar convertir a json un stream
                        LogObjectProperty.ForEach(item.LogObject, (propertyName, propertyAttribute) =>                        
                        {                            
                            if (propertyAttribute is LogObjectStreamProperty logObjectStreamProperty)
                            {
                                PropertyInfo propertyInfo = item.LogObject.GetType().GetProperty(propertyName);
                                if (propertyInfo != null)
                                {
                                    object objectValue = propertyInfo.GetValue(item.LogObject);
                                    // Byte arrays are used as they are, streams are read fully,
                                    // and other values are stored as UTF-8 text of ToString. Null
                                    // values produce no file.
                                    byte[] streamContent = objectValue as byte[];
                                    if (streamContent == null && objectValue != null)
                                    {
                                        if (objectValue is Stream contentStream)
                                        {
                                            streamContent = CommonUtilities.CommonUtilities.ConvertStreamToByteArray(contentStream);
                                        }
                                        else
                                        {
                                            streamContent = Encoding.UTF8.GetBytes(objectValue.ToString());
                                        }
                                    }
                                    
                                    if(streamContent != null)
                                    {
                                        if (logObjectStreamProperty.Compress)
                                        {
                                            using (MemoryStream compressedStream = new MemoryStream())
                                            {
                                                using (GZipStream compressionStream = new GZipStream(compressedStream, CompressionMode.Compress))
                                                {
                                                    // The GZipStream is disposed before ToArray so its
                                                    // final compressed block is flushed into the buffer.
                                                    compressionStream.Write(streamContent, 0, streamContent.Length);
                                                }

                                                streamContent = compressedStream.ToArray();
                                            }
                                        }

                                        int streamRetry = 0;
                                        // Up to three attempts per property. If all fail, the
                                        // property is skipped silently and no stream info is
                                        // recorded for it.
                                        while (streamRetry < defaultMaxStreamRetries)
                                        {
                                            cancellationToken.ThrowIfCancellationRequested();

                                            try
                                            {
                                                string fileName = logObjectStreamProperty.GetFileName(streamGuid, propertyName);
                                                string streamPath = null;
                                                if (String.IsNullOrEmpty(logObjectStreamProperty.FolderName))
                                                {
                                                    // Attachments go under logPath/LogStreamsDir, plus
                                                    // FolderName when set. The path uses the logPath
                                                    // field, not GetLogPath.
                                                    streamPath = Path.Combine(logPath, LogStreamsDir);
                                                }
                                                else
                                                {
                                                    streamPath = Path.Combine(Path.Combine(logPath, LogStreamsDir), logObjectStreamProperty.FolderName);
                                                }

                                                Directory.CreateDirectory(streamPath);
                                                using (FileStream outputFile = File.Create(Path.Combine(streamPath, fileName)))
                                                {
                                                    outputFile.Write(streamContent, 0, streamContent.Length);
                                                }

                                                // Recorded only after the file is written, and
                                                // before GetFormattedMessage runs, so the formatters
                                                // can list the stored file name with the entry.
                                                item.LogObject.AddStreamInfo(propertyName, fileName);

                                                break;
                                            }
                                            catch
                                            {
                                                streamRetry++;
                                                continue;
                                            }
                                        }
                                    }
                                }
                            }
                        });
                    }

                    allMessages.Append(GetFormattedMessage(item));
                }

                // The whole batch is encoded once and appended in a single write. The byte length
                // of this UTF-8 text is what the size counter adds.
                byte[] fileContent = Encoding.UTF8.GetBytes(allMessages.ToString());

                if (fileContent.Length > 0)
                {
                    try
                    {
                        using (FileStream fileStream = new FileStream(logFullName, FileMode.Append))
                        {
                            fileStream.Write(fileContent, 0, fileContent.Length);
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // Esto pasa si el directorio no esta creado, lo creamos y reintentamos aqui mismo
                        // si aun asi falla lo dejamos fallar ya que el procesamiento del buffer se hace en un
                        // reintento asincrono

                        if (AutoCreateLogPath && !directoryCreateTried)
                        {
                            try
                            {
                                // The directory is created once and the append retried. The
                                // finally blocks further attempts even if this one fails, so later
                                // DirectoryNotFoundExceptions propagate to ProcessBufferTask until
                                // Initialize runs again.
                                Directory.CreateDirectory(Path.GetDirectoryName(logFullName));
                                using (FileStream fileStream = new FileStream(logFullName, FileMode.Append))
                                {
                                    fileStream.Write(fileContent, 0, fileContent.Length);
                                }
                            }
                            finally
                            {
                                directoryCreateTried = true;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // Added only once the batch is written.
                    logFileSize += fileContent.Length;
                }
            }
        }

        protected override void SaveLogMessage(LogContext ctx)
        {
            // Ignored contexts raise no events here and are never queued.
            base.SaveLogMessage(ctx);

            if(!ctx.Ignore)
            {
                if (!initialized)
                {
                    Initialize();
                }

                // No hacemos nada si no tenemos un file name de log
                if (!String.IsNullOrEmpty(logFullName))
                {
                    // Checked before queuing so a file already over the limit can be archived
                    // before the next batch lands.
                    TestLogSize();

                    lock (buffer)
                    {
                        buffer.Add(ctx);
                    }

                    // Returns without waiting; the entry is written later by the background task.
                    ProcessBuffer(out _);
                }

                // Events fire synchronously on the caller's thread once the entry is queued,
                // usually before it is on disk. They fire even when no log file name is set.
                TraceLogMessage?.Invoke(this, ctx);

                if (ctx.LogType == LogType.Report)
                {
                    SendingReport?.Invoke(this, ctx);
                }
            }
        }

        void ProcessBufferTask(CancellationToken cancellationToken)
        {
            try
            {
                bool end = false;
                int retries = 0;

                do
                {
                    try
                    {
                        TestLogSize();

                        List<LogContext> content = null;
                        // Takes the whole buffer as one batch and empties it, so new entries can
                        // be queued while the batch is written outside the buffer lock.
                        lock (buffer)
                        {
                            if (buffer.Count > 0)
                            {
                                content = new List<LogContext>();
                                content.AddRange(buffer);
                                buffer.Clear();
                            }
                        }

                        if (content != null)
                        {
                            try
                            {
                                // A cancellation raised inside WriteLogEntries is caught below
                                // like any failure, so the batch is re-queued and the finally then
                                // ends the loop.
                                WriteLogEntries(content, cancellationToken);

                                retries = 0;
                                totalRetries = 0;
                                if (maxRetries == 1)
                                {
                                    maxRetries = defaultMaxRetries;
                                }
                            }
                            catch (Exception)
                            {
                                retries++;
                                totalRetries++;
                                if (totalRetries > maxTotalRetries && maxRetries != 1)
                                {
                                    maxRetries = 1;
                                }

                                lock (buffer)
                                {
                                    // Failed entries go back to the front so they stay ahead of
                                    // entries queued during the attempt.
                                    buffer.InsertRange(0, content);

                                    if (buffer.Count > MaxBufferLength)
                                    {
                                        buffer.Clear();
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        lock (runningLock)
                        {
                            lock (buffer)
                            {
                                // Holding runningLock while checking the buffer means an entry
                                // added by SaveLogMessage is either seen here, keeping the loop
                                // going, or followed by a ProcessBuffer that finds running false
                                // and starts a new task. Entries left after too many retries wait
                                // for the next save or flush.
                                if (buffer.Count == 0 || retries >= maxRetries || cancellationToken.IsCancellationRequested)
                                {
                                    running = false;
                                    runningTask = null;
                                    end = true;
                                }
                            }
                        }
                    }
                }
                while (!end);
            }
            catch
            {
                // Reached when the loop body throws outside the batch write, for example from
                // TestLogSize. The flags are reset so the next ProcessBuffer can start a task.
                lock (runningLock)
                {
                    running = false;
                    runningTask = null;
                }
            }
        }

        // Procesa el contenido del buffer en un task (si aun no se tiene uno corriendo en ese momento)
        Task ProcessBuffer(out SafeCancellationTokenSource cancellationTokenSource)
        {
            // At most one processing task runs at a time. Callers that arrive while it runs get
            // the same task and cancellation source.
            lock (runningLock)
            {
                if (!running)
                {
                    running = true;

                    try
                    {
                        // A new source per task run, so cancelling after a timed flush affects
                        // only that run.
                        this.cancellationTokenSource = new SafeCancellationTokenSource();
                        cancellationTokenSource = this.cancellationTokenSource;
                        CancellationToken cancellationToken = this.cancellationTokenSource.Token;

                        return runningTask = Task.Run(() =>
                        {
                            ProcessBufferTask(cancellationToken);
                        });
                    }
                    catch
                    {
                        // If the task cannot be started, the flag is reset and null is returned,
                        // and Flush then only reports the buffer state.
                        running = false;
                        cancellationTokenSource = null;
                        return null;
                    }
                }

                cancellationTokenSource = this.cancellationTokenSource;
                return runningTask;
            }
        }

        public override bool Flush(int millisecondsTimeout = -1)
        {
            try
            {
                Task task = ProcessBuffer(out SafeCancellationTokenSource cancellationTokenSource);

                if (task != null)
                {
                    if (millisecondsTimeout < 0)
                    {
                        task.Wait();
                    }
                    else
                    {
                        // Waits for whichever finishes first, the task or the timeout, then
                        // requests cancellation. An unfinished batch is re-queued, so the method
                        // returns false.
                        Task.WaitAny(task, Task.Delay(millisecondsTimeout, cancellationTokenSource.Token));
                        cancellationTokenSource.Cancel(true);
                    }
                }
            }
            catch(OperationCanceledException)
            {
            }

            lock(buffer)
            {
                // True only when nothing is left queued, including entries re-queued after a
                // failure or cancellation.
                return buffer.Count == 0;
            }
        }

        public override async Task<bool> FlushAsync(int millisecondsTimeout = -1)
        {
            try
            {
                Task task = ProcessBuffer(out SafeCancellationTokenSource cancellationTokenSource);

                if (task != null)
                {
                    if (millisecondsTimeout < 0)
                    {
                        await task;
                    }
                    else
                    {
                        // Same timeout and cancellation steps as Flush, awaited instead of
                        // blocking the calling thread.
                        await Task.WhenAny(task, Task.Delay(millisecondsTimeout, cancellationTokenSource.Token));
                        cancellationTokenSource.Cancel(true);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }

            lock (buffer)
            {
                return buffer.Count == 0;
            }
        }

        /// <summary>
        /// When null, entries are concatenated with nothing between them beyond what the formatter
        /// emits.
        /// </summary>
        public string MessageSeparator { get; set; }
    }
}

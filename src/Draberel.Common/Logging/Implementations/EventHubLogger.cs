/*
 * Buffers log entries and ships them to an event hub as JSON events in size-limited batches, with
 * one background run at a time. SaveLogMessage queues each entry in a LogBuffer and calls
 * ProcessBuffer, which starts ProcessBufferTask unless a run is already active. That task calls
 * WriteLogEntries repeatedly, up to a retry limit. WriteLogEntries turns entries into UTF-8 JSON
 * through PrepareEventData, collects them in PendingData until the next one would overflow
 * MaxMessageSize, and sends that window as one batch. Stream-typed log object properties are
 * uploaded to blob storage when a container URI is set and replaced by the blob URL, otherwise
 * inlined as Base64; failures are written to a file logger, and Flush or FlushAsync start a run
 * and wait for it up to a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.EventHubs;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

using Newtonsoft.Json.Linq;

namespace Draberel.Common.Logging.Implementations
{
    public class EventHubLogger : Logger
    {
        /// <summary>
        /// Evaluates to 262144 - 26624 = 235520 bytes. It caps both the UTF-8 JSON of a single
        /// entry (entries at or above it are split or dropped) and the summed body size of one
        /// batch window in PendingData.
        /// </summary>
        public const int MaxMessageSize = 1024*1024/4 - 26624; // total is 256 KB minus overhead
        
        /// <summary>
        /// Per-run limit on consecutive failed WriteLogEntries calls in ProcessBufferTask. It is
        /// copied into _maxRetries, which can drop to 1 and is set back to this value after a
        /// successful write.
        /// </summary>
        private const int defaultMaxRetries = 5;
        /// <summary>
        /// Number of upload attempts per stream property in PrepareEventData before the error is
        /// logged or rethrown, depending on SkipStreamOnPersistingError.
        /// </summary>
        private const int defaultMaxStreamRetries = 3;
        /// <summary>
        /// Once more than this many failures pile up across runs without a success, _maxRetries is
        /// cut to 1, so each later run gives up after a single failed attempt.
        /// </summary>
        private const int maxTotalRetries = 20; // detect already connection error retry until reconnect
        /// <summary>
        /// Initial LogBuffer capacity. MaxBufferLength exposes it, and WriteLogEntries also
        /// compares the pending event count against it to force sending pending data first.
        /// </summary>
        private const int defaultBufferLength = 20000;
        /// <summary>
        /// Static, so all logger instances draw UniqueId values from one sequence. PrepareEventData
        /// uses the value from before each postfix increment.
        /// </summary>
        private static SequentialGuid _rowGuid = new SequentialGuid();
        /// <summary>
        /// Assembly version of this type packed into an int by ToInt32(100) in Initialize, and
        /// written as the Version field of every event.
        /// </summary>
        private int _version;
        
        /// <summary>
        /// Holds encoded events between encoding and a successful send. Events from StartIndex up
        /// to Count - OverCount form the next batch, and their body sizes sum to MessageSize; the
        /// last OverCount events did not fit and wait for a later batch. Once one event overflows,
        /// every later append also counts as overflow, so send order is kept. Every method that
        /// changes state locks the instance.
        /// </summary>
        private class PendingData
        {
            public List<EventData> Events { get; private set; } = new List<EventData>();
            
            public int MessageSize { get; private set; }
            public int OverCount { get; private set; }
            public int StartIndex { get; private set; }

            /// <summary>
            /// True while any event at or after StartIndex is unsent, including events in the
            /// overflow tail.
            /// </summary>
            public bool HasPending
            {
                get
                {
                    lock (this)
                    {
                        return Events.Count > StartIndex;
                    }
                }
            }

            /// <summary>
            /// Rebuilds MessageSize and OverCount from StartIndex with the same fit rule as
            /// AppendEventData. Example with the 235520-byte limit and bodies of 100000, 100000,
            /// 50000 and 10 bytes: the first two give MessageSize 200000, and the third would make
            /// 250000, so OverCount becomes 1. The 10-byte one is also counted as overflow because
            /// OverCount is already above zero, which leaves OverCount at 2.
            /// </summary>
            public void RecalculatePendindDataBatchSize()
            {
                lock (this)
                {
                    OverCount = 0;
                    MessageSize = 0;
                    for (int i = StartIndex; i < Events.Count; i++)
                    {
                        if (OverCount > 0 || Events[i].Body.Length + MessageSize > MaxMessageSize) 
                        {
                            OverCount++; // points out an log item which is not yet sent
                            continue;
                        }
                        else
                        {
                            MessageSize += Events[i].Body.Length;
                        }
                    }
                }
            }

            /// <summary>
            /// Called after a batch is sent. It marks the send successful and discards the window
            /// from StartIndex to Count - OverCount.
            /// </summary>
            public void FlushSent()
            {
                lock (this)
                {
                    SendSuccessful = true;
                    // No overflow means every stored event was in the sent batch, so the list is
                    // emptied and the indices are reset.
                    if (OverCount == 0)
                    {
                        StartIndex = 0;
                        Events.Clear();
                    }
                    else
                    {
                        // GC will figure out and Clear all sent elements in collection (not to do too many array allactions)
                        for (int i = StartIndex; i < Events.Count - OverCount; i++)
                        {
                            Events[i] = null; // to decrease memory late
                        }
                        // The overflow events become the new window. Recalculation moves as many
                        // as fit into MessageSize, so a long overflow tail drains one batch per
                        // send. The list keeps its nulled prefix until a send with no overflow
                        // clears it.
                        StartIndex = Events.Count - OverCount;
                        RecalculatePendindDataBatchSize();
                    }
                }
            }

            // returns true if data does not fit into current batch and waits for a next batch
            public bool AppendEventData(byte[] eventData)
            {
                lock (this)
                {
                    // The event is always stored, even when it only joins the overflow tail. The
                    // return value only tells the caller that the current batch is full.
                    Events.Add(new EventData(eventData));
                    // The comparison is strictly greater, so a body that brings MessageSize to
                    // exactly MaxMessageSize still fits.
                    if (OverCount > 0 || eventData.Length + MessageSize > MaxMessageSize)
                    {
                        OverCount++; // points out an log item which is not yet sent
                        return true;
                    }
                    else
                    {
                        MessageSize += eventData.Length;
                        return false;
                    }
                }
            }

            /// <summary>
            /// Starts true. WriteLogEntries sets it false after any failure and FlushSent sets it
            /// back. While it is false, WriteLogEntries retries the pending batch before reading
            /// more from the buffer.
            /// </summary>
            public bool SendSuccessful { get; private set; } = true;

            public void SetUnsuccessfulSendState()
            {
                lock (this)
                {
                    SendSuccessful = false;
                }
            }
        }

        /// <summary>
        /// Retry limit of the current run. ProcessBufferTask lowers it to 1 after repeated failures
        /// and restores it after a success.
        /// </summary>
        int _maxRetries = defaultMaxRetries;

        /// <summary>
        /// Entries waiting to be encoded. QueueSize, the stop check in ProcessBufferTask and Flush
        /// read its count under a lock on this object.
        /// </summary>
        private readonly LogBuffer _buffer = new LogBuffer(defaultBufferLength);
        private readonly PendingData _pendingData = new PendingData();
        /// <summary>
        /// Guards _running, _runningTask and _cancellationTokenSource, so at most one
        /// ProcessBufferTask runs at a time.
        /// </summary>
        private readonly object _runningLock = new object();

        private bool _running;
        private Task _runningTask;
        private readonly ConcurrentDictionary<string, ILogProperty> _logProperties = new ConcurrentDictionary<string, ILogProperty>();
        private SafeCancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Failed writes since the last success, counted across runs and compared with
        /// maxTotalRetries.
        /// </summary>
        private long _totalRetries;

        private IEventHubClient _eventHubClient;
        /// <summary>
        /// In SendOnlyOnError mode, set when an Error, Fatal or Report entry arrives and cleared
        /// when a run starts. A run is started only once such an entry has been seen or pending
        /// data remains.
        /// </summary>
        private bool _errorMessageSubmited;
        /// <summary>
        /// Volatile because property setters on caller threads write it and the send task reads it.
        /// It starts true, so the first WriteLogEntries creates the client connection.
        /// </summary>
        private volatile bool recreateEventHubClient = true;

        #region configuration fields

        /// <summary>
        /// Forwards to the LogBuffer capacity. It is also the pending event count at which
        /// WriteLogEntries stops reading new entries and sends pending data first.
        /// </summary>
        public int MaxBufferLength
        {
            get
            {
                return _buffer.BufferSize;
            }
            set
            {
                _buffer.BufferSize = value;
            }
        }
        /// <summary>
        /// When true, entries accumulate in the buffer and are sent only once an Error, Fatal or
        /// Report entry arrives or pending data remains.
        /// </summary>
        public bool SendOnlyOnError { get; set; }

        public string SourceName { get; set; }

        /// <summary>
        /// Used when the entry's context does not supply its own setting. When it is on, oversized
        /// JsonLogObject entries are split into several events instead of being dropped.
        /// </summary>
        public bool SplitJsonContent { get; set; }

        /// <summary>
        /// Prepended to the message of every split piece after the first, unless the entry's
        /// context supplies its own prefix.
        /// </summary>
        public string SplittedContentPrefix { get; set; }

        Uri streamBlobStorageConnectionUri;
        /// <summary>
        /// An empty value stores null, and stream properties are then inlined as Base64. A
        /// non-empty value must parse as an absolute Uri, or the setter throws.
        /// </summary>
        public string StreamBlobStorageConnectionUrl
        {
            get => streamBlobStorageConnectionUri?.ToString();
            set
            {
                streamBlobStorageConnectionUri = !string.IsNullOrEmpty(value) ? new Uri(value) : null;
            }
        }

        string eventHubConnectionUrl;
        /// <summary>
        /// Setting it, even to the same value, makes the next WriteLogEntries recreate the client
        /// with the new value. SaveLogMessage ignores all entries while it is null or empty.
        /// </summary>
        public string EventHubConnectionUrl
        {
            get => eventHubConnectionUrl;
            set
            {
                recreateEventHubClient = true;
                eventHubConnectionUrl = value;
            }
        }
        /// <summary>
        /// Used by Flush and FlushAsync when they are called with -1.
        /// </summary>
        public int DefaultFlushTimeout { get; set; } = 5000; // 5 sec default

        /// <summary>
        /// When true, an upload that fails every attempt is logged, and the event is sent with the
        /// property's value before upload. When false, the upload exception is rethrown and fails
        /// the whole write.
        /// </summary>
        public bool SkipStreamOnPersistingError { get; set; } = true;
        #endregion

        /// <summary>
        /// Number of entries still waiting in the buffer. Encoded events held in PendingData are
        /// not counted.
        /// </summary>
        public override int QueueSize
        {
            get
            {
                lock (_buffer)
                {
                    return _buffer.Count;
                }
            }
        }

        /// <summary>
        /// All constructors go through Initialize. Without an explicit client, a new EventHubClient
        /// is created.
        /// </summary>
        public EventHubLogger()
        {
            Initialize(null, null, null, null);
        }

        public EventHubLogger(string eventHubConnectionUrl, string sourceName)
        {
            Initialize(eventHubConnectionUrl, null, sourceName, null);
        }

        public EventHubLogger(string eventHubConnectionUrl, string streamBlobStorageConnectionUrl, string sourceName)
        {
            Initialize(eventHubConnectionUrl, streamBlobStorageConnectionUrl, sourceName, null);
        }

        public EventHubLogger(string eventHubConnectionUrl, string streamBlobStorageConnectionUrl, string sourceName, IEventHubClient eventHubClient)
        {
            Initialize(eventHubConnectionUrl, streamBlobStorageConnectionUrl, sourceName, eventHubClient);
        }

        /// <summary>
        /// Assigns through the properties, so EventHubConnectionUrl flags the client for recreation
        /// and the blob URL is parsed.
        /// </summary>
        void Initialize(string eventHubConnectionUrl, string streamBlobStorageConnectionUrl, string sourceName, IEventHubClient eventHubClient)
        {
            EventHubConnectionUrl = eventHubConnectionUrl;
            StreamBlobStorageConnectionUrl = streamBlobStorageConnectionUrl;
            SourceName = sourceName;

            _eventHubClient = eventHubClient ?? new EventHubClient();

            _version = typeof(EventHubLogger).Assembly.GetName().Version.ToInt32(100);
        }

        /// <summary>
        /// Keyed by Name, so a second property with the same name replaces the first.
        /// PrepareEventData reads each property's value again for every event.
        /// </summary>
        public void AddOrUpdateLogProperty(ILogProperty logProperty)
        {
            _logProperties.AddOrUpdate(logProperty.Name, logProperty, (string key, ILogProperty oldvalue) => logProperty);
        }

        /// <summary>
        /// The entry is added to the buffer before ProcessBuffer is called. A run that is ending
        /// therefore sees the new entry in its stop check, or the next ProcessBuffer starts a new
        /// run.
        /// </summary>
        protected override void SaveLogMessage(LogContext context)
        {
            base.SaveLogMessage(context);

            if (!string.IsNullOrEmpty(EventHubConnectionUrl) && !context.Ignore)
            {
                _buffer.Add(context);

                // The |= binds looser than ||, so the flag is ORed with whether the entry is
                // Error, Fatal or Report. Because || short-circuits, the flag is updated only in
                // SendOnlyOnError mode and only when there is no pending data.
                if (!SendOnlyOnError || _pendingData.HasPending || (_errorMessageSubmited |= context.LogType == LogType.Error || context.LogType == LogType.Fatal || context.LogType == LogType.Report))
                {
                    ProcessBuffer(out _);
                }
            }
        }

        private string ConvertToBase64(byte[] bytes) => Convert.ToBase64String(bytes);

        // async send task
        private async Task WriteLogEntries(CancellationToken cancellationToken)
        {
            // Loops until both the buffer and PendingData are empty. Each pass encodes buffered
            // entries into PendingData until the batch window is full, then sends that window as
            // one batch and calls FlushSent. Any exception is logged, marks the pending data
            // unsent and is rethrown to ProcessBufferTask. The pending events stay and are resent
            // on the next call.
            try
            {
                // Set at start, after a URL change and after any failure, so a failed connection
                // is rebuilt before the next attempt.
                if (recreateEventHubClient)
                {
                    await _eventHubClient.Recreate(EventHubConnectionUrl).ConfigureAwait(false);
                    recreateEventHubClient = false;
                }

                while (_buffer.Count > 0 || _pendingData.HasPending)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // do not exceed allocated memory buffer - critical situation, send pending data first
                    bool sendPendingFirst = _pendingData.HasPending && (_pendingData.OverCount > 0 || !_pendingData.SendSuccessful || _pendingData.Events.Count >= MaxBufferLength);
                    
                    LogContext logContext;
                    // Skipped entirely while sendPendingFirst holds. Overflow, a failed previous
                    // send or a full pending list is therefore dealt with before more entries are
                    // encoded.
                    while (!sendPendingFirst && (logContext = _buffer.Pop()) != null)
                    {
                        // Null when the entry is a plain LogContext. The per-entry overrides below
                        // then fall back to the logger's own settings.
                        EventHubLogContext eventHubLogContext = logContext as EventHubLogContext;

                        byte[] eventData = PrepareEventData(logContext, eventHubLogContext, cancellationToken);
                        // does not overreach eventhub size limit?
                        if (eventData.Length < MaxMessageSize)
                        {
                            if (!_pendingData.AppendEventData(eventData)) 
                            {
                                continue;
                            }
                            else // batch is full, send it
                            {
                                // The entry that did not fit is already stored in the overflow
                                // tail and goes out with a later batch.
                                break;
                            }
                        }
                        // split item to more items and prepare event batch
                        else
                        {
                            if (eventHubLogContext?.SplitJsonContent ?? SplitJsonContent)
                            {
                                try
                                {
                                    if (logContext.LogObject is JsonLogObject jsonLogObject)
                                    {
                                        bool isFirst = true;

                                        // The splitter is given MaxMessageSize, but the envelope
                                        // added by PrepareEventData can still push a piece over
                                        // the limit. The size check below handles that case.
                                        var splittedContent = new JsonSplitter().Split(MaxMessageSize, jsonLogObject.ToJSON());
                                        foreach (var item in splittedContent)
                                        {
                                            if (isFirst)
                                            {
                                                // The first piece replaces the content on the
                                                // original entry itself and keeps its message.
                                                jsonLogObject.Content = item;
                                                isFirst = false;

                                                eventData = PrepareEventData(logContext, eventHubLogContext, cancellationToken);
                                            }
                                            else
                                            {
                                                // Later pieces are clones of the entry that carry
                                                // the prefix on their message, so they can be told
                                                // apart from the first piece.
                                                var itemLogContext = logContext.Clone(true);
                                                itemLogContext.Message = (eventHubLogContext?.SplittedContentPrefix ?? SplittedContentPrefix) + logContext.Message;
                                                (itemLogContext.LogObject as JsonLogObject).Content = item;

                                                eventData = PrepareEventData(itemLogContext, eventHubLogContext, cancellationToken);
                                            }

                                            // The result is ignored. Pieces that do not fit go
                                            // to the overflow tail and are sent in later
                                            // batches. A piece still over the limit with its
                                            // envelope could never be sent, so it is dropped
                                            // as an unsplit entry is.
                                            if (eventData.Length < MaxMessageSize)
                                            {
                                                _pendingData.AppendEventData(eventData);
                                            }
                                            else
                                            {
                                                LogOutsideEventHubLogger($"Unable to send eventhub message piece. Message size exceeded limit: {logContext.Message}");
                                            }
                                        }

                                        // Leaves the encoding loop after one split entry, so the
                                        // pieces start going out before more entries are read.
                                        break;
                                    }
                                    else
                                    {
                                        // The entry is dropped without reaching the file logger,
                                        // because continue skips the fallback below.
                                        Logger.Instance.Error("Unable to split eventhub message json content. Missing splittable content.");
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A split failure also drops the entry and moves on to the
                                    // next one.
                                    Logger.Instance.Error(ex, "Unable to split eventhub message json content");
                                    continue;
                                }
                            }

                            // Reached for oversized entries when splitting is off. The entry is
                            // dropped from the event hub, and only its message goes to the file
                            // logger.
                            Logger.Instance.Error($"Unable to send eventhub message. Message size exceeded limit (see FileLogger) [BufferSize={_buffer.Count}]");

                            LogOutsideEventHubLogger(logContext.Message);
                        }
                    }

                    // send events
                    if (_pendingData.HasPending)
                    {
                        // A new batch is created for each send. It takes only the current window,
                        // not the overflow tail.
                        var eventBatch = await _eventHubClient.CreateBatch(cancellationToken).ConfigureAwait(false);

                        for (int i = _pendingData.StartIndex; i < _pendingData.Events.Count - _pendingData.OverCount; i++)
                        {
                            // An event the batch rejects is logged, but FlushSent below still
                            // removes it with the window, so it is not resent.
                            if (!eventBatch.TryAdd(_pendingData.Events[i]))
                            {
                                Logger.Instance.Error($"Unable to append event to eventhub batch.");
                            }
                        }
                        await _eventHubClient.Send(eventBatch, cancellationToken).ConfigureAwait(false);

                        // Counts what actually entered the batch, so rejected events are not
                        // counted.
                        Interlocked.Add(ref _loggedMessages, eventBatch.BatchCount);

                        _pendingData.FlushSent(); // appents overCount to existing uploaded events
                    }
                }
            }
            catch (Exception ex)
            {
                LogOutsideEventHubLogger("Unable to write log entries", ex);
                // Keeps the pending events but forces the next call to resend them before encoding
                // further entries.
                _pendingData.SetUnsuccessfulSendState();
                recreateEventHubClient = true; // for safe recovery
                throw;
            }
        }

        /// <summary>
        /// Serializes one entry to compact UTF-8 JSON: fixed envelope fields, message and
        /// exception, the registered log properties, then the log object's attributed properties
        /// and its content. Later assignments overwrite earlier keys, so a log property or object
        /// property with the same name as an envelope field replaces it.
        /// </summary>
        private byte[] PrepareEventData(LogContext item, EventHubLogContext eventHubLogContext, CancellationToken cancellationToken = default)
        {
            var content = new JObject
            {
                { "Version", _version },
                { "Source", eventHubLogContext?.SourceName ?? SourceName },
                { "UniqueId", (_rowGuid++).ToString() },
                { "LogType", item.LogType.ToString() },
                { "Timestamp", item.TimeStamp.ToUniversalTime() },
                { "DebugMode", false },
            };
            if (item.Message != null)
            {
                content.Add("Message", item.Message);
            }

            if (item.Exception != null)
            {
                content.Add("Exception", item.Exception.ToString());
                // Without a message, the exception message is used and also written back onto the
                // entry, so the Content comparison further down sees it.
                if (item.Message == null)
                {
                    item.Message = item.Exception.Message;
                    content["Message"] = item.Message;
                }
            }
            if (item.StackTrace != null)
            {
                content.Add("StackTrace", item.StackTrace);
            }

            if (_logProperties.Count > 0)
            {
                foreach (var keyValue in _logProperties)
                {
                    // Null values become JSON null; all others go through JToken.FromObject.
                    content[keyValue.Key] = keyValue.Value.Value != null ? JToken.FromObject(keyValue.Value.Value) : null;
                }
            }

            if (item.LogObject != null)
            {
                // Visits each attributed property of the log object. Only stream and snapped
                // attributes produce a value, and a property name that reflection cannot find is
                // skipped.
                LogObjectProperty.ForEach(item.LogObject, (propertyName, propertyAttribute) => 
                {
                    PropertyInfo propertyInfo = null;
                    object propertyValue = null;

                    if (propertyAttribute is LogObjectStreamProperty logObjectStreamAttribute)
                    {
                        propertyInfo = item.LogObject.GetType().GetProperty(propertyName);
                        if (propertyInfo != null)
                        {
                            propertyValue = propertyInfo.GetValue(item.LogObject);
                            // Stream property values are reduced to bytes: a byte array is kept as
                            // is, a Stream goes through ConvertStreamToByteArray, and anything
                            // else becomes the UTF-8 of its ToString. A null value leaves buffer
                            // null and is written as JSON null.
                            byte[] buffer = propertyValue as byte[];
                            if (buffer == null && propertyValue != null)
                            {
                                if (propertyValue is Stream stream)
                                {
                                    buffer = CommonUtilities.CommonUtilities.ConvertStreamToByteArray(stream);
                                }
                                else
                                {
                                    buffer = Encoding.UTF8.GetBytes(propertyValue.ToString());
                                }
                            }
                            if (buffer != null)
                            {
                                if (logObjectStreamAttribute.Compress)
                                {
                                    using (var ms = new MemoryStream())
                                    {
                                        // The GZipStream is disposed before ToArray, so the
                                        // compressed data is complete when it is read.
                                        using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Compress))
                                            zipStream.Write(buffer, 0, buffer.Length);
                                        // do not use Close - it destroys underlying stream 'ms'

                                        buffer = ms.ToArray();
                                    }
                                }

                                // upload file
                                if (streamBlobStorageConnectionUri != null)
                                {
                                    // generate unique guid for whole stream log group
                                    Guid guid = Guid.NewGuid();
                                    // Up to defaultMaxStreamRetries attempts. The guid is created
                                    // once outside the loop, so every attempt writes to the same
                                    // blob name.
                                    int retry = 0;
                                    while (retry < defaultMaxStreamRetries)
                                    {
                                        // Checked before every attempt, so a cancelled flush stops
                                        // the uploads.
                                        cancellationToken.ThrowIfCancellationRequested();

                                        try
                                        {
                                            // not so much overhead to do it for each stream, right ?
                                            BlobContainerClient blobContainerClient = new BlobContainerClient(streamBlobStorageConnectionUri);

                                            string blobName = null;
                                            // The blob name is FolderName/filename when a folder
                                            // is set, otherwise the file name alone.
                                            if (string.IsNullOrEmpty(logObjectStreamAttribute.FolderName))
                                            {
                                                blobName = logObjectStreamAttribute.GetFileName(guid, propertyName);
                                            }
                                            else
                                            {
                                                blobName = logObjectStreamAttribute.FolderName + "/" + logObjectStreamAttribute.GetFileName(guid, propertyName);
                                            }

                                            BlobClient blobClient = blobContainerClient.GetBlobClient(blobName);

                                            // Upload the stream content
                                            using (MemoryStream stream = new MemoryStream(buffer))
                                            {
                                                BlobHttpHeaders blobHttpHeaders = null;

                                                // Compressed content is always labelled
                                                // application/gzip, which overrides any ContentType
                                                // on the attribute.
                                                if (logObjectStreamAttribute.Compress)
                                                {
                                                    blobHttpHeaders = new BlobHttpHeaders { ContentType = "application/gzip" };
                                                }
                                                else if (!string.IsNullOrEmpty(logObjectStreamAttribute.ContentType))
                                                {
                                                    blobHttpHeaders = new BlobHttpHeaders { ContentType = logObjectStreamAttribute.ContentType };
                                                }

                                                blobClient.Upload(stream, blobHttpHeaders, default, default, default, default, default, cancellationToken);
                                            }

                                            // The event gets the blob URL with any query string
                                            // cut off. IndexOf returns -1 when there is no '?',
                                            // and the whole URL is then kept.
                                            var blobUrl = blobClient.Uri.ToString();
                                            var queryIndex = blobUrl.IndexOf("?");
                                            propertyValue = blobUrl.Substring(0, queryIndex > 0 ? queryIndex : blobUrl.Length);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure caused by cancellation ends the write
                                            // instead of counting as a retry.
                                            cancellationToken.ThrowIfCancellationRequested();

                                            retry++;
                                            if (retry >= defaultMaxStreamRetries)
                                            {
                                                // After the last attempt the property keeps its
                                                // original value, which the code below writes as its
                                                // ToString text.
                                                if (SkipStreamOnPersistingError)
                                                {
                                                    Logger.Instance.Error(ex, "Unable to send stream");
                                                }
                                                else
                                                {
                                                    // Rethrows with the original stack trace. The
                                                    // exception leaves PrepareEventData and fails the
                                                    // WriteLogEntries call.
                                                    ExceptionDispatchInfo.Capture(ex).Throw();
                                                }
                                            }
                                            // Retries immediately with no delay. After the final
                                            // failure the while condition ends the loop.
                                            continue;
                                        }
                                        break;
                                    };

                                }
                                else
                                {
                                    // Without a blob container, the bytes (compressed if
                                    // requested) are embedded as Base64 text.
                                    propertyValue = ConvertToBase64(buffer);
                                }
                            }
                        }
                    }
                    else if (propertyAttribute is LogObjectSnappedProperty logObjectSnappedAttribute)
                    {
                        // Snapped properties are copied by reflection without conversion.
                        propertyInfo = item.LogObject.GetType().GetProperty(propertyName);
                        if (propertyInfo != null)
                        {
                            propertyValue = propertyInfo.GetValue(item.LogObject);
                        }
                    }

                    if (propertyInfo != null)
                    {
                        if (propertyValue != null)
                        {
                            // Dates and numbers keep their JSON types. Every other value,
                            // including blob URLs and Base64 text, is written as a string.
                            if (CommonUtilities.CommonUtilities.IsDateTime(propertyInfo.PropertyType))
                            {
                                content[propertyInfo.Name] = (DateTime)propertyValue;
                            }
                            else if (CommonUtilities.CommonUtilities.IsNumeric(propertyInfo.PropertyType))
                            {
                                content[propertyInfo.Name] = JToken.FromObject(propertyValue);
                            }
                            else
                            {
                                content[propertyInfo.Name] = propertyValue.ToString();
                            }
                        }
                        else
                        {
                            // A found property with a null value is written as an explicit JSON
                            // null.
                            content[propertyInfo.Name] = null;
                        }
                    }
                });

                // A JsonLogObject always fills Content from ToJSON. Other objects fill it only
                // when their text differs from the message, so a plain message is not stored
                // twice.
                if (item.LogObject is JsonLogObject)
                {
                    content["Content"] = (item.LogObject as JsonLogObject).ToJSON();
                }
                else
                {
                    var logObjectMessage = item.LogObject?.ToString();
                    if (logObjectMessage != item.Message)
                    {
                        content["Content"] = logObjectMessage;
                    }
                }
            }

            // Formatting.None produces compact JSON, which keeps the byte count checked against
            // MaxMessageSize small.
            return Encoding.UTF8.GetBytes(content.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Body of a run: it calls WriteLogEntries while work remains. retries counts failures in
        /// this run, and _totalRetries counts failures since the last success. Example: five runs
        /// of five failures reach 21 failures early in the fifth run, so _maxRetries drops to 1 and
        /// each later run stops after one failed call. A successful write sets it back to 5.
        /// </summary>
        private async Task ProcessBufferTask(CancellationToken cancellationToken)
        {
            try
            {
                bool stop = false;
                int retries = 0;
                do
                {
                    try
                    {
                        if (_pendingData.HasPending || _buffer.Count > 0)
                        {
                            try
                            {
                                await WriteLogEntries(cancellationToken).ConfigureAwait(false);
                                retries = 0; // reset retry counter
                                _totalRetries = 0;

                                if (_maxRetries == 1)
                                {
                                    _maxRetries = defaultMaxRetries;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Cancellations from Flush are expected. They are counted as a
                                // retry but not logged.
                                if (!(ex is OperationCanceledException))
                                {
                                    LogOutsideEventHubLogger("Unable to write log entries", ex);
                                }

                                retries++;
                                _totalRetries++;

                                // detected incorrect eventhub connection setup - retry with one shot only
                                if (_totalRetries > maxTotalRetries && _maxRetries != 1)
                                {
                                    _maxRetries = 1;
                                }
                            }
                        }
                    }
                    finally
                    {
                        lock (_runningLock)
                        {
                            lock (_buffer)
                            {
                                // The stop check and the clearing of _running happen under
                                // _runningLock, the same lock ProcessBuffer takes. An entry added
                                // before a ProcessBuffer call is therefore either seen here or
                                // gets a new run. && binds tighter than ||, so the run ends when
                                // all work is done, the retry limit is hit or cancellation is
                                // requested.
                                if (_buffer.Count == 0 && !_pendingData.HasPending || retries >= _maxRetries || cancellationToken.IsCancellationRequested) // prevent to stuck in infinity loop
                                {
                                    // note: This is a critical sectiom, lock _buffer and _running with locked BufferLock blocker
                                    _running = false;
                                    _runningTask = null;
                                    stop = true;
                                }
                            }
                        }
                    }
                }
                while (!stop);
            }
            catch
            {
                // Resets the running state if anything outside the inner handlers throws, so later
                // calls can start a new run.
                lock (_runningLock)
                {
                    _running = false;
                    _runningTask = null;
                }
            }
        }

        /// <summary>
        /// Writes to the registered FileLoggerBase, if there is one; with no such logger the
        /// message is lost. A Debug line comes before each error.
        /// </summary>
        static void LogOutsideEventHubLogger(string message, Exception ex = null)
        {
            // log to file directly
            var logger = Logger.Instance.GetLogger<FileLoggerBase>();
            if (logger != null)
            {
                logger.Debug("Logging outside eventhub logger");
                if (ex != null)
                    logger.Error(ex, message);
                else
                    logger.Error(message);
            }
        }

        /// <summary>
        /// Starts a run if none is active, or returns the active one, and hands out its token
        /// source so Flush can cancel it. Returns null with a null source when SendOnlyOnError mode
        /// has neither an error entry nor pending data, or when starting fails.
        /// </summary>
        Task ProcessBuffer(out SafeCancellationTokenSource cancellationTokenSource)
        {
            if (!SendOnlyOnError || _errorMessageSubmited || _pendingData.HasPending)
            {
                lock (_runningLock)
                {
                    if (!_running)
                    {
                        _running = true;

                        try
                        {
                            // Cleared when a run starts. The entries that set it are already in
                            // the buffer and are taken by this run.
                            _errorMessageSubmited = false; // reset flag

                            _cancellationTokenSource = new SafeCancellationTokenSource();
                            cancellationTokenSource = _cancellationTokenSource;
                            CancellationToken cancellationToken = _cancellationTokenSource.Token;
                            // ProcessBufferTask is stored so callers arriving during the run can
                            // wait on the same task.
                            return (_runningTask = ProcessBufferTask(cancellationToken));
                        }
                        catch
                        {
                            _running = false;
                            cancellationTokenSource = null;
                            return null;
                        }
                    }
                    else
                    {
                        cancellationTokenSource = _cancellationTokenSource;
                        return _runningTask;
                    }
                }
            }
            else
            {
                cancellationTokenSource = null;
                return null;
            }
        }

        /// <summary>
        /// Starts or joins a run, waits for it and returns whether both the buffer and pending data
        /// are empty. -1 selects DefaultFlushTimeout, so with default settings Flush(-1) waits at
        /// most 5000 ms. Only another negative value, such as -2, waits for the run without a
        /// limit.
        /// </summary>
        public override bool Flush(int millisecondsTimeout = -1)
        {
            int timeout = millisecondsTimeout == -1 ? DefaultFlushTimeout : millisecondsTimeout;

            try
            {
                if (ProcessBuffer(out SafeCancellationTokenSource cancellationTokenSource) is Task task)
                {
                    if (timeout < 0)
                    {
                        task.Wait();
                    }
                    else
                    {
                        // The delay uses the run's token, so cancelling the run also ends the
                        // delay. Afterwards this run is cancelled regardless, and unsent entries
                        // stay buffered for the next run.
                        Task.WaitAny(task, Task.Delay(timeout, cancellationTokenSource.Token));
                        cancellationTokenSource.Cancel(true);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }

            lock (_buffer)
            {
                // Also returns false when nothing could be sent, such as in SendOnlyOnError mode
                // with buffered entries but no error yet.
                return _buffer.Count == 0 && !_pendingData.HasPending;
            }
        }

        /// <summary>
        /// Asynchronous counterpart of Flush, with the same timeout handling and result.
        /// </summary>
        public override async Task<bool> FlushAsync(int millisecondsTimeout = -1)
        {
            int timeout = millisecondsTimeout == -1 ? DefaultFlushTimeout : millisecondsTimeout;

            try
            {
                if (ProcessBuffer(out SafeCancellationTokenSource cancellationTokenSource) is Task task)
                {
                    if (timeout < 0)
                    {
                        await task;
                    }
                    else
                    {
                        // WhenAny completes without throwing when the delay is cancelled, and the
                        // run is then cancelled as in Flush.
                        await Task.WhenAny(task, Task.Delay(timeout, cancellationTokenSource.Token));
                        cancellationTokenSource.Cancel(true);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }

            lock (_buffer)
            {
                return _buffer.Count == 0 && !_pendingData.HasPending;
            }
        }
    }
}

/*
 * Exercises the Event Hub logger through an injected local client that records each event it is
 * handed, so every assertion parses back the JSON bodies the logger produced. The constructor
 * gives each test a fresh logger and client, while the blob container fixture is shared across the
 * class. Entries are queued and sent later, so tests call Flush before inspecting the client;
 * Flush returns false when the queue could not be drained within its timeout. The cases cover the
 * event JSON shape, holding entries back until an error, retries after failed sends, splitting or
 * dropping oversized entries, stream properties and source overrides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Azure.Messaging.EventHubs;
using Draberel.Common.Logging;
using Draberel.Common.Logging.Implementations;
using Draberel.Common.Tests.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Draberel.Common.Tests
{
    /// <summary>
    /// Entries logged through a LoggerContextProxy of this type carry this SourceName instead of
    /// the logger's own source, as ContextProxySetsTheEventSource checks.
    /// </summary>
    public class OrderEventContext : EventHubLogContext
    {
        public override string SourceName => "Orders";
    }

    public class EventHubLoggerTests : IClassFixture<AzuriteFixture>
    {
        private const string ConnectionString = "Endpoint=sb://localhost/;SharedAccessKeyName=local;SharedAccessKey=local;EntityPath=logs";
        private readonly AzuriteFixture azurite;
        /// <summary>
        /// Records every sent event and can be told to fail sends; the logger receives it as its
        /// fourth constructor argument.
        /// </summary>
        private readonly LocalEventHubClient client = new LocalEventHubClient();
        private readonly EventHubLogger logger;

        public EventHubLoggerTests(AzuriteFixture azurite)
        {
            this.azurite = azurite;
            // The third argument, "Tests", becomes the Source field of every event not routed
            // through a context proxy.
            logger = new EventHubLogger(ConnectionString, null, "Tests", client);
        }

        /// <summary>
        /// Parses each recorded event body back into JSON in send order, so list indexes match the
        /// order of the logging calls.
        /// </summary>
        private List<JObject> SentEvents() => client.Sent.Select(e => JObject.Parse(e.EventBody.ToString())).ToList();

        /// <summary>
        /// Decompresses a gzip payload to text; used for the compressed Packed stream property,
        /// whether it was read from blob storage or from an embedded base64 field.
        /// </summary>
        private static string Gunzip(byte[] data)
        {
            using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            return new StreamReader(gzip).ReadToEnd();
        }

        [Fact]
        public void EntriesArriveAsJsonEvents()
        {
            // The variable is set before the property that reads it is added, and its value "ci"
            // is expected on the second entry.
            Environment.SetEnvironmentVariable("DRABEREL_TEST_STAGE", "ci");
            logger.AddOrUpdateLogProperty(new LogPropertyStatic("Tenant", "acme"));
            logger.AddOrUpdateLogProperty(new LogPropertyEnvVariable("Stage", "DRABEREL_TEST_STAGE"));
            logger.Info("hello");
            logger.Error(new InvalidOperationException("bad state"), null);

            Assert.True(logger.Flush());
            var events = SentEvents();
            Assert.Equal(2, events.Count);
            Assert.Equal(ConnectionString, client.ConnectionString);
            // Version is the logger assembly's version packed by ToInt32; for example 1.2.3 gives
            // 10203, as VersionTests shows.
            Assert.Equal(typeof(EventHubLogger).Assembly.GetName().Version.ToInt32(), (int)events[0]["Version"]);
            Assert.Equal("Tests", (string)events[0]["Source"]);
            Assert.Equal("Info", (string)events[0]["LogType"]);
            Assert.Equal("hello", (string)events[0]["Message"]);
            Assert.Equal(JTokenType.Date, events[0]["Timestamp"].Type);
            Assert.Equal("acme", (string)events[0]["Tenant"]);
            Assert.Equal("ci", (string)events[1]["Stage"]);
            // Each entry gets its own UniqueId, so two entries logged back to back must differ.
            Assert.NotEqual(Guid.Parse((string)events[0]["UniqueId"]), Guid.Parse((string)events[1]["UniqueId"]));
            Assert.Equal("Error", (string)events[1]["LogType"]);
            // With a null message, the Error entry takes the exception's message, and its
            // Exception field holds the exception text, starting with the type name.
            Assert.Equal("bad state", (string)events[1]["Message"]);
            Assert.StartsWith("System.InvalidOperationException: bad state", (string)events[1]["Exception"]);
            Assert.Equal(2, logger.LoggedMessages);
        }

        [Fact]
        public void SendOnlyOnErrorHoldsEntriesBackUntilAnError()
        {
            // With SendOnlyOnError, entries below error level stay queued; Flush(200) returns
            // false once the timeout passes with the queue still holding them.
            logger.SendOnlyOnError = true;
            logger.Info("a");
            logger.Warn("b");
            Assert.False(logger.Flush(200));
            Assert.Empty(client.Sent);

            // SendReport acts as the trigger: it releases the held "a" and "b" together with "c",
            // in their original order.
            logger.SendReport("c");
            Assert.True(logger.Flush());
            Assert.Equal(new[] { "a", "b", "c" }, SentEvents().Select(e => (string)e["Message"]));

            // Debug entries are filtered out by default, so this one never appears, while "d" is
            // held until the Error "e" releases it.
            logger.Debug("ignored: debug is off");
            logger.Info("d");
            logger.Error("e");
            Assert.True(logger.Flush());
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, SentEvents().Select(e => (string)e["Message"]));
        }

        [Fact]
        public void FailedSendsAreRetriedWithoutLossOrDuplicates()
        {
            // Two failing sends followed by success: both entries still arrive exactly once, and
            // the client reports three recreations.
            client.FailNextSends(2);
            logger.Info("one");
            logger.Info("two");
            Assert.True(logger.Flush());
            Assert.Equal(2, client.FailedSends);
            Assert.Equal(3, client.RecreateCount);

            // While every send fails, Flush returns false and "three" stays queued; once sends
            // work again, it goes out ahead of "four".
            client.FailNextSends(int.MaxValue);
            logger.Info("three");
            Assert.False(logger.Flush());
            Assert.Equal(2, client.Sent.Count);
            client.FailNextSends(0);
            logger.Info("four");
            Assert.True(logger.Flush());
            Assert.Equal(new[] { "one", "two", "three", "four" }, SentEvents().Select(e => (string)e["Message"]));
        }

        [Fact]
        public void OversizedJsonObjectArrivesWholeInPieces()
        {
            logger.SplitJsonContent = true;
            logger.SplittedContentPrefix = "[continued] ";
            // 6000 items of roughly 50 JSON characters each put the object far above
            // MaxMessageSize, so the splitter has to cut the Items array into several events.
            var items = Enumerable.Range(0, 6000).Select(i => new { Id = i, Text = new string('x', 40) }).ToArray();
            logger.Info(new JsonLogObject(new { Order = "big", Items = items }) { Message = "big order" });
            logger.Info("after");

            Assert.True(logger.Flush(30000));
            var events = SentEvents();
            Assert.Equal("after", (string)events.Last()["Message"]);
            var pieces = events.Take(events.Count - 1).ToList();
            Assert.True(pieces.Count > 1);
            // Every body sent, including the trailing "after", must stay below MaxMessageSize.
            Assert.All(client.Sent, e => Assert.True(e.EventBody.ToMemory().Length < EventHubLogger.MaxMessageSize));
            Assert.Equal("big order", (string)pieces[0]["Message"]);
            // Only the first piece keeps the plain message; every later piece gets
            // SplittedContentPrefix prepended.
            Assert.All(pieces.Skip(1), p => Assert.Equal("[continued] big order", (string)p["Message"]));
            Assert.Equal("big", (string)pieces[0]["Content"]["Order"]);
            // Joining Items across the pieces in send order yields 0..5999 exactly once, so no
            // element is lost, duplicated or reordered.
            Assert.Equal(Enumerable.Range(0, 6000), pieces.SelectMany(p => p["Content"]["Items"]).Select(i => (int)i["Id"]));
        }

        [Fact]
        public async Task SplitPieceOverTheLimitIsDroppedAndLoggingGoesOn()
        {
            logger.SplitJsonContent = true;
            // Runs on a worker task, so a hang while splitting shows up as a timeout instead of
            // blocking the test.
            var logged = Task.Run(() =>
            {
                // The first array element alone exceeds MaxMessageSize, so no piece that holds it
                // can be sent; the test expects only the piece holding "y" to go out.
                logger.Info(new JsonLogObject(new { Items = new[] { new string('x', EventHubLogger.MaxMessageSize), "y" } }) { Message = "big" });
                logger.Info("after");
                return logger.Flush();
            });

            // WhenAny returns the logging task only if it finished within 30 seconds.
            Assert.Same(logged, await Task.WhenAny(logged, Task.Delay(30000)));
            Assert.True(await logged);
            Assert.Equal(new[] { "y" }, SentEvents().First()["Content"]["Items"].Select(i => (string)i));
            Assert.Equal("after", (string)SentEvents().Last()["Message"]);
        }

        [Fact]
        public void OversizedEntryIsDroppedWhenSplittingIsOff()
        {
            // With SplitJsonContent off, an entry over MaxMessageSize is dropped whole, while
            // later entries are still sent and Flush still succeeds.
            logger.Info(new JsonLogObject(new { Text = new string('x', EventHubLogger.MaxMessageSize) }) { Message = "too big" });
            logger.Info("small");
            Assert.True(logger.Flush());
            Assert.Equal(new[] { "small" }, SentEvents().Select(e => (string)e["Message"]));
        }

        [Fact]
        public void StreamPropertiesAreUploadedToBlobStorage()
        {
            // With a container SAS URL set, stream properties go to blob storage and each event
            // field holds the blob's URL instead.
            logger.StreamBlobStorageConnectionUrl = azurite.ContainerSasUrl;
            logger.Info(new StreamedLogObject { Body = "plain body", Packed = Encoding.UTF8.GetBytes("{\"a\":1}"), Message = "with streams" });

            Assert.True(logger.Flush(30000));
            var sent = SentEvents().Single();
            var bodyUrl = (string)sent["Body"];
            var packedUrl = (string)sent["Packed"];
            // The stored URL carries no query string, so the SAS token is not written into the
            // event.
            Assert.DoesNotContain("?", bodyUrl);
            Assert.StartsWith(azurite.Container.Uri + "/", bodyUrl);
            Assert.EndsWith("_Body.txt", bodyUrl);
            Assert.EndsWith("_Packed.json.gz", packedUrl);

            // The blob name is the part of the URL after the container URI and its slash.
            var body = azurite.Container.GetBlobClient(bodyUrl.Substring(azurite.Container.Uri.ToString().Length + 1)).DownloadContent().Value;
            Assert.Equal("plain body", body.Content.ToString());
            // FolderName "packed" becomes the blob's name prefix, and Compress adds .gz to the
            // name and stores the blob as gzip.
            var packed = azurite.Container.GetBlobClient("packed/" + packedUrl.Split('/').Last()).DownloadContent().Value;
            Assert.Equal("application/gzip", packed.Details.ContentType);
            Assert.Equal("{\"a\":1}", Gunzip(packed.Content.ToArray()));
        }

        [Fact]
        public void StreamPropertiesAreEmbeddedWithoutBlobStorage()
        {
            // With no blob URL set, streams are embedded as base64 (the compressed one still
            // gzipped), and Content holds the object's ToString.
            logger.Info(new StreamedLogObject { Body = "plain body", Packed = Encoding.UTF8.GetBytes("{\"a\":1}"), Message = "with streams" });

            Assert.True(logger.Flush());
            var sent = SentEvents().Single();
            Assert.Equal("plain body", Encoding.UTF8.GetString(Convert.FromBase64String((string)sent["Body"])));
            Assert.Equal("{\"a\":1}", Gunzip(Convert.FromBase64String((string)sent["Packed"])));
            Assert.Equal("streamed", (string)sent["Content"]);
        }

        [Fact]
        public void ContextProxySetsTheEventSource()
        {
            // The proxy writes into the same logger queue, so flushing the proxy sends both
            // entries in logging order.
            var proxy = new LoggerContextProxy<OrderEventContext>(logger);
            proxy.Warn("from orders");
            logger.Warn("from tests");

            Assert.True(proxy.Flush());
            Assert.Equal(new[] { "Orders", "Tests" }, SentEvents().Select(e => (string)e["Source"]));
        }

        [Fact]
        public void NothingIsBufferedWithoutAConnectionUrl()
        {
            // With a null connection string, entries are discarded at logging time, so the queue
            // stays empty and Flush succeeds with nothing sent.
            var unconnected = new EventHubLogger(null, null, "Tests", client);
            unconnected.Error("lost");
            Assert.Equal(0, unconnected.QueueSize);
            Assert.True(unconnected.Flush());
            Assert.Empty(client.Sent);
        }
    }
}

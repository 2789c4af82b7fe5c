// Stand-in for the Azure Event Hubs service, which can't be reached here: an IEventHubClient that
// keeps the events it is sent, in the order sent, instead of sending them. Its batches are real
// EventDataBatch objects with a size limit, and it can be told to fail the next sends, as when the
// service is down.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;
using Draberel.Common.Logging.Implementations;

namespace Draberel.Common.Tests.Stubs
{
    public class LocalEventHubClient : IEventHubClient
    {
        private readonly long maximumBatchSize;
        private readonly ConditionalWeakTable<EventDataBatch, List<EventData>> batchEvents = new ConditionalWeakTable<EventDataBatch, List<EventData>>();
        private readonly List<EventData> sent = new List<EventData>();
        private int failingSends;

        /// <summary>
        /// The default limit is that of a standard event hub, 256 KB.
        /// </summary>
        public LocalEventHubClient(long maximumBatchSize = 256 * 1024)
        {
            this.maximumBatchSize = maximumBatchSize;
        }

        public string ConnectionString { get; private set; }

        public int RecreateCount { get; private set; }

        public int FailedSends { get; private set; }

        public IReadOnlyList<EventData> Sent
        {
            get
            {
                lock (sent)
                {
                    return sent.ToList();
                }
            }
        }

        public void FailNextSends(int count)
        {
            Interlocked.Exchange(ref failingSends, count);
        }

        public Task Close()
        {
            return Task.CompletedTask;
        }

        public Task Recreate(string connectionString)
        {
            ConnectionString = connectionString;
            RecreateCount++;
            return Task.CompletedTask;
        }

        public ValueTask<IEventDataAdapter> CreateBatch(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var events = new List<EventData>();
            long size = 0;
            var batch = EventHubsModelFactory.EventDataBatch(0, events, new CreateBatchOptions { MaximumSizeInBytes = maximumBatchSize }, eventData =>
            {
                long eventSize = eventData.EventBody.ToMemory().Length;
                if (size + eventSize > maximumBatchSize)
                    return false;
                size += eventSize;
                return true;
            });
            batchEvents.Add(batch, events);
            return new ValueTask<IEventDataAdapter>(new EventDataAdapter(batch));
        }

        public Task Send(IEventDataAdapter eventBatch, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Interlocked.Decrement(ref failingSends) >= 0)
            {
                FailedSends++;
                throw new EventHubsException(true, "local", "The event hub is not reachable", EventHubsException.FailureReason.ServiceCommunicationProblem);
            }
            Interlocked.Exchange(ref failingSends, 0);

            lock (sent)
            {
                sent.AddRange(batchEvents.TryGetValue(eventBatch.EventDataBatch, out var events) ? events : throw new ArgumentException("Not a batch of this client", nameof(eventBatch)));
            }
            return Task.CompletedTask;
        }
    }
}

/*
 * Holds one Event Hubs producer client, which Recreate builds from a connection string after
 * closing any previous one. Recreate must be called before CreateBatch or Send, since both use the
 * producer field directly. CreateBatch wraps a new batch from the producer in an EventDataAdapter,
 * and Send transmits the batch that such an adapter holds.
 */
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;
using System;
using Draberel.Common.CommonUtilities;
using System.Net;

namespace Draberel.Common.Logging.Implementations
{
    public class EventHubClient : IEventHubClient
    {
        /// <summary>
        /// Marked volatile so that a client replaced by Recreate on one thread is seen by
        /// CreateBatch and Send running on other threads.
        /// </summary>
        private volatile EventHubProducerClient _eventHubClient;

        public async Task Close()
        {
            if (_eventHubClient != null)
            {
                await _eventHubClient.CloseAsync().ConfigureAwait(false);
            }
        }

        public async Task Recreate(string connectionString)
        {
            if (_eventHubClient != null)
            {
                await _eventHubClient.CloseAsync().ConfigureAwait(false);
            }

            var options = new EventHubProducerClientOptions();
            // Under Mono the connection uses AMQP over WebSockets with no proxy instead of the
            // default transport.
            if (CommonUtilities.CommonUtilities.IsRunningOnMono())
            {
                options.ConnectionOptions = new EventHubConnectionOptions()
                {
                    Proxy = null,
                    TransportType = EventHubsTransportType.AmqpWebSockets
                };
            }
            // Each operation is retried up to 5 times with exponential backoff that starts at 1 s
            // and is capped at 15 s, and each single attempt times out after 10 s.
            options.RetryOptions = new EventHubsRetryOptions()
            {
                MaximumRetries = 5,
                Delay = TimeSpan.FromSeconds(1),
                MaximumDelay = TimeSpan.FromSeconds(15),
                Mode = EventHubsRetryMode.Exponential,
                TryTimeout = TimeSpan.FromSeconds(10)
            };

            _eventHubClient = new EventHubProducerClient(connectionString, options);
        }



        public async ValueTask<IEventDataAdapter> CreateBatch(CancellationToken cancellationToken = default)
        {
            // The new batch is sized by the producer, so the adapter's TryAdd returns false once
            // an event would no longer fit.
            return new EventDataAdapter(await _eventHubClient.CreateBatchAsync(cancellationToken).ConfigureAwait(false));
        }

        public async Task Send(IEventDataAdapter eventBatch, CancellationToken cancellationToken = default)
        {
            await  _eventHubClient.SendAsync(eventBatch.EventDataBatch, cancellationToken).ConfigureAwait(false);
        }
    }

}
